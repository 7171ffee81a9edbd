/*
 * Saves one or more store material-issue documents inside a SQL transaction that the caller
 * supplies, and reports the outcome as a Hashtable with RETURN, OUTPUT and DISPNO keys.
 * fnMatIssueSaveCom parses a JSON list of TRN_INFO headers, each carrying ITEM_INFO lines. For
 * each header it allocates or reuses the issue number, then writes the STR_TRN header and its
 * STR_TRN_PROD lines. When the base type is I2 it also writes a linked receipt document for each
 * destination store, plus a linked issue document at any destination whose STOCK_IND is 9. Once
 * every header is written, it passes a change table to ComMPCls.Str_Trn_Update, runs one
 * concurrency-guarded update per document and sets optional physical-reconciliation links. The
 * caller must set con, SqlTrans, cmd and Constr first, and any failure returns RETURN "0" without
 * the method itself undoing earlier writes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using CommonMPCls.DAL;
using Newtonsoft.Json;
using System.Linq;
using CommonFunction;

namespace CommonMPCls
{
    /// <summary>
    /// The company, user, GMT strings, last query and last result are kept in instance fields, and
    /// each call to fnMatIssueSaveCom overwrites them. One instance should therefore run only one
    /// save at a time.
    /// </summary>
    public class CommIssSaveCls
    {
        /// <summary>
        /// Supplies the company's current time once per call. All five GMT strings below are
        /// formatted from that single glbalTm value, so they describe the same moment.
        /// </summary>
        private GreenwichMeanTime clsGMT = new GreenwichMeanTime();
        /// <summary>
        /// Used only by fnSqlInjectRet, which cleans the free-text narration before it is written
        /// to STR_TRN.
        /// </summary>
        private SQLInjection objInject = new SQLInjection();
        /// <summary>
        /// Gets this call's connection, transaction and command just before Str_Trn_Update runs.
        /// Its change-number work therefore shares the transaction with the inserts made here.
        /// </summary>
        private ComMPCls CnmCls = new ComMPCls();
        private ClsDataBaseLog clsDbLog = new ClsDataBaseLog();
        /// <summary>
        /// Holds the result of the most recent objTrn.ExecuteQry call. Every checked write treats
        /// any value other than "1" as a failure and returns early.
        /// </summary>
        private string strResJson = string.Empty;
        /// <summary>
        /// A single buffer for SQL text. Each step builds its statement here and executes it right
        /// away, so a statement never outlives the next assignment.
        /// </summary>
        private String StrQuery = "";
        /// <summary>
        /// Every query and write in the main method goes through this object. Its connection,
        /// transaction and command are copied from the public properties at the start of each call.
        /// </summary>
        private DBConTrn objTrn = new DBConTrn();

        private string glbalTm = string.Empty;
        private string Error = "";
        /// <summary>
        /// GMTCurDtTm is the only one of these strings written into the tables: as C_DT and
        /// UPDATE_DT on inserts, and as UPDATE_DT in the final concurrency update.
        /// </summary>
        private string GMTCurDt = "";
        private string GMTCurDt1 = "";
        private string GMTCurTmHHMM = "";
        private string GMTCurTmHHMMSS = "";
        private string GMTCurDtTm = "";

        /// <summary>
        /// These are instance fields rather than locals. If a later call's Param lacks COMPID or
        /// USERID, the value from the previous call is used.
        /// </summary>
        private string compId = "";
        private string UserId = "";

        /// <summary>
        /// The caller must assign all four before calling fnMatIssueSaveCom. The OPEN branch uses
        /// cmd directly for a stored procedure, so a null cmd there throws and ends in the catch
        /// with RETURN "0".
        /// </summary>
        public SqlConnection con { get; set; }
        public SqlTransaction SqlTrans { get; set; }
        public SqlCommand cmd { get; set; }
        public string Constr { get; set; }

        /// <summary>
        /// Reads COMPID, USERID, UNIT, POST_STOCK, TRN_INFO (JSON) and BASIS from Param. Success
        /// returns RETURN "5", OUTPUT "SUCCESS" and DISPNO set to the last header's display serial.
        /// A validation failure returns RETURN "0" with a message in OUTPUT. Any exception returns
        /// "0" and "ERROR". Headers are written one after another, so a failure in a later header
        /// comes back after earlier headers' rows have already been written in the shared
        /// transaction. Callers should check RETURN before committing.
        /// </summary>
        public Hashtable fnMatIssueSaveCom(Hashtable Param)
        {
            // The copy must come first, because every query below runs on objTrn and would
            // otherwise use the connection and transaction from a previous call.
            objTrn.Constr = Constr;
            objTrn.con = con;
            objTrn.SqlTrans = SqlTrans;
            objTrn.cmd = cmd;

            if (Param["COMPID"] != null) compId = Param["COMPID"].ToString().Trim();
            if (Param["USERID"] != null) UserId = Param["USERID"].ToString().Trim();

            // These time lookups run before the try block. An exception thrown by
            // GreenwichMeanTime here reaches the caller instead of becoming an "ERROR" result.
            glbalTm = clsGMT.fnGetGMTTime(compId.Trim(), Constr, "1");
            GMTCurDt = clsGMT.fnGetGMT(GreenwichMeanTime.wGMT.Date, glbalTm.Trim(), ref Error);
            GMTCurDt1 = clsGMT.fnGetGMT(GreenwichMeanTime.wGMT.Date1, glbalTm.Trim(), ref Error);
            GMTCurDtTm = clsGMT.fnGetGMT(GreenwichMeanTime.wGMT.date_time, glbalTm.Trim(), ref Error);
            GMTCurTmHHMM = clsGMT.fnGetGMT(GreenwichMeanTime.wGMT.THHMM, glbalTm.Trim(), ref Error);
            GMTCurTmHHMMSS = clsGMT.fnGetGMT(GreenwichMeanTime.wGMT.THHMMSS, glbalTm.Trim(), ref Error);

            string sCompId, sUnit, Post_Stock_Ledger, sTrn_Info, sBASIS;
            Int32 ValDecimal = 0;
            string sBaseCurrencyId = "";
            string sStatusInd = "";
            // sRetVal starts as "0" and is only ever set back to "0". Every early exit through
            // fnRetOutput therefore reports RETURN "0".
            string sRetVal = "0";
            string sOutput = "";
            // Overwritten for each header with that header's display serial. After the loop it
            // holds the last header's value, which becomes DISPNO on success.
            long iDisp_SrNo = 0;
            Boolean HOStock = false;
            Hashtable htRet = new Hashtable();

            sCompId = compId;
            sUnit = (Param["UNIT"] == null ? "" : Param["UNIT"].ToString().Trim());
            // POST_STOCK "1" leaves document STATUS null and sets reconciliation status "5". "0"
            // gives STATUS "1". Any other value leaves the status as it was.
            Post_Stock_Ledger = (Param["POST_STOCK"] == null ? "" : Param["POST_STOCK"].ToString().Trim());
            // TRN_INFO is a JSON array of headers in the shape of the nested TRN_INFO class.
            // Missing keys become empty strings.
            sTrn_Info = (Param["TRN_INFO"] == null ? "" : Param["TRN_INFO"].ToString().Trim());
            sBASIS = (Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim());

            // Tracks, within one issue document, the receipt document created for each destination
            // store and the linked destination issue. For each store it holds their serials,
            // display serial, STR_TRN_UIDs and line counters, so later lines going to the same
            // store reuse those documents instead of creating new ones.
            DataTable dtCopy = new DataTable();
            dtCopy.Columns.Add("storeid", typeof(string));
            dtCopy.Columns.Add("RProdSno", typeof(long));
            dtCopy.Columns.Add("DIProdSno", typeof(long));
            dtCopy.Columns.Add("Rtrnsno", typeof(int));
            dtCopy.Columns.Add("Rdispsrno", typeof(long));
            dtCopy.Columns.Add("DItrnsno", typeof(int));
            dtCopy.Columns.Add("RStrTrnUid", typeof(string));
            dtCopy.Columns.Add("DistrTrnuid", typeof(string));

            // One row per saved header, added after its STR_TRN write. After all headers are
            // saved, Str_Trn_Update consumes the table and the concurrency updates read it back,
            // using the CHANGESNO, LASTUPDBY and LASTUPDDTTM captured here.
            DataTable dtStrChanges = new DataTable();
            dtStrChanges.Columns.Add("COMPID", typeof(string));
            dtStrChanges.Columns.Add("STRTRNUID", typeof(string));
            dtStrChanges.Columns.Add("CHANGESNO", typeof(string));
            dtStrChanges.Columns.Add("USERID", typeof(string));
            dtStrChanges.Columns.Add("LASTUPDDTTM", typeof(string));
            dtStrChanges.Columns.Add("LASTUPDBY", typeof(string));
            dtStrChanges.Columns.Add("LASTSTATUS", typeof(string));
            dtStrChanges.Columns.Add("DISPSRNO", typeof(string));
            dtStrChanges.Columns.Add("POSTSTOCK", typeof(string));
            dtStrChanges.Columns.Add("TRNSNO", typeof(string));

            // These are declared outside the header loop and set only in the OPEN branch, so a
            // value can carry from one OPEN header into a later one.
            string sRetStr = "";
            string sChangeSno = "";
            try
            {
                // If the company row is missing, ValDecimal stays 0 and the base currency stays
                // empty. An empty currency is then written as CURRENCY_ID on every header.
                // fnSqlText doubles quotes so the value can sit inside the literal.
                StrQuery = " SELECT ISNULL(VAL_DECIM_LIMIT,0) VAL_DECIM_LIMIT,BASE_CURRENCY_ID FROM MST_COMPANY WHERE COMPANY_ID='" + fnSqlText(sCompId) + "'";
                DataTable dtDecimal = objTrn.GetDataTable(StrQuery);
                if (dtDecimal.Rows.Count > 0)
                {
                    ValDecimal = (dtDecimal.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim() == "" ? 0 : Convert.ToInt32(dtDecimal.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()));
                    sBaseCurrencyId = dtDecimal.Rows[0]["BASE_CURRENCY_ID"].ToString().Trim();
                }
                // All stores of the company are loaded once. Each transfer line later looks up its
                // destination's STOCK_IND here in memory rather than querying per line.
                StrQuery = " SELECT * FROM STR_STORE WHERE COMPANY_ID='" + fnSqlText(sCompId) + "'";
                DataTable dtStore = objTrn.GetDataTable(StrQuery);
                List<TRN_INFO> oTrn_Info;
                // If TRN_INFO is empty or the JSON null literal, the result is null. The foreach
                // below then throws, and the catch returns RETURN "0" with "ERROR".
                oTrn_Info = JsonConvert.DeserializeObject<List<TRN_INFO>>(sTrn_Info);
                string sTrnMode, sHlcc, sBaseTrnType, sTrnType, sTrnsfToStrId, sCreateFromInd, sCreateFromIndUpt,
                       sRecptCreateFromInd, sRecptProdCreateFromInd, sStockCreateFromInd, sStockProdCreateFromInd,
                       sTrnsfTypeChk, sRef_No, sRecptRef_No, sLastUpdDttm, sLastUpdBy, sLastStatus,
                       sStrId, sTrnSfStrId, sOpenStrTrnUid, sTrnSfType, sTrnSfCompId, sTrnSfUnit, strTrnuid,
                       sTrnTypeRecpt, sBaseTrnTypeRecpt, sBaseTrnTypeStock, sTrnTypeBase,
                       sTrnSno, sSrcRefTrnType, sSrcRefTrnUid;
                Int64 iTrnSno = 0, iTrnSno_to = 0;
                Int64 iDispSrno = 0, iDispSrno_to = 0;
                List<ITEM_INFO> oItem_Info = new List<ITEM_INFO>();


                // Each header is handled completely before the next one starts: numbering, the
                // header write, the lines, transfer documents, quantity checks and MR updates.
                // Only then does control move on. The change-table processing runs once after the
                // last header.
                foreach (TRN_INFO obj in oTrn_Info)
                {
                    // Every working value is reset per header so nothing leaks from the previous
                    // one. For example, sTrnsfTypeChk goes back to "0", so a plain issue following
                    // an I2 header writes no receipt documents.
                    sTrnMode = "";
                    sHlcc = "";
                    HOStock = false;
                    sBaseTrnType = "";
                    sTrnType = "";
                    sTrnsfToStrId = "";
                    sCreateFromInd = "0";
                    sCreateFromIndUpt = "0";
                    sRecptCreateFromInd = "";
                    sRecptProdCreateFromInd = "";
                    sStockCreateFromInd = "";
                    sStockProdCreateFromInd = "";
                    sTrnsfTypeChk = "0";
                    sRef_No = "";
                    sRecptRef_No = "";
                    sLastUpdDttm = "";
                    sLastUpdBy = "";
                    sLastStatus = "";
                    sStrId = "";
                    sTrnSfStrId = "";
                    sOpenStrTrnUid = "";
                    sTrnSfType = "";
                    sTrnSfCompId = "";
                    sTrnSfUnit = "";
                    strTrnuid = "";
                    sTrnTypeRecpt = "";
                    sBaseTrnTypeRecpt = "";
                    sBaseTrnTypeStock = "";
                    sTrnTypeBase = "";
                    iTrnSno = 0;
                    iDispSrno = 0;
                    iTrnSno_to = 0;
                    iDispSrno_to = 0;
                    // A fresh empty list means a header without ITEM_INFO saves only its STR_TRN
                    // row, and skips both the line loop and the first-line checks.
                    oItem_Info = new List<ITEM_INFO>();

                    sTrnMode = (obj.TRN_MODE == null ? "" : obj.TRN_MODE.Trim());
                    sStrId = (obj.ISSUE_STR == null ? "" : obj.ISSUE_STR.Trim());
                    sBaseTrnType = (obj.BASE_TRN_TYPE == null ? "" : obj.BASE_TRN_TYPE.Trim());
                    sTrnType = (obj.TRN_TYPE == null ? "" : obj.TRN_TYPE.Trim());
                    sTrnsfToStrId = (obj.TRNSF_STR == null ? "" : obj.TRNSF_STR.Trim());
                    // An I2 header naming a transfer store gets HLCC "H". All of its lines then go
                    // to that one store, and the per-line transfer store is ignored.
                    if (sTrnsfToStrId != "" && sBaseTrnType == "I2")
                    {
                        sHlcc = "H";
                        HOStock = true;
                    }
                    sTrnSfType = (obj.TRNSF_TYPE == null ? "" : obj.TRNSF_TYPE.Trim());
                    sTrnSfCompId = (obj.TRNSF_COMPANY == null ? "" : obj.TRNSF_COMPANY.Trim());
                    sTrnSfUnit = (obj.TRNSF_UNIT == null ? "" : obj.TRNSF_UNIT.Trim());
                    sLastUpdDttm = (obj.LAST_UPD_DTTM == null ? "" : obj.LAST_UPD_DTTM.Trim());
                    sLastUpdBy = (obj.LAST_UPD_BY == null ? "" : obj.LAST_UPD_BY.Trim());
                    sLastStatus = (obj.LAST_STATUS == null ? "" : obj.LAST_STATUS.Trim());
                    sTrnSno = (obj.TRN_SNO == null ? "" : obj.TRN_SNO.Trim());
                    sSrcRefTrnType = (obj.SRC_REF_TRN_TYPE == null ? "" : obj.SRC_REF_TRN_TYPE.Trim());
                    sSrcRefTrnUid = (obj.SRC_REF_TRN_UID == null ? "" : obj.SRC_REF_TRN_UID.Trim());
                    if (obj.ITEM_INFO != null)
                    {
                        oItem_Info = obj.ITEM_INFO;
                    }
                    String sLineTransfStr = "", sMRProdUid = "";
                    // The first line alone sets document-level flags. If its LINE_TRANSFER_STORE
                    // is set on an I2 header without a header store, HLCC becomes "L". If its
                    // MR_PROD_UID is set, the whole document is marked CREATE_FROM_IND "6", even
                    // if later lines carry no MR link.
                    if (oItem_Info.Count > 0)
                    {
                        sLineTransfStr = (HOStock == true ? "" : (oItem_Info[0].LINE_TRANSFER_STORE == null ? "" : oItem_Info[0].LINE_TRANSFER_STORE.Trim()));
                        sMRProdUid = (oItem_Info[0].MR_PROD_UID == null ? "" : oItem_Info[0].MR_PROD_UID.Trim());
                        if (sBaseTrnType == "I2" && sLineTransfStr != "") sHlcc = "L";
                        if (sMRProdUid != "") sCreateFromInd = "6";
                    }

                    // For a new document the issue counters for this store are read and
                    // incremented. For example, a stored TRN_SNO of 41 and DISP_SNO of 17 give 42
                    // and 18. If no counter row exists yet, both start from 0 and become 1.
                    if (sTrnMode == "NEW")
                    {
                        StrQuery = " SELECT ISNULL(MAX(ISNULL(TRN_SNO,0)),0) TRN_SNO,ISNULL(MAX(ISNULL(DISP_SNO,0)),0) DISP_SNO  FROM STR_TRN_SNO WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sStrId) + "' AND RECPT_ISSUE_IND='I'";
                        DataTable dtTrnsno = objTrn.GetDataTable(StrQuery);
                        if (dtTrnsno.Rows.Count > 0)
                        {
                            iTrnSno = Convert.ToInt64(dtTrnsno.Rows[0]["TRN_SNO"].ToString().Trim());
                            iDispSrno = Convert.ToInt64(dtTrnsno.Rows[0]["DISP_SNO"].ToString().Trim());
                        }
                        iTrnSno = iTrnSno + 1;
                        iDispSrno = iDispSrno + 1;
                        Hashtable ht_trnsno = new Hashtable();
                        // Re-checks whether a counter row exists, to choose between UPDATE and
                        // INSERT. MAX above returns one row even when none exists, so it cannot
                        // answer that question.
                        StrQuery = " SELECT TRN_SNO FROM STR_TRN_SNO WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sStrId) + "' AND RECPT_ISSUE_IND='I'";
                        DataTable dtTrnsno1 = objTrn.GetDataTable(StrQuery);
                        if (dtTrnsno1.Rows.Count > 0)
                        {
                            StrQuery = " UPDATE STR_TRN_SNO SET TRN_SNO = " + iTrnSno + ",DISP_SNO = " + iDispSrno + " WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sStrId) + "' AND RECPT_ISSUE_IND='I'";
                        }
                        else
                        {
                            ht_trnsno.Add("COMPANY_ID", sCompId);
                            ht_trnsno.Add("STORE_ID", sStrId);
                            ht_trnsno.Add("RECPT_ISSUE_IND", "I");
                            ht_trnsno.Add("TRN_SNO", iTrnSno);
                            ht_trnsno.Add("DISP_SNO", iDispSrno);
                            StrQuery = Util.Insert_Data("STR_TRN_SNO", ht_trnsno);
                        }
                        // The counter write's result is not compared with "1", unlike the document
                        // and line writes that follow.
                        objTrn.ExecuteQry(StrQuery);
                    }
                    else if (sTrnMode == "OPEN")
                    {
                        // OPEN requires OPEN_STR_TRN_UID. A null value throws on Trim, and the
                        // catch then returns "ERROR".
                        sOpenStrTrnUid = obj.OPEN_STR_TRN_UID.Trim();
                        //GET DOC NO
                        StrQuery = " SELECT STR_TRN_SNO,DISP_SRNO,UPDATE_DT,STATUS,CREATE_FROM_IND FROM STR_TRN WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STR_TRN_UID='" + fnSqlText(sOpenStrTrnUid) + "'";
                        DataTable dtDocNo = objTrn.GetDataTable(StrQuery);
                        // If the document is not found, the numbers stay 0 and the stored
                        // procedure is not called. The save then goes on as an update keyed by the
                        // given uid.
                        if (dtDocNo.Rows.Count > 0)
                        {
                            iTrnSno = Convert.ToInt64(dtDocNo.Rows[0]["STR_TRN_SNO"].ToString().Trim());
                            iDispSrno = Convert.ToInt64(dtDocNo.Rows[0]["DISP_SRNO"].ToString().Trim());
                            string sPrevCreateFromInd = dtDocNo.Rows[0]["CREATE_FROM_IND"].ToString().Trim();
                            string RetVal1;
                            // Switches the shared command to a stored-procedure call for
                            // DBO.STR_PROC_COPY_PREV_TRN. The parameter list is cleared first, so
                            // no earlier parameters are sent along.
                            objTrn.cmd.CommandType = CommandType.StoredProcedure;
                            objTrn.cmd.Parameters.Clear();
                            objTrn.cmd.Parameters.Add("@astrtrnuid", SqlDbType.VarChar, 30).Value = sOpenStrTrnUid;
                            objTrn.cmd.Parameters.Add("@changesno", SqlDbType.SmallInt).Direction = ParameterDirection.Output;
                            objTrn.cmd.Parameters.Add("@retval", SqlDbType.TinyInt).Direction = ParameterDirection.Output;
                            objTrn.cmd.Parameters.Add("@retstr", SqlDbType.VarChar, 300).Direction = ParameterDirection.Output;
                            objTrn.cmd.CommandText = "DBO.STR_PROC_COPY_PREV_TRN";
                            objTrn.cmd.ExecuteNonQuery();
                            RetVal1 = objTrn.cmd.Parameters["@retval"].Value.ToString().Trim();
                            // Puts the shared command back to text right after execution, so it is
                            // left as plain text for the steps that follow.
                            objTrn.cmd.CommandType = CommandType.Text;

                            // Only retval "5" counts as success, and even then the returned change
                            // number must be positive. Any other retval, or a change number of 0
                            // or less, returns the procedure's message as OUTPUT with RETURN "0".
                            if (RetVal1 == "5")
                            {
                                sRetStr = objTrn.cmd.Parameters["@retstr"].Value.ToString().Trim();
                                sChangeSno = objTrn.cmd.Parameters["@changesno"].Value.ToString().Trim();
                                if (Convert.ToInt64(sChangeSno) <= 0)
                                {
                                    sOutput = sRetStr;
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }
                            }
                            else
                            {
                                sRetStr = objTrn.cmd.Parameters["@retstr"].Value.ToString().Trim();
                                sOutput = sRetStr;
                                return fnRetOutput(htRet, sRetVal, sOutput);
                            }

                            // The previous version was created from material requests, so its
                            // quantities are first taken off STR_MR_PROD, using the rows stored in
                            // AASTRT0049 under the change number just returned. The add-back after
                            // the lines are written then applies the new quantities. For example,
                            // 10 issued with 4 from this document, edited to 6, gives 10 - 4 + 6 =
                            // 12.
                            if (sPrevCreateFromInd == "6")
                            {
                                StrQuery = " UPDATE A SET A.ISSUE_QTY=ISNULL(A.ISSUE_QTY,0) - K1.ISSUEDQTY  "
                                          + " FROM STR_MR_PROD A "
                                          + " INNER JOIN (SELECT MR_PROD_UID,SUM(RECPT_ISSUE_QTY) AS ISSUEDQTY FROM "
                                          + " AASTRT0049 B WHERE B.STR_TRN_UID='" + fnSqlText(sOpenStrTrnUid) + "' AND CHANGE_SNO='" + fnSqlText(sChangeSno) + "'"
                                          + " GROUP BY MR_PROD_UID) K1 "
                                          + " ON A.MR_PROD_UID=K1.MR_PROD_UID ";
                                objTrn.ExecuteQry(StrQuery);

                                // After the quantity change, each affected request line's
                                // STATUS_IND is recomputed by the database function with category
                                // 'MR'.
                                StrQuery = " UPDATE A SET A.STATUS_IND=dbo.PO_FN_GET_TRNITEM_STATUS_UPDATE_A(K1.MR_PROD_UID,'MR') "
                                          + " FROM STR_MR_PROD A "
                                          + " INNER JOIN (SELECT MR_PROD_UID FROM "
                                          + " AASTRT0049 B WHERE B.STR_TRN_UID='" + fnSqlText(sOpenStrTrnUid) + "' AND "
                                          + " CHANGE_SNO='" + fnSqlText(sChangeSno) + "') K1 "
                                          + " ON A.MR_PROD_UID=K1.MR_PROD_UID ";
                                objTrn.ExecuteQry(StrQuery);

                                // Then each affected request header's STATUS is recomputed from
                                // its lines. It must run after the line statuses above so it sees
                                // their new values.
                                StrQuery = " UPDATE A SET A.STATUS=dbo.PO_FN_GET_TRN_STATUS_UPDATE_A(K1.MR_TRN_UID,'MR') "
                                          + "  FROM STR_MR  A INNER JOIN (SELECT DISTINCT MR_TRN_UID FROM  "
                                          + "  AASTRT0049 B WHERE B.STR_TRN_UID='" + fnSqlText(sOpenStrTrnUid) + "' "
                                          + "  AND CHANGE_SNO='" + fnSqlText(sChangeSno) + "') K1  ON A.MR_TRN_UID=K1.MR_TRN_UID ";
                                objTrn.ExecuteQry(StrQuery);
                            }
                        }

                    }
                    // Receipt tracking is cleared for each header, so transfer documents are
                    // shared only between lines of the same issue document.
                    dtCopy.Clear();
                    if (sBaseTrnType == "I2")
                    {
                        // Only base type I2 turns on transfer handling. It sets receipt documents
                        // to R2, destination issue documents to I1, CREATE_FROM_IND "7" on all
                        // linked rows, and transfer types "SI" on the issue side and "SR" on the
                        // receipt side.
                        sRecptCreateFromInd = "7";
                        sRecptProdCreateFromInd = "7";
                        sStockCreateFromInd = "7";
                        sStockProdCreateFromInd = "7";
                        sTrnsfTypeChk = "1";
                        sRef_No = "SI";
                        sRecptRef_No = "SR";
                        sTrnTypeRecpt = "R2";
                        sBaseTrnTypeRecpt = "R2";
                        sBaseTrnTypeStock = "I1";
                        sTrnTypeBase = "I1";
                    }

                    // sStatusInd is declared outside the loop. A POST_STOCK other than "1" or "0"
                    // keeps the value from the previous header, or "" on the first.
                    if (Post_Stock_Ledger == "1") sStatusInd = null; else if (Post_Stock_Ledger == "0") sStatusInd = "1";
                    // Always 1 here. It is written as CONV_RATE on every header this method
                    // creates.
                    Double dUOMConVFact = 1;
                    // ISSUE_DT is required. A null value throws and ends in the catch, whereas the
                    // other header fields fall back to "".
                    string sIssueDt = obj.ISSUE_DT.Trim();
                    string sNarration = (obj.NARRATION == null ? "" : obj.NARRATION.Trim());
                    String SPostDt = (obj.STOCK_POST_DT == null ? "" : obj.STOCK_POST_DT.Trim());
                    String BackDatedEntry = (obj.BACKDATED_ENTRY == null ? "" : obj.BACKDATED_ENTRY.Trim());
                    sNarration = fnSqlInjectRet(sNarration);
                    Int64 iTotItem = 0, iTotTransIItem = 0, iTotTransrecptItem = 0;
                    iDisp_SrNo = iDispSrno;
                    string sLnkSeqNo = "1";
                    Hashtable htStrTrn = new Hashtable();
                    if (sTrnMode == "NEW")
                    {
                        htStrTrn.Add("COMPANY_ID", sCompId);
                        // Builds the issue uid from the serial, 'I', store and company. For
                        // example, serial 42 at store S1 in company C1 gives "42-I-S1-C1".
                        strTrnuid = iTrnSno.ToString().Trim() + '-' + 'I' + '-' + sStrId.Trim() + '-' + sCompId.Trim();
                        htStrTrn.Add("STR_TRN_UID", strTrnuid);
                        htStrTrn.Add("DISP_SRNO", iDispSrno);
                        htStrTrn.Add("STORE_ID", sStrId);
                        htStrTrn.Add("RECPT_ISSUE_IND", 'I');
                        htStrTrn.Add("STR_TRN_SNO", iTrnSno);
                        // The generated uid is written back onto the input object, so the
                        // in-memory header now carries its new document uid.
                        obj.OPEN_STR_TRN_UID = strTrnuid;

                    }
                    else
                    {
                        strTrnuid = sOpenStrTrnUid;
                    }
                    htStrTrn.Add("STR_TRN_DT", sIssueDt);
                    htStrTrn.Add("STR_TRN_TY_ID", sTrnType);
                    htStrTrn.Add("BASE_TRN_CAT_ID", sLnkSeqNo);
                    htStrTrn.Add("STATUS", sStatusInd);
                    htStrTrn.Add("NARRATION", sNarration);
                    // An empty transfer type is stored as NULL rather than an empty string.
                    htStrTrn.Add("SUB_AC_TY_IND", (sTrnSfType == "" ? null : sTrnSfType));
                    htStrTrn.Add("SUB_AC_CD", null);
                    htStrTrn.Add("SUB_AC_NM", null);
                    htStrTrn.Add("STOCK_POST_DT", null);
                    htStrTrn.Add("STOCK_POST_TM", null);
                    htStrTrn.Add("CURRENCY_ID", sBaseCurrencyId);
                    htStrTrn.Add("CONV_RATE", dUOMConVFact);
                    // Creator fields are added only for NEW headers, so an OPEN update leaves them
                    // out of its column list. UPDATE_BY and UPDATE_DT start as null on insert and
                    // are filled later by the concurrency update.
                    if (sTrnMode == "NEW")
                    {
                        htStrTrn.Add("UPDATE_BY", null);
                        htStrTrn.Add("UPDATE_DT", null);
                        htStrTrn.Add("C_BY", UserId);
                        htStrTrn.Add("#C_DT", GMTCurDtTm);
                    }
                    htStrTrn.Add("TRN_GS_CAT", sBASIS);
                    htStrTrn.Add("CREATE_FROM_IND", sCreateFromInd);
                    htStrTrn.Add("BASE_STR_TRN_TY_ID", sBaseTrnType);
                    htStrTrn.Add("TSDT", SPostDt);
                    htStrTrn.Add("UNIT_ID", sUnit);
                    htStrTrn.Add("HLCC", sHlcc);
                    htStrTrn.Add("BACKDTTRN", BackDatedEntry);
                    htStrTrn.Add("LNKSEQNO", "1");
                    htStrTrn.Add("SRC_REF_TRN_TYPE", sSrcRefTrnType);
                    htStrTrn.Add("SRC_REF_TRN_UID", sSrcRefTrnUid);
                    // For transfers the issue header gets TRANSFER_TYPE "SI". The header-level
                    // TRANSFER_STORE_ID is set only for HLCC "H", because "L" documents have a
                    // destination per line.
                    if (sTrnsfTypeChk == "1")
                    {
                        htStrTrn.Add("TRANSFER_TYPE", sRef_No);
                        if (sHlcc == "H")
                            htStrTrn.Add("TRANSFER_STORE_ID", sTrnsfToStrId);
                    }
                    if (sTrnMode == "NEW")
                    {
                        StrQuery = Util.Insert_Data("STR_TRN", htStrTrn);
                    }
                    else
                    {
                        // OPEN rewrites the existing row matched by company and uid. If nothing
                        // matches, ExecuteQry's result should not be "1" and failure (01) is
                        // returned.
                        StrQuery = Util.Update_Data("STR_TRN", htStrTrn, "COMPANY_ID = '"
                      + fnSqlText(sCompId.Trim()) + "' AND STR_TRN_UID = '" + fnSqlText(sOpenStrTrnUid) + "'");
                    }

                    strResJson = objTrn.ExecuteQry(StrQuery);
                    if (strResJson != "1")
                    {
                        sRetVal = "0";
                        sOutput = "Failure to add new row (01)";
                        return fnRetOutput(htRet, sRetVal, sOutput);
                    }

                    //DISP SNO,TRNSNO assign
                    DataRow drConv = dtStrChanges.NewRow();
                    // CHANGESNO "0" marks a new document. The later concurrency update then
                    // expects UPDATE_BY and UPDATE_DT to still be empty.
                    drConv["COMPID"] = sCompId;
                    drConv["STRTRNUID"] = strTrnuid;
                    drConv["USERID"] = UserId;
                    drConv["DISPSRNO"] = iDispSrno;
                    drConv["TRNSNO"] = sTrnSno;
                    drConv["CHANGESNO"] = "0";
                    // OPEN rows carry the positive change number and the last-update values the
                    // client saw. The concurrency update compares them with the stored row to
                    // detect a save by another user.
                    if (sTrnMode == "OPEN")
                    {
                        drConv["CHANGESNO"] = sChangeSno;
                        drConv["LASTUPDDTTM"] = sLastUpdDttm;
                        drConv["LASTUPDBY"] = sLastUpdBy;
                        drConv["LASTSTATUS"] = sLastStatus;
                    }
                    dtStrChanges.Rows.Add(drConv);



                    // Quantity checks for transfers. iQty_frm is the issue quantity minus the
                    // receipt quantity for the current line, and iQty_to is the receipt quantity
                    // minus the destination issue quantity. The *Total values sum the issue,
                    // receipt and destination-issue quantities over all lines.
                    Double iQty_frm = 0;
                    Double iQty_frmTotal = 0;
                    Double iQty_to = 0;
                    Double iQty_frm_Total = 0;
                    Double iQty_frm1 = 0;
                    Double iQty_toTotal = 0;
                    if (oItem_Info.Count > 0)
                    {
                        // Line numbers restart at 1 for each header. The same number is used for
                        // the issue line, its receipt line and its destination issue line.
                        int iProdSno = 0; int iRProdsno = 0;
                        iQty_frm = 0;
                        iQty_frmTotal = 0;
                        iQty_to = 0;
                        iQty_frm_Total = 0;
                        iQty_frm1 = 0;
                        iQty_toTotal = 0;
                        String TrnFromUId = ""; String TrnStockUId = ""; string TrnStrProdUId = "";
                        foreach (ITEM_INFO obj1 in oItem_Info)
                        {
                            iQty_frm = 0;
                            iQty_to = 0;
                            iQty_frm1 = 0;

                            sCreateFromIndUpt = sCreateFromInd;
                            string sProdId = (obj1.PROD_ID == null ? "" : obj1.PROD_ID.Trim());
                            string sUOM = (obj1.UOM == null ? "" : obj1.UOM.Trim());
                            string BU = (obj1.BU == null ? "" : obj1.BU.Trim());
                            string sUOMConVFact = (obj1.UOM_CONV_FACT == null ? "" : obj1.UOM_CONV_FACT.Trim());
                            string sIssueQty = (obj1.ISSUE_QTY == null ? "" : obj1.ISSUE_QTY.Trim());
                            string sDeInd = (obj1.DE_IND == null ? "" : obj1.DE_IND.Trim());
                            iProdSno = iProdSno + 1;
                            iRProdsno = iProdSno;
                            #region Trn Current Doc Save
                            Hashtable htStrTrnProd = new Hashtable();
                            htStrTrnProd.Add("COMPANY_ID", sCompId);
                            htStrTrnProd.Add("STORE_ID", sStrId);
                            htStrTrnProd.Add("RECPT_ISSUE_IND", "I");
                            htStrTrnProd.Add("STR_TRN_SNO", iTrnSno);
                            htStrTrnProd.Add("PROD_SNO", iRProdsno);
                            htStrTrnProd.Add("PROD_ID", sProdId);
                            htStrTrnProd.Add("UOM_ID", (sUOM == "" ? null : sUOM));
                            htStrTrnProd.Add("UOM_ID_BASE", (BU == "" ? null : BU));
                            htStrTrnProd.Add("UOM_CONV_FACTOR_BASE", (sUOMConVFact == "" ? null : sUOMConVFact));
                            htStrTrnProd.Add("RECPT_ISSUE_QTY", sIssueQty);
                            iQty_frm = Convert.ToDouble(htStrTrnProd["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd["RECPT_ISSUE_QTY"].ToString().Trim());
                            iQty_frmTotal = iQty_frmTotal + Convert.ToDouble(htStrTrnProd["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd["RECPT_ISSUE_QTY"].ToString().Trim());
                            htStrTrnProd.Add("DN_STR_TRN_DT", sIssueDt);
                            htStrTrnProd.Add("DN_STATUS", sStatusInd);
                            htStrTrnProd.Add("DN_SUB_AC_TY_IND", (sTrnSfType == "" ? null : sTrnSfType));
                            htStrTrnProd.Add("DN_SUB_AC_CD", null);
                            htStrTrnProd.Add("DN_STR_TRN_TY_ID", sTrnType);
                            htStrTrnProd.Add("DSTR_TRN_SNO", iTrnSno);
                            htStrTrnProd.Add("STATUS_IND", sStatusInd);
                            htStrTrnProd.Add("TRN_GS_CAT", sBASIS);
                            htStrTrnProd.Add("DE_IND", (sDeInd == "" ? null : sDeInd));
                            htStrTrnProd.Add("DISP_SRNO", iDispSrno);
                            htStrTrnProd.Add("CREATE_FROM_IND", sCreateFromIndUpt);
                            htStrTrnProd.Add("BASE_STR_TRN_TY_ID", sBaseTrnType);
                            TrnStrProdUId = (iTrnSno.ToString().Trim() + '-' + iRProdsno.ToString().Trim()) + '-' + 'I' + '-' + sStrId.Trim() + '-' + sCompId.Trim();
                            htStrTrnProd.Add("STR_TRN_UID", strTrnuid);
                            htStrTrnProd.Add("STR_PROD_UID", TrnStrProdUId);
                            htStrTrnProd.Add("LNKSEQNO", "1");
                            // COST_ID is set to the issuing store only for non-transfer issues.
                            // Transfer lines get their cost store on the destination issue line
                            // instead.
                            if (sTrnsfTypeChk == "0")
                            {
                                htStrTrnProd.Add("COST_ID", sStrId);
                            }
                            // When the document is created from material requests, each line
                            // stores its own request links, and empty ones are stored as NULL.
                            // Later updates sum STR_TRN_PROD quantities by MR_PROD_UID.
                            if (sCreateFromInd == "6")
                            {
                                sMRProdUid = (obj1.MR_PROD_UID == null ? "" : obj1.MR_PROD_UID.Trim());
                                string sMRTrnUId = (obj1.MR_TRN_UID == null ? "" : obj1.MR_TRN_UID.Trim());
                                htStrTrnProd.Add("MR_PROD_UID", (sMRProdUid == "" ? null : sMRProdUid));
                                htStrTrnProd.Add("MR_TRN_UID", (sMRTrnUId == "" ? null : sMRTrnUId));
                            }
                            StrQuery = Util.Insert_Data("STR_TRN_PROD", htStrTrnProd);
                            strResJson = objTrn.ExecuteQry(StrQuery);
                            if (strResJson != "1")
                            {
                                sRetVal = "0";
                                sOutput = "Failure to add new row (02)";
                                return fnRetOutput(htRet, sRetVal, sOutput);
                            }
                            iTotItem = iTotItem + 1;
                            #endregion
                            #region Trn Transfer To Doc Save
                            Int32 iDOIProdsno = 0;
                            if (sTrnsfTypeChk == "1")
                            {
                                // The destination is the header store for HLCC "H", otherwise the
                                // line's own LINE_TRANSFER_STORE. A null value there throws and
                                // ends in the catch.
                                if (sHlcc == "H") sTrnSfStrId = sTrnsfToStrId; else sTrnSfStrId = obj1.LINE_TRANSFER_STORE.Trim();
                                // Looks the destination up among the receipts already created for
                                // this document. fnSqlText's doubled quote also escapes the quote
                                // inside a DataTable filter.
                                DataRow[] drDupsTrn = dtCopy.Select("storeid = '" + fnSqlText(sTrnSfStrId) + "'");
                                if (drDupsTrn == null || drDupsTrn.Length == 0)
                                {
                                    // New documents take the next receipt serial for the
                                    // destination store from its 'R' counter row. This uses the
                                    // same read, increment and upsert steps as the issue counter.
                                    if (sTrnMode == "NEW")
                                    {
                                        StrQuery = " SELECT ISNULL(MAX(ISNULL(TRN_SNO,0)),0) TRN_SNO,ISNULL(MAX(ISNULL(DISP_SNO,0)),0) DISP_SNO "
                                        + " FROM STR_TRN_SNO WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' AND RECPT_ISSUE_IND='R'";
                                        DataTable dtTrnsno = objTrn.GetDataTable(StrQuery);
                                        if (dtTrnsno.Rows.Count > 0)
                                        {
                                            iTrnSno_to = Convert.ToInt64(dtTrnsno.Rows[0]["TRN_SNO"].ToString().Trim());
                                            iDispSrno_to = Convert.ToInt64(dtTrnsno.Rows[0]["DISP_SNO"].ToString().Trim());
                                        }
                                        iTrnSno_to = iTrnSno_to + 1;
                                        iDispSrno_to = iDispSrno_to + 1;
                                        Hashtable ht_trnsno = new Hashtable();
                                        StrQuery = " SELECT TRN_SNO FROM STR_TRN_SNO WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' AND RECPT_ISSUE_IND='R'";
                                        DataTable dtTrnsno1 = objTrn.GetDataTable(StrQuery);
                                        if (dtTrnsno1.Rows.Count > 0)
                                        {
                                            StrQuery = " UPDATE STR_TRN_SNO SET TRN_SNO = " + iTrnSno_to + ",DISP_SNO = " + iDispSrno_to + " WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' AND RECPT_ISSUE_IND='R'";
                                        }
                                        else
                                        {
                                            ht_trnsno.Add("COMPANY_ID", sCompId);
                                            ht_trnsno.Add("STORE_ID", sTrnSfStrId);
                                            ht_trnsno.Add("RECPT_ISSUE_IND", "R");
                                            ht_trnsno.Add("TRN_SNO", iTrnSno_to);
                                            ht_trnsno.Add("DISP_SNO", iDispSrno_to);
                                            StrQuery = Util.Insert_Data("STR_TRN_SNO", ht_trnsno);
                                        }
                                        objTrn.ExecuteQry(StrQuery);
                                    }
                                    else
                                    {
                                        // An edited document first tries to reuse the receipt
                                        // serials already linked to this issue uid and store in
                                        // AASTRT0047. It takes a new serial from the counter only
                                        // when no linked receipt exists.
                                        StrQuery = " SELECT STR_TRN_SNO AS TRN_SNO,DISP_SRNO AS DISP_SNO "
                                        + "FROM AASTRT0047 WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' "
                                        + "AND RECPT_ISSUE_IND='R'  AND TRANSFER_STR_TRN_UID ='" + fnSqlText(strTrnuid) + "' AND TRANSFER_STORE_ID ='" + fnSqlText(sStrId) + "' AND TRANSFER_RECPT_ISSUE_IND='I' ";
                                        DataTable dtTrnsno = objTrn.GetDataTable(StrQuery);
                                        if (dtTrnsno.Rows.Count > 0)
                                        {
                                            iTrnSno_to = Convert.ToInt64(dtTrnsno.Rows[0]["TRN_SNO"].ToString().Trim());
                                            iDispSrno_to = Convert.ToInt64(dtTrnsno.Rows[0]["DISP_SNO"].ToString().Trim());
                                        }
                                        else
                                        {
                                            StrQuery = " SELECT ISNULL(MAX(ISNULL(TRN_SNO,0)),0) TRN_SNO,ISNULL(MAX(ISNULL(DISP_SNO,0)),0) DISP_SNO "
                                       + " FROM STR_TRN_SNO WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' AND RECPT_ISSUE_IND='R'";
                                            DataTable dtTrnsno1 = objTrn.GetDataTable(StrQuery);
                                            if (dtTrnsno1.Rows.Count > 0)
                                            {
                                                iTrnSno_to = Convert.ToInt64(dtTrnsno1.Rows[0]["TRN_SNO"].ToString().Trim());
                                                iDispSrno_to = Convert.ToInt64(dtTrnsno1.Rows[0]["DISP_SNO"].ToString().Trim());
                                            }
                                            iTrnSno_to = iTrnSno_to + 1;
                                            iDispSrno_to = iDispSrno_to + 1;
                                            Hashtable ht_trnsno = new Hashtable();
                                            StrQuery = " SELECT TRN_SNO FROM STR_TRN_SNO WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' AND RECPT_ISSUE_IND='R'";
                                            DataTable dtTrnsno2 = objTrn.GetDataTable(StrQuery);
                                            if (dtTrnsno2.Rows.Count > 0)
                                            {
                                                StrQuery = " UPDATE STR_TRN_SNO SET TRN_SNO = " + iTrnSno_to + ",DISP_SNO = " + iDispSrno_to + " WHERE COMPANY_ID='" + fnSqlText(sCompId) + "' AND STORE_ID='" + fnSqlText(sTrnSfStrId) + "' AND RECPT_ISSUE_IND='R'";
                                            }
                                            else
                                            {
                                                ht_trnsno.Add("COMPANY_ID", sCompId);
                                                ht_trnsno.Add("STORE_ID", sTrnSfStrId);
                                                ht_trnsno.Add("RECPT_ISSUE_IND", "R");
                                                ht_trnsno.Add("TRN_SNO", iTrnSno_to);
                                                ht_trnsno.Add("DISP_SNO", iDispSrno_to);
                                                StrQuery = Util.Insert_Data("STR_TRN_SNO", ht_trnsno);
                                            }
                                            objTrn.ExecuteQry(StrQuery);
                                        }
                                    }
                                    iDOIProdsno = iRProdsno;
                                    // The receipt header at the destination store. SUB_AC_CD and
                                    // the TRANSFER_* columns point back to the issuing store, its
                                    // uid and its serial, and LNKSEQNO "2" marks it as the second
                                    // link in the chain.
                                    Hashtable htStrTrn1 = new Hashtable();
                                    htStrTrn1.Add("COMPANY_ID", sCompId);
                                    htStrTrn1.Add("STORE_ID", sTrnSfStrId);
                                    htStrTrn1.Add("RECPT_ISSUE_IND", 'R');
                                    htStrTrn1.Add("STR_TRN_SNO", iTrnSno_to);
                                    htStrTrn1.Add("STR_TRN_DT", sIssueDt);
                                    htStrTrn1.Add("STR_TRN_TY_ID", sTrnTypeRecpt);
                                    htStrTrn1.Add("BASE_TRN_CAT_ID", sLnkSeqNo);
                                    htStrTrn1.Add("STATUS", sStatusInd);
                                    htStrTrn1.Add("NARRATION", sNarration);
                                    htStrTrn1.Add("SUB_AC_TY_IND", (sTrnSfType == "" ? null : sTrnSfType));
                                    htStrTrn1.Add("SUB_AC_CD", sStrId);
                                    htStrTrn1.Add("SUB_AC_NM", null);
                                    htStrTrn1.Add("STOCK_POST_DT", null);
                                    htStrTrn1.Add("STOCK_POST_TM", null);
                                    htStrTrn1.Add("CURRENCY_ID", sBaseCurrencyId);
                                    htStrTrn1.Add("CONV_RATE", dUOMConVFact);
                                    htStrTrn1.Add("UPDATE_BY", UserId);
                                    htStrTrn1.Add("#UPDATE_DT", GMTCurDtTm);
                                    htStrTrn1.Add("C_BY", UserId);
                                    htStrTrn1.Add("#C_DT", GMTCurDtTm);
                                    htStrTrn1.Add("TRN_GS_CAT", sBASIS);
                                    htStrTrn1.Add("CREATE_FROM_IND", sRecptCreateFromInd);
                                    // Receipt uid format. For example, receipt serial 43 at store
                                    // S2 in company C1 gives "43-R-S2-C1".
                                    TrnFromUId = iTrnSno_to.ToString().Trim() + '-' + 'R' + '-' + sTrnSfStrId.Trim() + '-' + sCompId.Trim();
                                    htStrTrn1.Add("STR_TRN_UID", TrnFromUId);
                                    htStrTrn1.Add("DISP_SRNO", iDispSrno_to);
                                    htStrTrn1.Add("BASE_STR_TRN_TY_ID", sBaseTrnTypeRecpt);
                                    htStrTrn1.Add("TRANSFER_TYPE", sRecptRef_No);
                                    htStrTrn1.Add("TRANSFER_STR_TRN_UID", strTrnuid);
                                    htStrTrn1.Add("TRANSFER_STORE_ID", sStrId);
                                    htStrTrn1.Add("TRANSFER_RECPT_ISSUE_IND", "I");
                                    htStrTrn1.Add("TRANSFER_STR_TRN_SNO", iTrnSno);
                                    htStrTrn1.Add("TSDT", SPostDt);
                                    htStrTrn1.Add("UNIT_ID", sUnit);
                                    htStrTrn1.Add("LNKSEQNO", "2");
                                    StrQuery = Util.Insert_Data("STR_TRN", htStrTrn1);
                                    strResJson = objTrn.ExecuteQry(StrQuery);
                                    if (strResJson != "1")
                                    {
                                        sRetVal = "0";
                                        sOutput = "Failure to add new row (03)";
                                        return fnRetOutput(htRet, sRetVal, sOutput);
                                    }

                                    // Records the new receipt so that later lines for the same
                                    // store reuse it instead of inserting another header.
                                    DataRow dr = dtCopy.NewRow();
                                    dr["Rtrnsno"] = iTrnSno_to;
                                    dr["Rdispsrno"] = iDispSrno_to;
                                    dr["RProdSno"] = iDOIProdsno;
                                    dr["storeid"] = sTrnSfStrId;
                                    dr["RStrTrnUid"] = TrnFromUId;
                                    dtCopy.Rows.Add(dr);
                                }
                                else
                                {
                                    drDupsTrn[0]["RProdSno"] = Convert.ToInt32(drDupsTrn[0]["RProdSno"].ToString().Trim() == "" ? "0" : drDupsTrn[0]["RProdSno"].ToString().Trim()) + 1;
                                    iDOIProdsno = iRProdsno;
                                    TrnFromUId = drDupsTrn[0]["RStrTrnUid"].ToString().Trim();
                                    iTrnSno_to = Convert.ToInt64(drDupsTrn[0]["Rtrnsno"]);
                                    iDispSrno_to = Convert.ToInt64(drDupsTrn[0]["Rdispsrno"]);
                                }
                                // A receipt line must have a positive line number, otherwise
                                // failure (03) is returned before any insert.
                                if (iDOIProdsno == 0)
                                {
                                    sRetVal = "0";
                                    sOutput = "Failure to add new row (03)";
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }
                                // The receipt line copies product, units and quantity from the
                                // issue line. Empty unit values are written as given rather than
                                // turned into NULL, as they are on the issue line.
                                Hashtable htStrTrnProd1 = new Hashtable();
                                htStrTrnProd1.Add("COMPANY_ID", sCompId);
                                htStrTrnProd1.Add("STORE_ID", sTrnSfStrId);
                                htStrTrnProd1.Add("RECPT_ISSUE_IND", "R");
                                htStrTrnProd1.Add("STR_TRN_SNO", iTrnSno_to);
                                htStrTrnProd1.Add("PROD_SNO", iDOIProdsno);
                                htStrTrnProd1.Add("PROD_ID", sProdId);
                                htStrTrnProd1.Add("UOM_ID", sUOM);
                                htStrTrnProd1.Add("UOM_ID_BASE", BU);
                                htStrTrnProd1.Add("UOM_CONV_FACTOR_BASE", sUOMConVFact);
                                htStrTrnProd1.Add("RECPT_ISSUE_QTY", sIssueQty);
                                htStrTrnProd1.Add("TLRB", null);
                                // The receipt quantity is taken off iQty_frm, so iQty_frm is 0
                                // only when the receipt matches the issue for this line. The same
                                // amount is added to iQty_frm_Total for the document-level check.
                                iQty_to = Convert.ToDouble(htStrTrnProd1["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd1["RECPT_ISSUE_QTY"].ToString().Trim());
                                iQty_frm = iQty_frm - Convert.ToDouble(htStrTrnProd1["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd1["RECPT_ISSUE_QTY"].ToString().Trim());
                                iQty_frm_Total = iQty_frm_Total + Convert.ToDouble(htStrTrnProd1["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd1["RECPT_ISSUE_QTY"].ToString().Trim());
                                htStrTrnProd1.Add("DN_STR_TRN_DT", sIssueDt);
                                htStrTrnProd1.Add("DN_STATUS", sStatusInd);
                                htStrTrnProd1.Add("DN_SUB_AC_TY_IND", (sTrnSfType == "" ? null : sTrnSfType));
                                htStrTrnProd1.Add("DN_SUB_AC_CD", sStrId);
                                htStrTrnProd1.Add("DN_STR_TRN_TY_ID", sTrnTypeRecpt);
                                htStrTrnProd1.Add("DSTR_TRN_SNO", iTrnSno_to);
                                htStrTrnProd1.Add("STATUS_IND", sStatusInd);
                                htStrTrnProd1.Add("TRN_GS_CAT", sBASIS);
                                htStrTrnProd1.Add("DE_IND", (sDeInd == "" ? null : sDeInd));
                                htStrTrnProd1.Add("DISP_SRNO", iDispSrno_to);
                                htStrTrnProd1.Add("CREATE_FROM_IND", sRecptProdCreateFromInd);
                                string TrnFromProdUId = iTrnSno_to.ToString().Trim() + '-' + iDOIProdsno.ToString().Trim() + '-' + 'R' + '-' + sTrnSfStrId.Trim() + '-' + sCompId.Trim();
                                htStrTrnProd1.Add("STR_TRN_UID", TrnFromUId);
                                htStrTrnProd1.Add("STR_PROD_UID", TrnFromProdUId);
                                htStrTrnProd1.Add("BASE_STR_TRN_TY_ID", sBaseTrnTypeRecpt);
                                htStrTrnProd1.Add("TRANSFER_TYPE", sRecptRef_No);
                                htStrTrnProd1.Add("TRANSFER_STORE_ID", sStrId);
                                htStrTrnProd1.Add("TRANSFER_RECPT_ISSUE_IND", "I");
                                // The TRANSFER_* columns link the receipt line back to the issue
                                // document and to the exact issue line.
                                htStrTrnProd1.Add("TRANSFER_STR_TRN_SNO", iTrnSno);
                                htStrTrnProd1.Add("TRANSFER_STR_TRN_UID", strTrnuid);
                                htStrTrnProd1.Add("TRANSFER_STR_PROD_UID", TrnStrProdUId);
                                htStrTrnProd1.Add("TRANSFER_PROD_SNO", iRProdsno);
                                htStrTrnProd1.Add("LNKSEQNO", "2");
                                StrQuery = Util.Insert_Data("STR_TRN_PROD", htStrTrnProd1);
                                strResJson = objTrn.ExecuteQry(StrQuery);
                                if (strResJson != "1")
                                {
                                    sRetVal = "0";
                                    sOutput = "Failure to add new row (04)";
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }
                                iTotTransIItem = iTotTransIItem + 1;

                                // Completes the two-way link: the issue line inserted above is
                                // updated to point at the receipt line. The receipt line must
                                // already exist, which is why this update comes after its insert.
                                Hashtable htStrTrnProd2 = new Hashtable();
                                htStrTrnProd2.Add("TRANSFER_TYPE", sRef_No);
                                htStrTrnProd2.Add("DN_SUB_AC_CD", sTrnSfStrId);
                                htStrTrnProd2.Add("TRANSFER_STORE_ID", sTrnSfStrId);
                                htStrTrnProd2.Add("TRANSFER_RECPT_ISSUE_IND", "R");
                                htStrTrnProd2.Add("TRANSFER_STR_TRN_SNO", iTrnSno_to);
                                htStrTrnProd2.Add("TRANSFER_STR_PROD_UID", TrnFromProdUId);
                                htStrTrnProd2.Add("TRANSFER_STR_TRN_UID", TrnFromUId);
                                htStrTrnProd2.Add("TRANSFER_PROD_SNO", iDOIProdsno);

                                StrQuery = Util.Update_Data("STR_TRN_PROD", htStrTrnProd2, "COMPANY_ID = '"
                                                             + fnSqlText(sCompId.Trim()) + "' AND STR_TRN_UID = '" + fnSqlText(strTrnuid) + "'"
                                                             + " AND STR_PROD_UID = '" + fnSqlText(TrnStrProdUId) + "'");
                                strResJson = objTrn.ExecuteQry(StrQuery);
                                if (strResJson != "1")
                                {
                                    sRetVal = "0";
                                    sOutput = "Failure to Update (02)";
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }
                                #endregion

                                string PostStock = "";
                                Int32 iDIProdsno = 0, iDispStockInd = 0;
                                DataRow[] drDsp = dtStore.Select("STORE_ID = '" + fnSqlText(sTrnSfStrId) + "'");
                                DataRow[] drDupsTrn1 = dtCopy.Select("storeid = '" + fnSqlText(sTrnSfStrId) + "'");
                                if (drDsp != null && drDsp.Length > 0)
                                {
                                    // A missing or empty STOCK_IND counts as 0. Only 9 makes the
                                    // destination store also issue the received goods.
                                    iDispStockInd = (drDsp[0]["STOCK_IND"] == null || drDsp[0]["STOCK_IND"].ToString().Trim() == "" ? 0 : Convert.ToInt32(drDsp[0]["STOCK_IND"].ToString().Trim()));
                                    if (iDispStockInd == 9) PostStock = "1";
                                }

                                Int32 iTrnstore_tr = 0;
                                Int64 iDispSrno1, iTrnSno1;
                                if (PostStock == "1")
                                {
                                    // The destination issue is created once per store and
                                    // document. A stored DItrnsno of 0 means this is the first
                                    // line for that store.
                                    iTrnstore_tr = (drDupsTrn1[0]["DItrnsno"] == null || drDupsTrn1[0]["DItrnsno"].ToString().Trim() == "" ? 0 : Convert.ToInt32(drDupsTrn1[0]["DItrnsno"].ToString().Trim()));
                                    iDispSrno1 = 0; iTrnSno1 = 0;
                                    if (iTrnstore_tr == 0)
                                    {
                                        // The destination issue takes the receipt's serial and
                                        // display serial rather than drawing from an 'I' counter.
                                        // For example, receipt "43-R-S2-C1" is paired with issue
                                        // "43-I-S2-C1".
                                        iTrnSno1 = iTrnSno_to;
                                        iDispSrno1 = iDispSrno_to;
                                        drDupsTrn1[0]["DItrnsno"] = iTrnSno1;
                                        drDupsTrn1[0]["DIProdSno"] = iRProdsno;
                                        iDIProdsno = iRProdsno;
                                        #region Stock Trn Current Doc Save
                                        Hashtable htStrTrnStock = new Hashtable();
                                        htStrTrnStock.Add("COMPANY_ID", sCompId);
                                        htStrTrnStock.Add("STORE_ID", sTrnSfStrId);
                                        htStrTrnStock.Add("RECPT_ISSUE_IND", 'I');
                                        htStrTrnStock.Add("STR_TRN_SNO", iTrnSno1);
                                        htStrTrnStock.Add("STR_TRN_DT", sIssueDt);
                                        htStrTrnStock.Add("STR_TRN_TY_ID", sTrnTypeBase);
                                        htStrTrnStock.Add("BASE_TRN_CAT_ID", sLnkSeqNo);
                                        htStrTrnStock.Add("STATUS", sStatusInd);
                                        htStrTrnStock.Add("NARRATION", sNarration);
                                        htStrTrnStock.Add("SUB_AC_TY_IND", (sTrnSfType == "" ? null : sTrnSfType));
                                        htStrTrnStock.Add("SUB_AC_CD", sStrId);
                                        htStrTrnStock.Add("SUB_AC_NM", null);
                                        htStrTrnStock.Add("STOCK_POST_DT", null);
                                        htStrTrnStock.Add("STOCK_POST_TM", null);
                                        htStrTrnStock.Add("CURRENCY_ID", sBaseCurrencyId);
                                        htStrTrnStock.Add("CONV_RATE", dUOMConVFact);
                                        htStrTrnStock.Add("UPDATE_BY", UserId);
                                        htStrTrnStock.Add("#UPDATE_DT", GMTCurDtTm);
                                        htStrTrnStock.Add("C_BY", UserId);
                                        htStrTrnStock.Add("#C_DT", GMTCurDtTm);
                                        htStrTrnStock.Add("TRN_GS_CAT", sBASIS);
                                        htStrTrnStock.Add("CREATE_FROM_IND", sStockCreateFromInd);
                                        TrnStockUId = iTrnSno1.ToString().Trim() + '-' + 'I' + '-' + sTrnSfStrId.Trim() + '-' + sCompId.Trim();
                                        drDupsTrn1[0]["DistrTrnuid"] = TrnStockUId;
                                        htStrTrnStock.Add("STR_TRN_UID", TrnStockUId);
                                        htStrTrnStock.Add("DISP_SRNO", iDispSrno1);
                                        htStrTrnStock.Add("BASE_STR_TRN_TY_ID", sBaseTrnTypeStock);
                                        htStrTrnStock.Add("TRANSFER_TYPE", sRecptRef_No);
                                        htStrTrnStock.Add("TRANSFER_STR_TRN_UID", strTrnuid);
                                        htStrTrnStock.Add("TRANSFER_STORE_ID", sStrId);
                                        htStrTrnStock.Add("TRANSFER_RECPT_ISSUE_IND", "I");
                                        htStrTrnStock.Add("TRANSFER_STR_TRN_SNO", iTrnSno);
                                        // LNK_TYPE "RI" and the LNK_* columns tie this destination
                                        // issue to the receipt it consumes, and LNKSEQNO "3" marks
                                        // it as the third link in the chain.
                                        htStrTrnStock.Add("LNK_TYPE", "RI");
                                        htStrTrnStock.Add("LNK_TRN_TY_ID", sTrnTypeRecpt);
                                        htStrTrnStock.Add("LNK_STORE_ID", sTrnSfStrId);
                                        htStrTrnStock.Add("LNK_RECPT_ISSUE_IND", "R");
                                        htStrTrnStock.Add("LNK_STR_TRN_SNO", iTrnSno_to);
                                        htStrTrnStock.Add("LNK_STR_TRN_UID", TrnFromUId);
                                        htStrTrnStock.Add("TSDT", SPostDt);
                                        htStrTrnStock.Add("UNIT_ID", sUnit);
                                        htStrTrnStock.Add("LNKSEQNO", "3");
                                        StrQuery = Util.Insert_Data("STR_TRN", htStrTrnStock);
                                        strResJson = objTrn.ExecuteQry(StrQuery);
                                        if (strResJson != "1")
                                        {
                                            sRetVal = "0";
                                            sOutput = "Failure to add new row (05)";
                                            return fnRetOutput(htRet, sRetVal, sOutput);
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        // Later lines for the same store reuse the stored issue
                                        // uid and serial. They take the display serial of the
                                        // receipt currently in hand, which for the same store is
                                        // the one stored with it.
                                        drDupsTrn1[0]["DIProdSno"] = Convert.ToInt32(drDupsTrn1[0]["DIProdSno"].ToString().Trim() == "" ? "0" : drDupsTrn1[0]["DIProdSno"].ToString().Trim()) + 1;
                                        iDIProdsno = iRProdsno;
                                        TrnStockUId = drDupsTrn1[0]["DistrTrnuid"].ToString().Trim();
                                        iTrnSno1 = iTrnstore_tr;
                                        iDispSrno1 = iDispSrno_to;
                                    }
                                    if (iDIProdsno == 0)
                                    {
                                        sRetVal = "0";
                                        sOutput = "Failure to add new row (05)";
                                        return fnRetOutput(htRet, sRetVal, sOutput);
                                    }
                                    // The destination issue line consumes the receipt line.
                                    // COST_ID is the destination store, and the LNK_* columns
                                    // point to the receipt line's uid.
                                    Hashtable htStrTrnProd3 = new Hashtable();
                                    htStrTrnProd3.Add("COMPANY_ID", sCompId);
                                    htStrTrnProd3.Add("STORE_ID", sTrnSfStrId);
                                    htStrTrnProd3.Add("RECPT_ISSUE_IND", "I");
                                    htStrTrnProd3.Add("STR_TRN_SNO", iTrnSno1);
                                    htStrTrnProd3.Add("PROD_SNO", iDIProdsno);
                                    htStrTrnProd3.Add("PROD_ID", sProdId);
                                    htStrTrnProd3.Add("UOM_ID", sUOM);
                                    htStrTrnProd3.Add("UOM_ID_BASE", BU);
                                    htStrTrnProd3.Add("UOM_CONV_FACTOR_BASE", sUOMConVFact);
                                    htStrTrnProd3.Add("RECPT_ISSUE_QTY", sIssueQty);
                                    iQty_frm1 = Convert.ToDouble(htStrTrnProd3["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd3["RECPT_ISSUE_QTY"].ToString().Trim());
                                    // The destination issue quantity is taken off the receipt
                                    // quantity, so iQty_to must come out 0 for this line or the
                                    // save stops with a mismatch message.
                                    iQty_to = iQty_to - Convert.ToDouble(htStrTrnProd3["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd3["RECPT_ISSUE_QTY"].ToString().Trim());
                                    iQty_toTotal = iQty_toTotal + Convert.ToDouble(htStrTrnProd3["RECPT_ISSUE_QTY"].ToString().Trim() == "" ? "0" : htStrTrnProd3["RECPT_ISSUE_QTY"].ToString().Trim());
                                    htStrTrnProd3.Add("DN_STR_TRN_DT", sIssueDt);
                                    htStrTrnProd3.Add("DN_STATUS", sStatusInd);
                                    htStrTrnProd3.Add("DN_SUB_AC_TY_IND", (sTrnSfType == "" ? null : sTrnSfType));
                                    htStrTrnProd3.Add("DN_SUB_AC_CD", sStrId);
                                    htStrTrnProd3.Add("DN_STR_TRN_TY_ID", sTrnTypeBase);
                                    htStrTrnProd3.Add("DSTR_TRN_SNO", iTrnSno1);
                                    htStrTrnProd3.Add("STATUS_IND", sStatusInd);
                                    htStrTrnProd3.Add("TRN_GS_CAT", sBASIS);
                                    htStrTrnProd3.Add("DE_IND", (sDeInd == "" ? null : sDeInd));
                                    htStrTrnProd3.Add("DISP_SRNO", iDispSrno1);
                                    htStrTrnProd3.Add("CREATE_FROM_IND", sStockProdCreateFromInd);
                                    htStrTrnProd3.Add("STR_TRN_UID", TrnStockUId);
                                    htStrTrnProd3.Add("STR_PROD_UID", (iTrnSno1.ToString().Trim() + '-' + iDIProdsno.ToString().Trim() + '-' + 'I' + '-' + sTrnSfStrId.Trim() + '-' + sCompId.Trim()));
                                    htStrTrnProd3.Add("BASE_STR_TRN_TY_ID", sBaseTrnTypeStock);
                                    htStrTrnProd3.Add("TRANSFER_TYPE", sRecptRef_No);
                                    htStrTrnProd3.Add("TRANSFER_STORE_ID", sStrId);
                                    htStrTrnProd3.Add("TRANSFER_RECPT_ISSUE_IND", "I");
                                    htStrTrnProd3.Add("TRANSFER_STR_TRN_SNO", iTrnSno);
                                    htStrTrnProd3.Add("TRANSFER_STR_TRN_UID", strTrnuid);
                                    htStrTrnProd3.Add("TRANSFER_STR_PROD_UID", TrnStrProdUId);
                                    htStrTrnProd3.Add("TRANSFER_PROD_SNO", iRProdsno);
                                    htStrTrnProd3.Add("LNK_TYPE", "R");
                                    htStrTrnProd3.Add("LNK_STR_TRN_UID", TrnFromUId);
                                    htStrTrnProd3.Add("LNK_STORE_ID", sTrnSfStrId);
                                    htStrTrnProd3.Add("LNK_RECPT_ISSUE_IND", "R");
                                    htStrTrnProd3.Add("LNK_STR_TRN_SNO", iTrnSno_to);
                                    htStrTrnProd3.Add("LNK_STR_PROD_UID", TrnFromProdUId);
                                    htStrTrnProd3.Add("LNKSEQNO", "3");
                                    htStrTrnProd3.Add("COST_ID", sTrnSfStrId);
                                    StrQuery = Util.Insert_Data("STR_TRN_PROD", htStrTrnProd3);
                                    strResJson = objTrn.ExecuteQry(StrQuery);
                                    if (strResJson != "1")
                                    {
                                        sRetVal = "0";
                                        sOutput = "Failure to add new row (04)";
                                        return fnRetOutput(htRet, sRetVal, sOutput);
                                    }
                                    iTotTransrecptItem = iTotTransrecptItem + 1;

                                    if (!(iQty_to == 0))
                                    {
                                        sRetVal = "0";
                                        sOutput = "Prod Id (" + sProdId + ") - Direct Issue Item Quantity not maching with transferred Receipt Qty";
                                        return fnRetOutput(htRet, sRetVal, sOutput);
                                    }
                                }

                                // Checked for every transfer line, whether or not a destination
                                // issue was created. The receipt quantity must equal the issue
                                // quantity.
                                if (!(iQty_frm == 0))
                                {
                                    sRetVal = "0";
                                    sOutput = "Prod Id (" + sProdId + ") - Transferred Receipt Qty not maching with  Issued Qty";
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }
                            }

                        }
                    }
                    // Checks over the whole document for transfers: the summed issue and receipt
                    // quantities must match, and every issue line must have produced exactly one
                    // receipt line.
                    if (sTrnsfTypeChk == "1")
                    {
                        if (iQty_frmTotal != iQty_frm_Total)
                        {
                            sRetVal = "0";
                            sOutput = "Transfer Receipt Quantities not matching with Transfer Issued Quantities";
                            return fnRetOutput(htRet, sRetVal, sOutput);
                        }

                        if (iTotItem != iTotTransIItem)
                        {
                            sRetVal = "0";
                            sOutput = "Transfer Receipt records not matching with Transfer Issued records";
                            return fnRetOutput(htRet, sRetVal, sOutput);
                        }
                        // The receipt-versus-destination-issue total is compared only when every
                        // receipt line got a destination issue. For example, with 3 lines and only
                        // 1 going to a STOCK_IND 9 store, the counts are 3 and 1 and this check is
                        // skipped.
                        if (iTotTransIItem == iTotTransrecptItem)
                        {
                            if (iQty_frm_Total != iQty_toTotal)
                            {
                                sRetVal = "0";
                                sOutput = "Transfer  Direct Issue Quantities not matching with Receipt Quantites";
                                return fnRetOutput(htRet, sRetVal, sOutput);
                            }
                        }
                    }

                    // Adds this document's newly written line quantities to the material request
                    // lines, then recomputes the line and header statuses in that order. Together
                    // with the subtraction in the OPEN branch, this leaves the requests reflecting
                    // the edited quantities.
                    if (sCreateFromInd == "6")
                    {
                        StrQuery = " UPDATE A SET A.ISSUE_QTY=ISNULL(A.ISSUE_QTY,0) + K1.ISSUEDQTY  "
                                    + " FROM STR_MR_PROD A "
                                    + " INNER JOIN (SELECT MR_PROD_UID,SUM(RECPT_ISSUE_QTY) AS ISSUEDQTY FROM "
                                    + "  STR_TRN_PROD B WHERE B.STR_TRN_UID='" + fnSqlText(strTrnuid) + "' "
                                    + "GROUP BY MR_PROD_UID)K1 "
                                    + "ON A.MR_PROD_UID=K1.MR_PROD_UID ";
                        objTrn.ExecuteQry(StrQuery);

                        StrQuery = " UPDATE A SET A.STATUS_IND= dbo.PO_FN_GET_TRNITEM_STATUS_UPDATE_A (K1.MR_PROD_UID,'MR')  "
                                    + "FROM STR_MR_PROD A "
                                    + "INNER JOIN (SELECT DISTINCT MR_PROD_UID FROM "
                                    + "  STR_TRN_PROD B WHERE B.STR_TRN_UID='" + fnSqlText(strTrnuid) + "')K1 "
                                    + " ON A.MR_PROD_UID=K1.MR_PROD_UID ";
                        objTrn.ExecuteQry(StrQuery);

                        StrQuery = " UPDATE A SET A.STATUS= dbo.PO_FN_GET_TRN_STATUS_UPDATE_A(K1.MR_TRN_UID,'MR') "
                                    + " FROM STR_MR  A "
                                    + "INNER JOIN (SELECT DISTINCT MR_TRN_UID FROM "
                                    + "  STR_TRN_PROD B WHERE B.STR_TRN_UID='" + fnSqlText(strTrnuid) + "')K1 "
                                    + " ON A.MR_TRN_UID=K1.MR_TRN_UID ";
                        objTrn.ExecuteQry(StrQuery);
                    }
                }
                String sRetVal1 = "";
                Hashtable htOutputret = new Hashtable();
                // The change processor gets the same command, connection and transaction, so its
                // work falls inside the same transaction as every insert above.
                CnmCls.cmd = objTrn.cmd;
                CnmCls.con = objTrn.con;
                CnmCls.Constr = objTrn.Constr;
                CnmCls.SqlTrans = objTrn.SqlTrans;
                htOutputret = CnmCls.Str_Trn_Update(dtStrChanges);
                sRetVal1 = htOutputret["RetVal"].ToString().Trim();
                // RetVal "5" is the only success value. Anything else returns the processor's
                // OUTPUT text with RETURN "0".
                if (sRetVal1 != "5")
                {
                    sRetVal = "0";
                    sOutput = htOutputret["OUTPUT"].ToString().Trim();
                    return fnRetOutput(htRet, sRetVal, sOutput);
                }
                else
                {
                    if (sRetVal1 == "5")
                    {
                        foreach (DataRow dr in dtStrChanges.Rows)
                        {
                            // The lowercase name still finds the CHANGESNO column, because DataRow
                            // lookups by name fall back to a case-insensitive match. An empty
                            // value counts as 0.
                            long chgsno = (dr["changesno"] == null || dr["changesno"].ToString().Trim() == "" ? 0 : Convert.ToInt64(dr["changesno"].ToString().Trim()));
                            if (chgsno > 0)
                            {
                                // Edited documents are stamped only if UPDATE_BY and UPDATE_DT
                                // still equal the values the client last saw and the change number
                                // equals the latest CHANGE_SNO in AASTRT0047. Otherwise another
                                // save has happened, and the "modified by another user" failure is
                                // returned.
                                StrQuery = " UPDATE STR_TRN SET  UPDATE_DT= " + GMTCurDtTm + ", UPDATE_BY='" + fnSqlText(dr["USERID"].ToString().Trim()) + "' "
                                + "WHERE STR_TRN_UID = '" + fnSqlText(dr["STRTRNUID"].ToString().Trim()) + "' AND UPDATE_BY= '"
                                + fnSqlText(dr["LASTUPDBY"].ToString().Trim()) + "' AND UPDATE_DT='" + fnSqlText(dr["LASTUPDDTTM"].ToString().Trim()) + "' AND "
                                + chgsno + " = (SELECT ISNULL(MAX(ISNULL(CHANGE_SNO,0)),0) FROM AASTRT0047 WHERE STR_TRN_UID='"
                                + fnSqlText(dr["STRTRNUID"].ToString().Trim()) + "')";
                                strResJson = objTrn.ExecuteQry(StrQuery);
                                if (strResJson != "1")
                                {
                                    sRetVal = "0";
                                    sOutput = "Issue no:" + dr["dispsrno"].ToString().Trim() + " has ben modified by another user";
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }

                            }
                            else
                            {

                                // New documents, whose change number is 0, are stamped only while
                                // UPDATE_BY and UPDATE_DT are still empty and no CHANGE_SNO above
                                // 0 exists for the uid.
                                StrQuery = " UPDATE STR_TRN SET  UPDATE_DT= " + GMTCurDtTm + ", UPDATE_BY='" + fnSqlText(dr["USERID"].ToString().Trim()) + "' "
                                    + "WHERE STR_TRN_UID = '" + fnSqlText(dr["STRTRNUID"].ToString().Trim()) + "' AND ISNULL(UPDATE_BY,'')= '' AND "
                                    + "ISNULL(UPDATE_DT,'')= ''  AND " + chgsno + " = "
                                    + "ISNULL((SELECT ISNULL(MAX(ISNULL(CHANGE_SNO,0)),0) FROM AASTRT0047 WHERE STR_TRN_UID ='"
                                    + fnSqlText(dr["STRTRNUID"].ToString().Trim()) + "'),0)";
                                strResJson = objTrn.ExecuteQry(StrQuery);

                                if (strResJson != "1")
                                {
                                    sRetVal = "0";
                                    sOutput = "Issue no:" + dr["dispsrno"].ToString().Trim() + " has ben modified by another user";
                                    return fnRetOutput(htRet, sRetVal, sOutput);
                                }
                            }
                            // Finds the originating header by TRN_SNO. If two headers share a
                            // TRN_SNO, the first one's source reference is used for both rows.
                            string sRowTrnSno = dr["trnsno"].ToString().Trim();
                            List<TRN_INFO> ot_Info = oTrn_Info.Where(o => o.TRN_SNO == sRowTrnSno).ToList();
                            if (ot_Info.Count > 0)
                            {
                                // A PHYISS source marks the physical-reconciliation record as
                                // issued and stores this document's uid in ISS_STR_TRN_UID. PHYRET
                                // does the same with RET_STR_TRN_UID. The status is "5" when stock
                                // is posted, otherwise "1".
                                if ((ot_Info[0].SRC_REF_TRN_TYPE ?? "").Trim() == "PHYISS")
                                {
                                    if (Post_Stock_Ledger == "1") sStatusInd = "5"; else sStatusInd = "1";
                                    StrQuery = " UPDATE STR_PHY_RECON SET STATUS_IND=" + sStatusInd + ",ISS_STR_TRN_UID= '" + fnSqlText(dr["STRTRNUID"].ToString().Trim()) + "' "
                                        + "WHERE STR_PHY_UID ='" + fnSqlText(ot_Info[0].SRC_REF_TRN_UID) + "'";
                                    strResJson = objTrn.ExecuteQry(StrQuery);
                                    if (strResJson != "1")
                                    {
                                        sRetVal = "0";
                                        sOutput = " Error in Physical Inventory Reconcillation update ";
                                        return fnRetOutput(htRet, sRetVal, sOutput);
                                    }
                                }
                                else if ((ot_Info[0].SRC_REF_TRN_TYPE ?? "").Trim() == "PHYRET")
                                {
                                    if (Post_Stock_Ledger == "1") sStatusInd = "5"; else sStatusInd = "1";
                                    StrQuery = " UPDATE STR_PHY_RECON SET STATUS_IND=" + sStatusInd + ",RET_STR_TRN_UID= '" + fnSqlText(dr["STRTRNUID"].ToString().Trim()) + "' "
                                        + "WHERE STR_PHY_UID ='" + fnSqlText(ot_Info[0].SRC_REF_TRN_UID) + "'";
                                    strResJson = objTrn.ExecuteQry(StrQuery);
                                    if (strResJson != "1")
                                    {
                                        sRetVal = "0";
                                        sOutput = " Error in Physical Inventory Reconcillation update ";
                                        return fnRetOutput(htRet, sRetVal, sOutput);
                                    }
                                }
                            }

                        }
                    }
                    // Reached only when every header, check and follow-up update has succeeded.
                    // DISPNO is the last header's display serial.
                    htRet.Add("RETURN", "5");
                    htRet.Add("OUTPUT", "SUCCESS");
                    htRet.Add("DISPNO", iDisp_SrNo);
                    return htRet;
                }

            }
            catch (Exception)
            {
                // Every exception inside the try, including bad JSON, null required fields and SQL
                // errors, ends here with RETURN "0", OUTPUT "ERROR" and an empty DISPNO, and the
                // exception detail is discarded.
                htRet.Add("RETURN", "0");
                htRet.Add("OUTPUT", "ERROR");
                htRet.Add("DISPNO", "");
                return htRet;
            }
        }

        /// <summary>
        /// Fills the three result keys on the given table with an empty DISPNO. It uses Add, so it
        /// must receive a table that has none of these keys yet, as every call site does.
        /// </summary>
        private Hashtable fnRetOutput(Hashtable htRet, string sRetVal, string sOutput)
        {
            htRet.Add("RETURN", sRetVal);
            htRet.Add("OUTPUT", sOutput);
            htRet.Add("DISPNO", "");
            return htRet;
        }

        /// <summary>
        /// Doubles single quotes so the value can be placed inside a quoted SQL literal or
        /// DataTable filter, and turns null into "". For example, A'B becomes A''B.
        /// </summary>
        private static string fnSqlText(string sValue)
        {
            return sValue == null ? "" : sValue.Replace("'", "''");
        }

        /// <summary>
        /// Empty input returns "" without calling the cleaner. Otherwise the text goes through
        /// RemoveSQLInjectionChar, and any message it reports in strErrMsg is ignored.
        /// </summary>
        private string fnSqlInjectRet(string InputString)
        {
            string strErrMsg = string.Empty;
            if (InputString == "") return "";
            else
            {
                InputString = objInject.RemoveSQLInjectionChar(InputString, ref strErrMsg);
                return InputString;
            }
        }

        /// <summary>
        /// The shape of one header in the TRN_INFO JSON. Newtonsoft fills these properties by name,
        /// and fnMatIssueSaveCom trims every value it reads from them.
        /// </summary>
        public class TRN_INFO
        {
            private string sTrnMode;
            private string sStockPostDt;
            private string sIssueDt;
            private string sIssueStr;
            private string sTrnSno;
            private string sTrnType;
            private string sBaseTrnType;
            private string sTrnsfType;
            private string sTrnSfStr;
            private string sTrnSfCompany;
            private string sTrnSfUnit;
            private string sBackdEntry;
            private string sNarration;
            private string sLastStatus;
            private string sLastUpdDttm;
            private string sLastUpdBy;
            /// <summary>
            /// Required for TRN_MODE "OPEN", where it names the document to edit. For "NEW" the
            /// method overwrites it with the generated uid.
            /// </summary>
            private string sOpenStrTrnUid;
            private string sSrcRefTrnType;
            private string sSrcRefTrnUid;
            private List<ITEM_INFO> sITEM_INFO;

            public string TRN_MODE
            {
                get { return sTrnMode; }
                set { sTrnMode = value; }
            }

            public string STOCK_POST_DT
            {
                get { return sStockPostDt; }
                set { sStockPostDt = value; }
            }

            public string ISSUE_DT
            {
                get { return sIssueDt; }
                set { sIssueDt = value; }
            }

            public string ISSUE_STR
            {
                get { return sIssueStr; }
                set { sIssueStr = value; }
            }

            /// <summary>
            /// Used as a string key: it is copied into the change table and then used to find this
            /// header again when applying the PHYISS and PHYRET links.
            /// </summary>
            public string TRN_SNO
            {
                get { return sTrnSno; }
                set { sTrnSno = value; }
            }

            public string TRN_TYPE
            {
                get { return sTrnType; }
                set { sTrnType = value; }
            }

            public string BASE_TRN_TYPE
            {
                get { return sBaseTrnType; }
                set { sBaseTrnType = value; }
            }

            public string TRNSF_TYPE
            {
                get { return sTrnsfType; }
                set { sTrnsfType = value; }
            }

            public string TRNSF_STR
            {
                get { return sTrnSfStr; }
                set { sTrnSfStr = value; }
            }

            public string TRNSF_COMPANY
            {
                get { return sTrnSfCompany; }
                set { sTrnSfCompany = value; }
            }

            public string TRNSF_UNIT
            {
                get { return sTrnSfUnit; }
                set { sTrnSfUnit = value; }
            }

            public string BACKDATED_ENTRY
            {
                get { return sBackdEntry; }
                set { sBackdEntry = value; }
            }

            public string NARRATION
            {
                get { return sNarration; }
                set { sNarration = value; }
            }

            public string LAST_STATUS
            {
                get { return sLastStatus; }
                set { sLastStatus = value; }
            }

            public string LAST_UPD_DTTM
            {
                get { return sLastUpdDttm; }
                set { sLastUpdDttm = value; }
            }

            public string LAST_UPD_BY
            {
                get { return sLastUpdBy; }
                set { sLastUpdBy = value; }
            }
            public string OPEN_STR_TRN_UID
            {
                get { return sOpenStrTrnUid; }
                set { sOpenStrTrnUid = value; }
            }
            public string SRC_REF_TRN_TYPE
            {
                get { return sSrcRefTrnType; }
                set { sSrcRefTrnType = value; }
            }
            public string SRC_REF_TRN_UID
            {
                get { return sSrcRefTrnUid; }
                set { sSrcRefTrnUid = value; }
            }

            public List<ITEM_INFO> ITEM_INFO
            {
                get { return sITEM_INFO; }
                set { sITEM_INFO = value; }
            }
        }

        /// <summary>
        /// One issue line. PROD_ID, UOM, BU, UOM_CONV_FACT, ISSUE_QTY, DE_IND, LINE_TRANSFER_STORE
        /// and the MR links are copied into the issue, receipt and destination issue lines.
        /// </summary>
        public class ITEM_INFO
        {
            private string sLineNo;
            private string sProdId;
            private string sProdDesc;
            private string sUOM;
            private string sIssueQty;
            private string sLineTransfStr;
            private string sMRTrnUId;
            private string sMRProdUid;
            private string sRefNo;
            private string sBU;
            private string sUOMConVFact;
            private string sDeInd;
            private List<BATCH_INFO> sBATCH_INFO;

            public string LINE_NO
            {
                get { return sLineNo; }
                set { sLineNo = value; }
            }

            public string PROD_ID
            {
                get { return sProdId; }
                set { sProdId = value; }
            }
            public string PROD_DESC
            {
                get { return sProdDesc; }
                set { sProdDesc = value; }
            }

            public string UOM
            {
                get { return sUOM; }
                set { sUOM = value; }
            }
            public string ISSUE_QTY
            {
                get { return sIssueQty; }
                set { sIssueQty = value; }
            }
            /// <summary>
            /// The destination store for a transfer line. It is read for every line of an I2 header
            /// without a header transfer store, and for the first line it decides whether HLCC is
            /// "L".
            /// </summary>
            public string LINE_TRANSFER_STORE
            {
                get { return sLineTransfStr; }
                set { sLineTransfStr = value; }
            }

            public string MR_TRN_UID
            {
                get { return sMRTrnUId; }
                set { sMRTrnUId = value; }
            }

            public string MR_PROD_UID
            {
                get { return sMRProdUid; }
                set { sMRProdUid = value; }
            }

            public string REF_NO
            {
                get { return sRefNo; }
                set { sRefNo = value; }
            }

            public string BU
            {
                get { return sBU; }
                set { sBU = value; }
            }

            public string UOM_CONV_FACT
            {
                get { return sUOMConVFact; }
                set { sUOMConVFact = value; }
            }

            public string DE_IND
            {
                get { return sDeInd; }
                set { sDeInd = value; }
            }

            public List<BATCH_INFO> BATCH_INFO
            {
                get { return sBATCH_INFO; }
                set { sBATCH_INFO = value; }
            }
        }

        /// <summary>
        /// A batch entry (id and quantity) nested under an issue line in the JSON.
        /// </summary>
        public class BATCH_INFO
        {
            private string sBatchId;
            private string sBatchQty;

            public string BATCH_ID
            {
                get { return sBatchId; }
                set { sBatchId = value; }
            }

            public string BATCH_ISSUE_QTY
            {
                get { return sBatchQty; }
                set { sBatchQty = value; }
            }

        }
    }

}
