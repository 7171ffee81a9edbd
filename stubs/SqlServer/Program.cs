// Stand-in for SQL Server: entry point; listens on 127.0.0.1 and serves each TDS client on its own thread and Session.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 1433;
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else throw new ArgumentException("usage: [--port N] [--script PATH]; unexpected " + args[i]);
            }
            Session.Setup(script);
            // Only the loopback address is listened on here, unlike SQL Server, which can listen
            // on any configured address.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var session = new Session())
                {
                    client.NoDelay = true;
                    new Tds(client.GetStream(), session).Run();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection ended: " + e.Message);
            }
        }
    }
}
