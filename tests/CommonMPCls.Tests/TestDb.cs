/*
 * Helpers that seed a fresh company, run the library's posting and saving entry points inside one
 * DBConTrn transaction, and read results back with ad hoc SQL. fnCompany comes first and its id
 * feeds every later call. fnOpening inserts raw rows that fnPost then posts, while fnIssue builds
 * the JSON that fnSave hands to the save routine. fnStock and fnDec read the outcome, each opening
 * its own connection outside the library's transaction.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using CommonMPCls.DAL;

namespace CommonMPCls.Tests
{
    /// <summary>
    /// Seeds each test's own company with parameterised commands, runs the library as its callers do, and reads
    /// the database back. The database is the SQL Server stand-in (stubs/SqlServer/start.sh).
    /// </summary>
    public static class TestDb
    {
        /// <summary>
        /// The environment variable overrides the built-in local default, so the tests can point at
        /// another server without code changes.
        /// </summary>
        public static readonly string strConn = Environment.GetEnvironmentVariable("COMMONMPCLS_CONNECTION")
            ?? "Server=127.0.0.1,1433;Database=store;User ID=sa;Password=stand-in;Encrypt=false";

        public static object fnScalar(string strSql, params object[] args)
        {
            using (SqlConnection con = new SqlConnection(strConn))
            {
                using (SqlCommand cmd = new SqlCommand(strSql, con))
                {
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                    con.Open();
                    // ExecuteScalar gives the first column of the first row, or null when there is
                    // none, so the INSERT calls here simply return null.
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static decimal fnDec(string strSql, params object[] args)
        {
            // Convert.ToDecimal turns a null result into 0, so a query with no matching row reads
            // as zero, while a DBNull column value throws InvalidCastException.
            return Convert.ToDecimal(fnScalar(strSql, args));
        }

        /// <summary>A company with an average-cost store (A), a FIFO store (F) and a STOCK_IND 9 store (N).</summary>
        public static string fnCompany()
        {
            // The id is "T" plus the first 8 hex digits of a new GUID, upper-cased, so parallel
            // tests never share rows.
            string strComp = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            fnScalar("INSERT INTO MST_COMPANY (COMPANY_ID, VAL_DECIM_LIMIT, BASE_CURRENCY_ID, DEF_DT_FORMAT, GMT_OFFSET_MIN) VALUES (@p0, 2, 'INR', '0', 330)", strComp);
            // Each triple is store suffix, STOCK_IND and RATE_CALC_METHOD; only N gets STOCK_IND
            // 9, and only F gets rate method 2.
            foreach (string[] str in new[] { new[] { "A", "1", "1" }, new[] { "F", "1", "2" }, new[] { "N", "9", "1" } })
                fnScalar("INSERT INTO STR_STORE (COMPANY_ID, STORE_ID, STOCK_IND, RATE_CALC_METHOD) VALUES (@p0, @p1, @p2, @p3)",
                         strComp, strComp + str[0], int.Parse(str[1]), int.Parse(str[2]));
            return strComp;
        }

        /// <summary>An opening transaction of one line (base units), posted through Str_Trn_Update.</summary>
        public static string fnOpening(string strComp, string strStore, string strDt, decimal dQty, decimal dVal)
        {
            // The uid ends with the company id, and the single line's uid is this value plus "-1".
            string strUid = "O-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "-" + strComp;
            fnScalar("INSERT INTO STR_TRN (COMPANY_ID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, STR_TRN_SNO, BASE_STR_TRN_TY_ID, TRN_GS_CAT, TSDT) VALUES (@p0, @p1, @p2, 'O', 1, 'O', 'G', @p3)",
                     strComp, strUid, strStore, strDt);
            fnScalar("INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_PROD_UID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, STR_TRN_SNO, PROD_SNO, PROD_ID, UOM_CONV_FACTOR_BASE, RECPT_ISSUE_QTY, LAND_RATE_BASE, LAND_VAL_BASE, BASE_STR_TRN_TY_ID, LNKSEQNO) "
                     + "VALUES (@p0, @p1, @p2, @p3, 'O', 1, 1, 'P1', 1, @p4, @p5, @p6, 'O', '1')",
                     strComp, strUid + "-1", strUid, strStore, dQty, dVal / dQty, dVal);
            return strUid;
        }

        public static Hashtable fnPost(string strComp, string strUid, string strChangeSno = "0")
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("COMPID");
            dt.Columns.Add("STRTRNUID");
            dt.Columns.Add("CHANGESNO");
            dt.Rows.Add(strComp, strUid, strChangeSno);
            DBConTrn objTrn = new DBConTrn(strConn);
            objTrn.OpenConnection();
            // The library object shares the connection, transaction and command of DBConTrn, so
            // everything it writes lands in that one transaction.
            ComMPCls objCls = new ComMPCls { con = objTrn.con, SqlTrans = objTrn.SqlTrans, cmd = objTrn.cmd, Constr = strConn };
            Hashtable ht = objCls.Str_Trn_Update(dt);
            // True is passed to CloseConnection only when RetVal is "5", matching how fnSave
            // treats RETURN.
            objTrn.CloseConnection(ht["RetVal"].ToString() == "5");
            return ht;
        }

        /// <summary>One issue document (TRN_INFO) of one line of P1, as the front end sends it.</summary>
        public static string fnIssue(string strStore, string strDt, string strQty, string strBase = "I1", string strTo = null,
                                     string strMode = "NEW", string strUid = null, string strLastBy = null, string strLastDttm = null,
                                     string strMr = null)
        {
            // The result is a JSON array holding one document whose ITEM_INFO holds one line.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new[]
            {
                new
                {
                    TRN_MODE = strMode, OPEN_STR_TRN_UID = strUid, LAST_UPD_BY = strLastBy, LAST_UPD_DTTM = strLastDttm,
                    ISSUE_DT = strDt, STOCK_POST_DT = strDt, ISSUE_STR = strStore, TRN_SNO = "1", TRN_TYPE = strBase,
                    BASE_TRN_TYPE = strBase, TRNSF_STR = strTo, BACKDATED_ENTRY = "0", NARRATION = "issue",
                    SRC_REF_TRN_TYPE = (string)null, SRC_REF_TRN_UID = "",
                    ITEM_INFO = new[]
                    {
                        new { PROD_ID = "P1", UOM = "NOS", BU = "NOS", UOM_CONV_FACT = "1", ISSUE_QTY = strQty,
                              MR_TRN_UID = strMr, MR_PROD_UID = strMr == null ? null : strMr + "-1" }
                    }
                }
            });
        }

        /// <summary>fnMatIssueSaveCom in the caller's transaction, committed when it answers RETURN 5.</summary>
        public static Hashtable fnSave(string strComp, string strTrnInfo, string strPostStock = "1")
        {
            Hashtable htParam = new Hashtable();
            htParam.Add("COMPID", strComp);
            htParam.Add("USERID", "U1");
            htParam.Add("UNIT", "");
            htParam.Add("POST_STOCK", strPostStock);
            htParam.Add("BASIS", "G");
            htParam.Add("TRN_INFO", strTrnInfo);
            DBConTrn objTrn = new DBConTrn(strConn);
            objTrn.OpenConnection();
            // As in fnPost, the save object runs on the caller's connection and transaction.
            CommIssSaveCls objSave = new CommIssSaveCls { con = objTrn.con, SqlTrans = objTrn.SqlTrans, cmd = objTrn.cmd, Constr = strConn };
            Hashtable ht = objSave.fnMatIssueSaveCom(htParam);
            objTrn.CloseConnection(ht["RETURN"].ToString() == "5");
            return ht;
        }

        public static decimal fnStock(string strStore)
        {
            // Only product P1 is read, the one product every helper here writes.
            return fnDec("SELECT STOCK_QTY FROM STR_PROD_STOCK WHERE STORE_ID = @p0 AND PROD_ID = 'P1'", strStore);
        }
    }
}
