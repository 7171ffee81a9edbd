/*
 * Runs one library job, picked by the first argument, on the text of the file named by the second,
 * and prints the outcome to standard output. For most jobs the file is a JSON object read as a
 * Hashtable of parameters. "post" reads the file as a DataTable, and "sql" reads it as a script of
 * batches. The date and tax jobs call the library with only the connection string. "issue" and
 * "post" go through fnInTransaction, which gives the library object one transaction's connection,
 * transaction and command.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using CommonMPCls;
using CommonMPCls.DAL;
using Newtonsoft.Json;

namespace CommonMPCls.Example
{
    /// <summary>
    /// A caller of the library, as its web back end would be: dotnet run --project example -- JOB FILE.
    /// The connection string comes from COMMONMPCLS_CONNECTION (by default the SQL Server stand-in on this machine).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The variable is used only when it is set: ?? falls back on null alone, so an empty value
        /// becomes an empty connection string.
        /// </summary>
        private static readonly string strConn = Environment.GetEnvironmentVariable("COMMONMPCLS_CONNECTION")
            ?? "Server=127.0.0.1,1433;Database=store;User ID=sa;Password=stand-in;Encrypt=false";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: JOB FILE   (JOB: trn-date, post-date, check-dates, issue, post, tax, sql)");
                return 2;
            }
            string strText = File.ReadAllText(args[1]);
            // The JSON is parsed before the job name is checked, so even an unknown job must name
            // a file that parses as JSON.
            Hashtable htParam = args[0] == "post" || args[0] == "sql" ? null : JsonConvert.DeserializeObject<Hashtable>(strText);
            switch (args[0])
            {
                case "trn-date":
                    Console.WriteLine(new ClsMPCommFun().fnGetStrnTrndt_A(htParam, strConn));
                    break;
                case "post-date":
                    Console.WriteLine(new ClsMPCommFun().fnGetStockpostdt_A(htParam, strConn));
                    break;
                case "check-dates":
                    Console.WriteLine(new ClsMPCommFun().fnStrtrndt_stockpostdt_chk_a(htParam, strConn));
                    break;
                case "tax":
                    // Each of the six keys must be in the JSON: a missing one gives null from the
                    // Hashtable, and ToString then throws.
                    Console.WriteLine(JsonConvert.SerializeObject(new ComMPCls().Compute_Prize_IncTax(strConn, htParam["CompID"].ToString(),
                        htParam["VenOpt"].ToString(), htParam["BasicAmt"].ToString(), htParam["LDiscAmt"].ToString(),
                        htParam["TaxCode"].ToString(), htParam["OtherTaxList"].ToString())));
                    break;
                case "issue":
                case "post":
                    fnInTransaction(args[0], htParam, strText);
                    break;
                case "sql":
                    DBCon objCon = new DBCon(strConn);
                    // Multiline makes ^ and $ match at every line, so only a line holding GO
                    // alone, in capitals, splits the script; GO inside a line does not.
                    foreach (string strSql in Regex.Split(strText, @"^\s*GO\s*$", RegexOptions.Multiline))
                    {
                        if (strSql.Trim() == "")
                            continue;
                        // A batch starting with SELECT prints its rows as JSON. Anything else,
                        // including a batch that opens with a comment or WITH, goes to UpdateValue
                        // and prints its count.
                        Console.WriteLine(Regex.IsMatch(strSql, @"^\s*SELECT\b", RegexOptions.IgnoreCase)
                            ? JsonConvert.SerializeObject(objCon.GetDatatable(strSql)) : objCon.UpdateValue(strSql) + " row(s)");
                    }
                    break;
                default:
                    Console.Error.WriteLine("unknown job " + args[0]);
                    return 2;
            }
            return 0;
        }

        // The save and the posting run in one caller transaction, committed when the library answers success.
        private static void fnInTransaction(string strJob, Hashtable htParam, string strText)
        {
            DBConTrn objTrn = new DBConTrn(strConn);
            objTrn.OpenConnection();
            Hashtable htRet;
            bool blnOk;
            if (strJob == "issue")
            {
                CommIssSaveCls objSave = new CommIssSaveCls { con = objTrn.con, SqlTrans = objTrn.SqlTrans, cmd = objTrn.cmd, Constr = strConn };
                htRet = objSave.fnMatIssueSaveCom(htParam);
                // The save reports success as "5" under RETURN and the posting under RetVal; a
                // missing key throws before CloseConnection is reached.
                blnOk = htRet["RETURN"].ToString() == "5";
            }
            else
            {
                ComMPCls objPost = new ComMPCls { con = objTrn.con, SqlTrans = objTrn.SqlTrans, cmd = objTrn.cmd, Constr = strConn };
                htRet = objPost.Str_Trn_Update(JsonConvert.DeserializeObject<DataTable>(strText));
                blnOk = htRet["RetVal"].ToString() == "5";
            }
            objTrn.CloseConnection(blnOk);
            // The returned Hashtable is printed whatever code it holds.
            Console.WriteLine(JsonConvert.SerializeObject(htRet));
        }
    }
}
