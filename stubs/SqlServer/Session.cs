// Stand-in for SQL Server: one TDS connection's PostgreSQL session. It loads the src/DB script into a fresh
// database, runs each statement through Translator, and runs the script's procedures statement by statement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStub
{
    public class Column
    {
        public string Name;
        public Type Type;     // int, short, long, decimal, string, DateTime, byte[], bool, double
        public int Scale;     // for decimal
    }

    public class Result
    {
        public List<Column> Columns;   // null when the statement returns no rows
        public List<object[]> Rows;    // DBNull.Value for NULL
        public int Count;              // rows returned or affected
        public bool IsQuery;           // a SELECT: DONE CurCmd 0xC1; else 0xC5 with DONE_COUNT
    }

    public class Param
    {
        public string Name;     // with the leading '@'
        public object Value;    // DBNull.Value for NULL; string, int, short, long, byte, decimal, DateTime, byte[], bool, double
        public bool Output;
    }

    public class Procedure
    {
        public List<string[]> Params = new List<string[]>();   // name with '@', T-SQL type, "OUTPUT" or ""
        public List<string[]> Steps = new List<string[]>();    // variable set by the step ("" for none), PostgreSQL text
    }

    public class Session : IDisposable
    {
        public static string ConnString;
        private static readonly Dictionary<string, string> ScriptNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // What SQL Server has built in and PostgreSQL lacks, as the translated statements call it.
        private const string BuiltIns = @"
CREATE FUNCTION isnull(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE(a, b)';
CREATE FUNCTION isnull(a numeric, b numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE(a, b)';
CREATE FUNCTION isnull(a text, b numeric) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE(a, CAST(b AS text))';
CREATE FUNCTION isnull(a timestamp, b text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE(CAST(a AS text), b)';
CREATE FUNCTION tsql_convert(x timestamp, style int) RETURNS text LANGUAGE sql IMMUTABLE AS
  $$SELECT to_char(x, CASE style WHEN 103 THEN 'DD/MM/YYYY' WHEN 111 THEN 'YYYY/MM/DD' WHEN 112 THEN 'YYYYMMDD' ELSE 'YYYY-MM-DD HH24:MI:SS.MS' END)$$;
CREATE FUNCTION tsql_convert(x text, style int) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT x';
CREATE FUNCTION dateadd_minute(n int, x timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$SELECT x + n * interval '1 minute'$$;
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS $$SELECT date_trunc('milliseconds', localtimestamp)$$;
CREATE FUNCTION getutcdate() RETURNS timestamp LANGUAGE sql AS $$SELECT date_trunc('milliseconds', now() AT TIME ZONE 'UTC')$$;";

        private NpgsqlConnection pg;
        private NpgsqlTransaction tx;

        // Creates a fresh database and loads the T-SQL script into it; sessions then connect to it.
        public static void Setup(string scriptPath)
        {
            string db = "sqlserver_stub";
            ConnString = "Host=/var/run/postgresql;Username=" + Environment.UserName + ";Pooling=false;Database=";
            using (var admin = new NpgsqlConnection(ConnString + "postgres"))
            {
                admin.Open();
                foreach (string sql in new[] { "DROP DATABASE IF EXISTS " + db + " WITH (FORCE)", "CREATE DATABASE " + db,
                                               "ALTER DATABASE " + db + " SET datestyle TO 'ISO, DMY'" })
                    new NpgsqlCommand(sql, admin).ExecuteNonQuery();
            }
            ConnString += db;
            using (var s = new Session())
            {
                s.Run(BuiltIns, new List<object>(), null);
                if (scriptPath != null)
                    s.Load(File.ReadAllText(scriptPath));
            }
        }

        public Session()
        {
            pg = new NpgsqlConnection(ConnString);
            pg.Open();
        }

        private void Load(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                string text = Regex.Replace(batch, @"^\s*--.*$", "", RegexOptions.Multiline).Trim();
                if (text == "")
                    continue;
                Translator.Names(text, ScriptNames);
                Match head = Regex.Match(text, @"^CREATE\s+(FUNCTION|PROCEDURE|PROC)\s+(?:dbo\.)?(\w+)\s*", IS);
                if (!head.Success)
                {
                    Run(Translator.Translate(text), new List<object>(), null);
                    continue;
                }
                string name = head.Groups[2].Value;
                if (head.Groups[1].Value.ToUpper() == "FUNCTION")
                {
                    int close = Translator.Close(text, head.Length);
                    var fn = new SqlFunction { Table = Regex.IsMatch(text.Substring(close), @"^\)\s*RETURNS\s+TABLE\b", IS) };
                    foreach (string p in Translator.SplitTop(text.Substring(head.Length + 1, close - head.Length - 1), ','))
                        fn.Params.Add(Regex.Split(p, @"\s+")[0]);
                    Match ret = Regex.Match(text.Substring(close), @"\bRETURN\s*\(", IS);
                    int open = close + ret.Index + ret.Length - 1;
                    fn.Body = Translator.Translate(text.Substring(open + 1, Translator.Close(text, open) - open - 1));
                    Translator.Functions[name] = fn;
                    continue;
                }
                Match proc = Regex.Match(text.Substring(head.Length), @"^\(?(.*?)\)?\s+AS\s+BEGIN\b(.*)\bEND\s*;?$", IS);
                var pr = new Procedure();
                foreach (string p in Translator.SplitTop(proc.Groups[1].Value, ','))
                {
                    Match d = Regex.Match(p, @"^(@\w+)\s+(\w+)(?:\s*\([^)]*\))?\s*(OUT(?:PUT)?)?", IS);
                    pr.Params.Add(new[] { d.Groups[1].Value, d.Groups[2].Value.ToUpper(), d.Groups[3].Value });
                }
                foreach (string step in Translator.SplitTop(proc.Groups[2].Value, ';'))
                {
                    if (step == "")
                        continue;
                    Match set = Regex.Match(step, @"^SET\s+(@\w+)\s*=\s*(.*)$", IS);
                    pr.Steps.Add(set.Success ? new[] { set.Groups[1].Value, Translator.Translate("SELECT " + set.Groups[2].Value) }
                                             : new[] { "", Translator.Translate(step) });
                }
                Procedures[name] = pr;
            }
        }

        public List<Result> Batch(string sql, List<Param> ps)
        {
            string text = Translator.Translate(sql);
            var names = new Dictionary<string, string>();
            Translator.Names(sql, names);
            Translator.Names(text, names);
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Param p in ps)
                values[p.Name] = p.Value;
            var args = new List<object>();
            text = Bind(text, values, args);
            return Run(text, args, names);
        }

        public List<Result> Procedure(string name, List<Param> ps)
        {
            Procedure pr;
            // Everything up to the last dot is dropped, so a schema or database prefix is ignored
            // here, whereas SQL Server resolves the name through it.
            if (!Procedures.TryGetValue(Regex.Replace(name, @"^.*\.", ""), out pr))
                throw new Exception("Could not find stored procedure '" + name + "'.");
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] d in pr.Params)
            {
                Param given = ps.Find(p => string.Equals(p.Name, d[0], StringComparison.OrdinalIgnoreCase));
                // A declared parameter the caller leaves out becomes NULL here, unlike SQL Server,
                // which raises an error when a parameter without a default is not supplied. An
                // OUTPUT parameter also starts as NULL here, whereas SQL Server passes its input
                // value in.
                vars[d[0]] = given == null || given.Output ? DBNull.Value : As(d[1], given.Value);
            }
            foreach (string[] step in pr.Steps)
            {
                var args = new List<object>();
                List<Result> res = Run(Bind(step[1], vars, args), args, null);
                if (step[0] != "")
                    vars[step[0]] = As(pr.Params.Find(d => string.Equals(d[0], step[0], StringComparison.OrdinalIgnoreCase))[1], res[0].Rows[0][0]);
            }
            foreach (Param p in ps)
                if (p.Output && vars.ContainsKey(p.Name))
                    p.Value = vars[p.Name];
            // Rows selected by a step that sets no variable are dropped, so a procedure returns no
            // result sets here, unlike SQL Server, which sends the result sets of a procedure's
            // SELECT statements.
            return new List<Result>();
        }

        // A variable's value as its declared T-SQL type.
        private static object As(string type, object value)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            switch (type)
            {
                case "TINYINT": return Convert.ToByte(value);
                case "SMALLINT": return Convert.ToInt16(value);
                case "INT": return Convert.ToInt32(value);
                case "BIGINT": return Convert.ToInt64(value);
                case "NUMERIC":
                case "DECIMAL": return Convert.ToDecimal(value);
                // Types not listed, such as DATETIME or BIT, stay strings here, and a declared
                // VARCHAR length is not applied. SQL Server converts to the declared type and
                // truncates to its length.
                default: return Convert.ToString(value);
            }
        }

        // Each @name that has a value becomes a positional PostgreSQL parameter.
        private static string Bind(string text, Dictionary<string, object> values, List<object> args)
        {
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string masked = Translator.Mask(text, false);
            MatchCollection found = Regex.Matches(masked, @"@\w+");
            for (int k = found.Count - 1; k >= 0; k--)
            {
                Match m = found[k];
                if (!values.ContainsKey(m.Value))
                    continue;
                int n;
                if (!index.TryGetValue(m.Value, out n))
                {
                    args.Add(values[m.Value]);
                    n = index[m.Value] = args.Count;
                }
                text = text.Substring(0, m.Index) + "$" + n + text.Substring(m.Index + m.Length);
            }
            return text;
        }

        private List<Result> Run(string text, List<object> args, Dictionary<string, string> names)
        {
            var results = new List<Result>();
            using (var cmd = new NpgsqlCommand(text, pg, tx))
            {
                foreach (object a in args)
                {
                    var p = new NpgsqlParameter { Value = a ?? DBNull.Value };
                    if (a is string || a == null || a == DBNull.Value)
                        p.NpgsqlDbType = NpgsqlDbType.Unknown;
                    cmd.Parameters.Add(p);
                }
                using (NpgsqlDataReader rd = cmd.ExecuteReader())
                {
                    do
                    {
                        if (rd.FieldCount == 0)
                            continue;
                        var r = new Result { Columns = new List<Column>(), Rows = new List<object[]>(), IsQuery = true };
                        var schema = rd.GetColumnSchema();
                        for (int i = 0; i < rd.FieldCount; i++)
                        {
                            string n = rd.GetName(i), shown;
                            if ((names != null && names.TryGetValue(n, out shown)) || ScriptNames.TryGetValue(n, out shown))
                                n = shown;
                            r.Columns.Add(new Column { Name = n, Type = rd.GetFieldType(i), Scale = schema[i].NumericScale ?? -1 });
                        }
                        while (rd.Read())
                        {
                            var row = new object[rd.FieldCount];
                            rd.GetValues(row);
                            r.Rows.Add(row);
                            for (int i = 0; i < row.Length; i++)
                                if (row[i] is decimal && schema[i].NumericScale == null)
                                    r.Columns[i].Scale = Math.Max(r.Columns[i].Scale, (decimal.GetBits((decimal)row[i])[3] >> 16) & 0xFF);
                        }
                        foreach (Column c in r.Columns)
                            c.Scale = Math.Max(c.Scale, 0);
                        r.Count = r.Rows.Count;
                        results.Add(r);
                    } while (rd.NextResult());
                    if (results.Count == 0)
                        results.Add(new Result { Count = Math.Max(rd.RecordsAffected, 0) });
                }
            }
            return results;
        }

        public void Begin() { tx = pg.BeginTransaction(); }
        public void Commit() { tx.Commit(); tx = null; }
        public void Rollback() { tx.Rollback(); tx = null; }
        /// <summary>
        /// Resetting here only rolls back an open transaction and keeps all other session state,
        /// unlike SQL Server, which also clears session settings and temporary objects on a reset
        /// connection.
        /// </summary>
        public void Reset() { if (tx != null) Rollback(); }
        public void Dispose() { pg.Dispose(); }
    }
}
