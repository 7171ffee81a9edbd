// Stand-in for SQL Server: rewrites the T-SQL that the library and src/DB send into PostgreSQL SQL,
// by general rules (no per-statement answers). The src/DB functions are inlined where they are called,
// as SQL Server does with inline functions.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    public class SqlFunction
    {
        public List<string> Params = new List<string>();  // names with '@'
        public string Body;                                // PostgreSQL text, parameters still as @names
        public bool Table;                                 // inline table-valued, else scalar
    }

    public static class Translator
    {
        public static Dictionary<string, SqlFunction> Functions = new Dictionary<string, SqlFunction>(StringComparer.OrdinalIgnoreCase);

        private const RegexOptions I = RegexOptions.IgnoreCase;

        // Same length as s: string literals blanked; with nested, text inside parentheses blanked too,
        // so that a regex on the mask finds only what stands at the top level, at the same indexes.
        public static string Mask(string s, bool nested)
        {
            char[] m = s.ToCharArray();
            int depth = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quoted || c == '\'')
                {
                    m[i] = ' ';
                    if (!quoted)
                        quoted = true;
                    else if (c == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                        m[++i] = ' ';
                    else if (c == '\'')
                        quoted = false;
                    continue;
                }
                if (c == '(')
                    depth++;
                if (nested && (depth > 1 || depth == 1 && c != '(' && c != ')'))
                    m[i] = ' ';
                if (c == ')')
                    depth--;
            }
            return new string(m);
        }

        private static string Replace(string s, string pattern, MatchEvaluator fn)
        {
            MatchCollection found = Regex.Matches(Mask(s, false), pattern, I);
            for (int k = found.Count - 1; k >= 0; k--)
                s = s.Substring(0, found[k].Index) + fn(found[k]) + s.Substring(found[k].Index + found[k].Length);
            return s;
        }

        public static int Close(string s, int open)
        {
            string m = Mask(s, false);
            int depth = 0;
            for (int i = open; i < m.Length; i++)
            {
                if (m[i] == '(') depth++;
                if (m[i] == ')' && --depth == 0) return i;
            }
            throw new Exception("Unbalanced parentheses: " + s);
        }

        public static List<string> SplitTop(string s, char sep)
        {
            var parts = new List<string>();
            string m = Mask(s, true);
            int start = 0;
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || m[i] == sep)
                {
                    parts.Add(s.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return parts;
        }

        public static string Translate(string sql)
        {
            string s = sql;
            s = Replace(s, @"\bdbo\.", x => "");
            s = Replace(s, @"\bCONVERT\s*\(\s*N?VARCHAR\s*(\(\s*\d+\s*\))?\s*,", x => "tsql_convert(");
            s = Replace(s, @"\bDATEADD\s*\(\s*MINUTE\s*,", x => "dateadd_minute(");
            s = Replace(s, @"\bCROSS\s+APPLY\b", x => "CROSS JOIN LATERAL");
            // Only a TOP right after the statement's opening SELECT becomes LIMIT. SQL Server also
            // takes TOP in subqueries and in UPDATE and DELETE, and those stay as written here.
            Match top = Regex.Match(s, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", I);
            if (top.Success)
                s = "SELECT " + s.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            if (Regex.IsMatch(s, @"^\s*UPDATE\s+\w+\s+SET\s", I))
                s = UpdateFrom(s);
            if (Regex.IsMatch(s, @"^\s*CREATE\s+TABLE\b", I))
                s = Types(s);
            return Inline(s);
        }

        // UPDATE A SET [A.]col = ... FROM T A [INNER JOIN src K ON cond] [WHERE w]
        //   -> UPDATE T A SET col = ... [FROM src K WHERE cond [AND (w)]] | [WHERE w]
        private static string UpdateFrom(string s)
        {
            string m = Mask(s, true);
            Match set = Regex.Match(m, @"^\s*UPDATE\s+(\w+)\s+SET\s", I);
            Match from = Regex.Match(m.Substring(set.Length), @"\bFROM\b", I);
            if (!from.Success)
                return s;
            int f = set.Length + from.Index;
            var sets = new List<string>();
            foreach (string a in SplitTop(s.Substring(set.Length, f - set.Length), ','))
                sets.Add(Regex.Replace(a, @"^\w+\.", ""));
            string rest = s.Substring(f + 4);
            Match tbl = Regex.Match(rest, @"^\s*(\w+)\s+(\w+)", I);
            string tail = rest.Substring(tbl.Length);
            string mt = m.Substring(f + 4 + tbl.Length);
            string head = "UPDATE " + tbl.Groups[1].Value + " " + tbl.Groups[2].Value + " SET " + string.Join(", ", sets);
            Match join = Regex.Match(mt, @"^\s*INNER\s+JOIN\b", I);
            if (!join.Success)
                return head + " " + tail;
            Match on = Regex.Match(mt, @"\bON\b", I);
            Match where = Regex.Match(mt, @"\bWHERE\b", I);
            int end = where.Success ? where.Index : tail.Length;
            string cond = tail.Substring(on.Index + 2, end - on.Index - 2);
            return head + " FROM " + tail.Substring(join.Length, on.Index - join.Length) + " WHERE (" + cond + ")"
                + (where.Success ? " AND (" + tail.Substring(where.Index + 5) + ")" : "");
        }

        private static string Types(string s)
        {
            s = Replace(s, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", x => "TEXT");
            s = Replace(s, @"\bVARBINARY\s*\(\s*MAX\s*\)|\bIMAGE\b", x => "BYTEA");
            // SQL Server's DATETIME rounds to .000, .003 or .007 of a second, while TIMESTAMP(3)
            // here keeps any millisecond, so a stored time can differ in its last digit.
            s = Replace(s, @"\bDATETIME\b", x => "TIMESTAMP(3)");
            s = Replace(s, @"\bNVARCHAR\b", x => "VARCHAR");
            s = Replace(s, @"\bTINYINT\b", x => "SMALLINT");
            return Replace(s, @"\bBIT\b", x => "BOOLEAN");
        }

        // A call of a src/DB function becomes its body, each @parameter replaced by the argument.
        private static string Inline(string s)
        {
            if (Functions.Count == 0)
                return s;
            string names = @"\b(" + string.Join("|", Functions.Keys) + @")\s*\(";
            Match call;
            while ((call = Regex.Match(Mask(s, false), names, I)).Success)
            {
                SqlFunction fn = Functions[call.Groups[1].Value];
                int open = call.Index + call.Length - 1;
                int close = Close(s, open);
                List<string> args = SplitTop(s.Substring(open + 1, close - open - 1), ',');
                string body = fn.Body;
                for (int k = fn.Params.Count - 1; k >= 0; k--)
                {
                    // An argument left out becomes NULL here, whereas SQL Server refuses a call to
                    // a function with too few arguments.
                    string arg = k < args.Count ? args[k] : "NULL";
                    body = Regex.Replace(body, Regex.Escape(fn.Params[k]) + @"\b", x => "(" + arg + ")", I);
                }
                string after = s.Substring(close + 1);
                if (fn.Table && !Regex.IsMatch(after, @"^\s+(AS\s+)?(?!(WHERE|ORDER|GROUP|ON|INNER|LEFT|CROSS|JOIN|UNION|LIMIT)\b)[A-Za-z_]", I))
                    after = " AS " + call.Groups[1].Value + after;
                s = s.Substring(0, call.Index) + "(" + body + ")" + after;
            }
            return s;
        }

        // The case of each identifier as the statement (then the script) writes it, for result column names.
        public static void Names(string sql, Dictionary<string, string> names)
        {
            foreach (Match w in Regex.Matches(Mask(sql, false), @"[A-Za-z_][A-Za-z0-9_]*"))
                names.TryAdd(w.Value.ToLowerInvariant(), w.Value);
        }
    }
}
