// Stand-in for SQL Server: the TDS 7.4 server side of one client connection, answering every request from its Session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    // A column's or parameter's TYPE_INFO, always as a nullable TDS type (INTN, NVARCHAR, ...).
    class TypeInfo
    {
        public byte T;            // TDS type byte
        public int Len;           // max length; 0xFFFF for a (MAX) type, whose values go as PLP
        public byte Prec, Scale;  // DECIMALN/NUMERICN
        public bool Fixed;        // came as a fixed-length type: its values have no length prefix
    }

    public class Tds
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly Encoding Ansi;
        static int lastSpid = 50;

        // Fixed-length parameter types and the nullable type they are read as.
        static readonly Dictionary<byte, (byte T, int Len)> FixedTypes = new Dictionary<byte, (byte, int)>
        {
            [0x30] = (0x26, 1), [0x34] = (0x26, 2), [0x38] = (0x26, 4), [0x7F] = (0x26, 8), [0x32] = (0x68, 1),
            [0x3B] = (0x6D, 4), [0x3E] = (0x6D, 8), [0x3D] = (0x6F, 8),
        };

        // Result column types by Column.Type; anything else goes as NVARCHAR(MAX) text.
        static readonly Dictionary<Type, (byte T, int Len)> ColumnTypes = new Dictionary<Type, (byte, int)>
        {
            [typeof(int)] = (0x26, 4), [typeof(short)] = (0x26, 2), [typeof(long)] = (0x26, 8), [typeof(byte)] = (0x26, 1),
            [typeof(decimal)] = (0x6C, 17), [typeof(DateTime)] = (0x6F, 8), [typeof(byte[])] = (0xA5, 0xFFFF),
            [typeof(bool)] = (0x68, 1), [typeof(double)] = (0x6D, 8), [typeof(float)] = (0x6D, 4),
        };

        readonly Stream net;
        readonly Session session;
        readonly MemoryStream buf = new MemoryStream();   // the reply being built
        readonly BinaryWriter w;
        readonly int spid = Interlocked.Increment(ref lastSpid);
        byte[] data;                                      // the request being read
        int pos, mark;                                    // read position; reply length before the current RPC
        long txId, lastTxId;

        static Tds()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Ansi = Encoding.GetEncoding(1252);
        }

        public Tds(Stream net, Session session)
        {
            this.net = net;
            this.session = session;
            w = new BinaryWriter(buf);
        }

        // Reads each request message (packets up to the one marked end-of-message), answers it, until the client leaves.
        public void Run()
        {
            var head = new byte[8];
            while (true)
            {
                var msg = new MemoryStream();
                byte type = 0, status = 0;
                for (bool first = true; ; first = false)
                {
                    if (net.ReadAtLeast(head, 8, false) < 8) return;
                    if (first)
                    {
                        type = head[0];
                        status = head[1];
                    }
                    var body = new byte[(head[2] << 8 | head[3]) - 8];
                    if (net.ReadAtLeast(body, body.Length, false) < body.Length) return;
                    msg.Write(body);
                    if ((head[1] & 1) != 0) break;
                }
                data = msg.ToArray();
                pos = mark = 0;
                buf.SetLength(0);
                Handle(type, status);
                Send();
            }
        }

        void Handle(byte type, byte status)
        {
            if (type == 0x12) PreLogin();
            else if (type == 0x10) Login();
            else if (type == 0x06) Done(0xFD, 0x20, 0, 0);   // attention: acknowledge
            else
            {
                try
                {
                    if (type != 0x01 && type != 0x03 && type != 0x0E) throw new Exception($"unsupported TDS packet type 0x{type:X2}");
                    if ((status & 0x08) != 0)                   // a pooled connection being reused
                    {
                        session.Reset();
                        txId = 0;
                    }
                    pos = BitConverter.ToInt32(data, 0);        // skip ALL_HEADERS
                    if (type == 0x01) Results(session.Batch(Str((data.Length - pos) / 2), new List<Param>()), 0xFD, true);
                    else if (type == 0x03) Rpc();
                    else Transaction();
                }
                catch (Exception e)
                {
                    buf.SetLength(mark);
                    Error(e.Message);
                    Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
                }
            }
        }

        // The reply, in packets of at most 4096 bytes; the last one marked end-of-message.
        void Send()
        {
            // Packets here are never larger than 4096 bytes, unlike SQL Server, which uses the
            // packet size agreed at login.
            var all = buf.ToArray();
            int at = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4096 - 8, all.Length - at);
                var p = new byte[n + 8];
                new byte[] { 4, (byte)(at + n == all.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, id++, 0 }.CopyTo(p, 0);
                Buffer.BlockCopy(all, at, p, 8, n);
                net.Write(p);
                at += n;
            }
            while (at < all.Length);
        }

        void PreLogin()
        {
            // Options (token, offset, length): VERSION, ENCRYPTION, INSTOPT, THREADID, MARS; then their data:
            // version 16.0.1000, encryption not supported, instance OK, no thread id, MARS off.
            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                                 16, 0, 0x03, 0xE8, 0, 0, 2, 0, 0 });
        }

        void Login()
        {
            // Only the database name is read from the login here, and any name is accepted. User
            // name and password are not checked, unlike SQL Server, which rejects a failed login.
            int at = BitConverter.ToUInt16(data, 68), n = BitConverter.ToUInt16(data, 70);   // ibDatabase, cchDatabase
            Env(1, BVar(n > 0 ? Encoding.Unicode.GetString(data, at, 2 * n) : "master"), BVar("master"));
            Env(7, BBin(Collation), BBin(new byte[0]));
            string prog = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * prog.Length));
            w.Write((byte)1);                                   // interface: T-SQL
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });      // TDS 7.4
            BStr(prog);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });           // 16.0.1000
            Done(0xFD, 0, 0, 0);
        }

        // Result sets and counts from Session, each closed by a DONE (0xFD) or, inside an RPC, a DONEINPROC (0xFF).
        void Results(List<Result> results, byte done, bool last)
        {
            if (results.Count == 0 && last) Done(done, 0, 0, 0);
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                if (r.Columns != null && r.Columns.Count > 0)
                {
                    var types = r.Columns.ConvertAll(TypeOf);
                    w.Write((byte)0x81);
                    w.Write((ushort)types.Count);
                    for (int c = 0; c < types.Count; c++)
                    {
                        w.Write(0u);                 // user type
                        w.Write((ushort)1);          // flags: nullable
                        WriteType(types[c]);
                        BStr(r.Columns[c].Name ?? "");
                    }
                    foreach (var row in r.Rows)
                    {
                        w.Write((byte)0xD1);
                        for (int c = 0; c < types.Count; c++) WriteValue(types[c], row[c]);
                    }
                }
                bool more = !last || i < results.Count - 1;   // a count below 0 (e.g. CREATE TABLE) is no count
                Done(done, (more ? 1 : 0) | (r.Count >= 0 ? 0x10 : 0), r.IsQuery ? 0xC1 : 0xC5, Math.Max(r.Count, 0));
            }
        }

        static TypeInfo TypeOf(Column c)
        {
            if (!ColumnTypes.TryGetValue(c.Type ?? typeof(string), out var t)) t = (0xE7, 0xFFFF);
            // Decimal columns are always described with precision 38 here, whereas SQL Server
            // reports each column's own precision.
            return new TypeInfo { T = t.T, Len = t.Len, Prec = 38, Scale = (byte)c.Scale };
        }

        // One or more RPCs (separated by 0xFF): sp_executesql (proc id 10) or a stored procedure by name.
        void Rpc()
        {
            while (true)
            {
                mark = (int)buf.Length;
                int n = U16();
                string proc = n == 0xFFFF ? null : Str(n);
                int id = proc == null ? U16() : 0;
                U16();                                              // option flags
                var ps = new List<Param>();
                var types = new List<TypeInfo>();
                while (pos < data.Length && data[pos] != 0xFF)
                {
                    var p = new Param { Name = Str(U8()) };
                    p.Output = (U8() & 1) != 0;
                    var t = ReadType();
                    p.Value = ReadValue(t);
                    ps.Add(p);
                    types.Add(t);
                }
                bool more = pos++ < data.Length;
                // Of the system procedure ids, only sp_executesql is served here; SQL Server also
                // serves others, such as sp_prepare and sp_execute.
                if (proc == null && id != 10) throw new Exception("unsupported system procedure id " + id);
                int first = proc == null ? Math.Min(2, ps.Count) : 0;   // sp_executesql: statement, declarations, then values
                var args = ps.GetRange(first, ps.Count - first);
                Results(proc == null ? session.Batch((string)ps[0].Value, args) : session.Procedure(proc, args), 0xFF, false);
                if (proc != null)
                {
                    // The return status is always 0 here, unlike SQL Server, which sends the value
                    // the procedure returns.
                    w.Write((byte)0x79);                            // RETURNSTATUS 0
                    w.Write(0);
                }
                for (int i = first; i < ps.Count; i++)
                {
                    if (!ps[i].Output) continue;
                    w.Write((byte)0xAC);                            // RETURNVALUE
                    w.Write((ushort)i);
                    BStr(ps[i].Name);
                    w.Write((byte)1);                               // status: output parameter
                    w.Write(0u);                                    // user type
                    w.Write((ushort)1);                             // flags: nullable
                    WriteType(types[i]);
                    WriteValue(types[i], ps[i].Value);
                }
                Done(0xFE, more ? 1 : 0, 0xE0, 0);
                if (!more) return;
            }
        }

        // Transaction manager requests: 5 begin, 7 commit, 8 rollback (each maybe beginning anew).
        void Transaction()
        {
            int kind = U16();
            if (kind != 5 && kind != 7 && kind != 8) throw new Exception("unsupported transaction manager request " + kind);
            if (kind != 5)
            {
                Str(U8());                                          // transaction name
                bool again = pos < data.Length && (U8() & 1) != 0;
                if (kind == 7) session.Commit();
                else session.Rollback();
                Env((byte)(kind == 7 ? 9 : 10), BBin(new byte[0]), BBin(BitConverter.GetBytes(txId)));
                txId = 0;
                if (!again)
                {
                    Done(0xFD, 0, 0, 0);
                    return;
                }
            }
            U8();                                                   // isolation level (not passed on)
            session.Begin();
            txId = ++lastTxId;
            Env(8, BBin(BitConverter.GetBytes(txId)), BBin(new byte[0]));
            Done(0xFD, 0, 0, 0);
        }

        void Error(string msg)
        {
            if (msg.Length > 30000) msg = msg.Substring(0, 30000);
            string server = "localhost";
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * msg.Length + 2 * server.Length));
            w.Write(50000);
            w.Write((byte)1);                                       // state
            w.Write((byte)16);                                      // class
            w.Write((ushort)msg.Length);
            w.Write(Encoding.Unicode.GetBytes(msg));
            BStr(server);
            BStr("");                                               // procedure
            w.Write(1);                                             // line
        }

        void Done(byte token, int status, int cmd, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)cmd);
            w.Write(count);
        }

        void Env(byte type, byte[] value, byte[] old)   // values with their length prefix
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + value.Length + old.Length));
            w.Write(type);
            w.Write(value);
            w.Write(old);
        }

        static byte[] BVar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
        static byte[] BBin(byte[] b) => [(byte)b.Length, .. b];
        void BStr(string s) => w.Write(BVar(s.Length > 255 ? s.Substring(0, 255) : s));

        int U8() => data[pos++];
        int U16() => data[pos++] | data[pos++] << 8;
        int I32() => BitConverter.ToInt32(Take(4));
        string Str(int chars) => Encoding.Unicode.GetString(Take(2 * chars));

        byte[] Take(int n)
        {
            var b = data.AsSpan(pos, n).ToArray();
            pos += n;
            return b;
        }

        static bool IsText(byte t) => t == 0x22 || t == 0x23 || t == 0x63;                                  // IMAGE, TEXT, NTEXT
        static bool IsVar(byte t) => t == 0xA5 || t == 0xAD || t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF;
        static bool HasCollation(byte t) => t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF || t == 0x23 || t == 0x63;
        static bool IsDecimal(byte t) => t == 0x6A || t == 0x6C;

        TypeInfo ReadType()
        {
            var t = new TypeInfo { T = (byte)U8() };
            if (FixedTypes.TryGetValue(t.T, out var f)) return new TypeInfo { T = f.T, Len = f.Len, Fixed = true };
            if (IsText(t.T)) t.Len = I32();
            else if (IsVar(t.T)) t.Len = U16();
            else if (t.T == 0x26 || t.T == 0x68 || t.T == 0x6D || t.T == 0x6F || IsDecimal(t.T)) t.Len = U8();
            else throw new Exception($"unsupported parameter type 0x{t.T:X2}");
            if (IsDecimal(t.T))
            {
                t.Prec = (byte)U8();
                t.Scale = (byte)U8();
            }
            if (HasCollation(t.T)) pos += 5;
            return t;
        }

        void WriteType(TypeInfo t)
        {
            w.Write(t.T);
            if (IsText(t.T)) w.Write(t.Len);
            else if (IsVar(t.T)) w.Write((ushort)t.Len);
            else w.Write((byte)t.Len);
            if (IsDecimal(t.T))
            {
                w.Write(t.Prec);
                w.Write(t.Scale);
            }
            if (HasCollation(t.T)) w.Write(Collation);
        }

        object ReadValue(TypeInfo t)
        {
            byte[] b = IsVar(t.T) && t.Len == 0xFFFF ? ReadPlp()
                : IsText(t.T) ? TakeUnless(I32(), -1)
                : IsVar(t.T) ? TakeUnless(U16(), 0xFFFF)
                : TakeUnless(t.Fixed ? t.Len : U8(), 0);
            return b == null ? DBNull.Value : t.T switch
            {
                0x26 when b.Length == 1 => (object)b[0],
                0x26 when b.Length == 2 => BitConverter.ToInt16(b),
                0x26 when b.Length == 4 => BitConverter.ToInt32(b),
                0x26 => BitConverter.ToInt64(b),
                0x68 => b[0] != 0,
                0x6D => b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                0x6A or 0x6C => ReadDecimal(b, t.Scale),
                0x6F => Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds((long)(BitConverter.ToUInt32(b, 4) / 0.3 + 0.5)),
                0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(b),
                0xA7 or 0xAF or 0x23 => Ansi.GetString(b),
                _ => b,
            };
        }

        byte[] TakeUnless(int n, int nullLength) => n == nullLength ? null : Take(n);

        byte[] ReadPlp()
        {
            if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue) return null;
            var m = new MemoryStream();
            for (int n; (n = I32()) != 0; ) m.Write(Take(n));
            return m.ToArray();
        }

        static decimal ReadDecimal(byte[] b, byte scale)   // sign (1 = positive), then little-endian magnitude
        {
            var m = new byte[16];
            Array.Copy(b, 1, m, 0, b.Length - 1);
            if (BitConverter.ToInt32(m, 12) != 0) throw new OverflowException("decimal parameter out of range");
            return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, scale);
        }

        static byte[] DecimalBytes(decimal d, TypeInfo t)
        {
            d = Math.Round(d, Math.Min((int)t.Scale, 28), MidpointRounding.AwayFromZero);
            int[] bits = decimal.GetBits(d);
            var mag = ((BigInteger)(uint)bits[2] << 64 | (BigInteger)(uint)bits[1] << 32 | (uint)bits[0])
                      * BigInteger.Pow(10, t.Scale - ((bits[3] >> 16) & 0xFF));
            var b = new byte[t.Len];
            b[0] = (byte)(d < 0 ? 0 : 1);
            mag.ToByteArray(true).CopyTo(b, 1);
            return b;
        }

        static byte[] DateTimeBytes(DateTime dt)   // days since 1900, then 1/300 s since midnight
        {
            int days = (dt.Date - Epoch).Days;
            long t300 = (long)(dt.TimeOfDay.Ticks / 10000.0 * 0.3 + 0.5);
            if (t300 >= 300L * 86400) return [.. LeBytes(days + 1, 4), 0, 0, 0, 0];
            return [.. LeBytes(days, 4), .. LeBytes(t300, 4)];
        }

        static byte[] LeBytes(long x, int n)
        {
            var b = BitConverter.GetBytes(x);
            Array.Resize(ref b, n);
            return b;
        }

        void WriteValue(TypeInfo t, object v)
        {
            bool plp = IsVar(t.T) && t.Len == 0xFFFF;
            if (v == null || v is DBNull)
            {
                if (plp) w.Write(ulong.MaxValue);
                else if (IsVar(t.T)) w.Write((ushort)0xFFFF);
                else if (IsText(t.T)) w.Write(-1);
                else w.Write((byte)0);
                return;
            }
            byte[] b = t.T switch
            {
                0x26 => LeBytes(Convert.ToInt64(v), t.Len),
                0x68 => [(byte)(Convert.ToBoolean(v) ? 1 : 0)],
                0x6D => t.Len == 4 ? BitConverter.GetBytes(Convert.ToSingle(v)) : BitConverter.GetBytes(Convert.ToDouble(v)),
                0x6A or 0x6C => DecimalBytes(Convert.ToDecimal(v), t),
                0x6F => DateTimeBytes(Convert.ToDateTime(v)),
                0xA5 or 0xAD or 0x22 => (byte[])v,
                0xA7 or 0xAF or 0x23 => Ansi.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)),
                _ => Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)),
            };
            if (plp)
            {
                w.Write((ulong)b.Length);
                if (b.Length > 0) w.Write(b.Length);
                w.Write(b);
                w.Write(0);                                   // PLP terminator
                return;
            }
            if (IsVar(t.T))
            {
                if (b.Length > t.Len) Array.Resize(ref b, t.Len);
                w.Write((ushort)b.Length);
            }
            else if (IsText(t.T)) w.Write(b.Length);
            else w.Write((byte)b.Length);
            w.Write(b);
        }
    }
}
