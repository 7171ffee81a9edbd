/*
 * Posts store stock transactions against running stock balances and splits tax-inclusive prices,
 * all through SQL text built in this class. Str_Trn_Update walks a table of transaction ids. It
 * calls StockPost_Trn_Update once for a first posting, or twice for an edited one: reverse, then
 * post again. StockPost_Trn_Update loads lines into in-memory tables and costs them by running
 * average or through Fn_Calc_Fifoamt. It re-costs later posted lines of each product, then writes
 * lines, headers and STR_PROD_STOCK; service transactions go to Sub_Str_Trn_Update_Service
 * instead. Compute_Prize_IncTax stands apart on its own DBCon.
 */
using System;
using System.Data;
using System.Linq;
using CommonMPCls.DAL;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;


namespace CommonMPCls
{
    /// <summary>
    /// Its methods share mutable state. StrQuery and strResJson are overwritten by each query and
    /// write, objTrn carries the caller's connection and transaction into the posting methods, and
    /// Val_deci_limit is cached after the first company lookup, so calls on one instance must not
    /// overlap. Callers set con, SqlTrans, cmd and Constr, then call Str_Trn_Update. The posting
    /// methods issue no commit or rollback, so after a failure result the writes already issued
    /// remain in the caller's transaction.
    /// </summary>
    public class ComMPCls
    {
        #region "Public parameters required"

        /// <summary>
        /// Holds the string returned by the most recent objTrn.ExecuteQry; each caller compares it
        /// with "0" and reports a failure when it matches.
        /// </summary>
        private string strResJson = string.Empty;

        /// <summary>
        /// SQL text of the latest query or statement; each method reassigns it before every query
        /// it runs, so its value only means something right after it is built.
        /// </summary>
        private string StrQuery = "";

        /// <summary>
        /// Connection, transaction, command and connection string for the stock posting path.
        /// Str_Trn_Update copies all four onto objTrn at its start, so they must be set before that
        /// call, and every posting query of one run then goes through that same transaction.
        /// </summary>
        public SqlConnection con { get; set; }
        public SqlTransaction SqlTrans { get; set; }
        public SqlCommand cmd { get; set; }
        public string Constr { get;  set; }

        /// <summary>
        /// Created anew from the conString argument on each Compute_Prize_IncTax call; the stock
        /// posting methods do not use it.
        /// </summary>
        private DBCon objCon;

        /// <summary>
        /// Number of decimal places used when StockPost_Trn_Update rounds costed line values. It
        /// starts at 0, and Str_Trn_Update fills it from mst_company while it is still 0. A direct
        /// call to StockPost_Trn_Update before that rounds to whole units. A company whose limit
        /// really is 0 is therefore read again for every row.
        /// </summary>
        private int Val_deci_limit = 0;

        /// <summary>
        /// Single DBConTrn that every posting query and write runs through; it lives as long as
        /// this instance and takes its connection settings from the public properties when
        /// Str_Trn_Update starts.
        /// </summary>
        private DBConTrn objTrn = new DBConTrn();
        #endregion

        ///********  NEW SECTION FOR STOCK POST           ***********
        ///*******************************************/

        ///<summary>
        ///Function Name       : str_trn_update
        ///Purpose             : To Stock Update
        ///Returns             : Hashtable
        ///</summary>
         
        public Hashtable  Str_Trn_Update(DataTable STOCKDT)
        {

            // Posts every row of STOCKDT in table order, each row giving COMPID, STRTRNUID and
            // CHANGESNO. The first row that fails stops the loop, and its MSG comes back under
            // OUTPUT with RetVal "0". Rows handled before it stay written in the caller's
            // transaction. An empty table runs no query and returns RetVal "5" with OUTPUT
            // "SUCCESS".
            objTrn.Constr = Constr;
            objTrn.con = con;
            objTrn.SqlTrans = SqlTrans;
            objTrn.cmd = cmd;
            // recchg is passed as the STOCKREVERSE argument: "1" makes StockPost_Trn_Update undo
            // the archived posting of the change, "0" posts the current transaction.
            string recchg = "0";
            // Passed positionally as RUNMODE on the reversal call, which selects the
            // single-transaction mode; msgErr and outerr fill the two remaining optional
            // parameters.
            string stockreverse = "1";
            string msgErr = "";
            string outerr = "";
            Hashtable htResult = new Hashtable();
            Hashtable APIHt = new Hashtable();
            try
            {
                if (STOCKDT.Rows.Count > 0)
                {
                    foreach (DataRow dr in STOCKDT.Rows)
                    {
                        // Loads the company's decimal limit only while the cached value is 0,
                        // using the current row's COMPID; later rows for another company reuse the
                        // cached value once it is non-zero.
                        if (Val_deci_limit ==0)
                        {
                            StrQuery = " select VAL_DECIM_LIMIT from mst_company where company_id = '" + SqlText(dr["COMPID"].ToString()) + "'";
                            DataTable dt = objTrn.GetDataTable(StrQuery);
                            // A company id with no mst_company row makes Rows[0] throw, and the
                            // catch turns that into OUTPUT "FAILURE".
                            Val_deci_limit = Convert.ToInt32(dt.Rows[0]["VAL_DECIM_LIMIT"]);
                        }


                        // CHANGESNO picks the path. A value above 0 marks an edited transaction,
                        // whose archived posting is reversed before the new one is posted. A value
                        // of 0 marks a first posting. A negative value matches neither branch, and
                        // the row is passed over. A DBNull, or a value outside the Int16 range,
                        // throws and ends in "FAILURE".
                        if (Convert.ToInt16(dr["CHANGESNO"]) > 0)
                        {
                            recchg = "1";
                            // Reversal call with STOCKREVERSE "1" and RUNMODE "1".
                            // StockPost_Trn_Update checks the archived header for this CHANGESNO,
                            // takes the archived posting date and time, and applies the archived
                            // line quantities with a sign of -1.
                            APIHt = StockPost_Trn_Update(objTrn, dr["COMPID"].ToString(), dr["STRTRNUID"].ToString(), dr["CHANGESNO"].ToString(), recchg, stockreverse, msgErr, outerr);
                            // StockPost_Trn_Update signals success with RetVal "5"; anything else
                            // ends the whole run and carries its MSG back as OUTPUT. A "5" can
                            // also mean nothing was done, as when the status checked there is 1.
                            if ((APIHt["RetVal"].ToString() != "5"))
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("OUTPUT", APIHt["MSG"]);
                                return htResult;
                            }
                            // The repost runs only after the reversal returned "5", so its own
                            // stock reads see the balances left by the reversal's writes within
                            // the same transaction.
                            recchg = "0";
                            // STOCKREVERSE "0" with RUNMODE left at its default "", which
                            // StockPost_Trn_Update handles exactly like "1".
                            APIHt = StockPost_Trn_Update(objTrn, dr["COMPID"].ToString(), dr["STRTRNUID"].ToString(), dr["CHANGESNO"].ToString(), recchg);
                            if ((APIHt["RetVal"].ToString() != "5"))
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("OUTPUT", APIHt["MSG"]);
                                return htResult;
                            }
                        }
                        else if (Convert.ToInt16(dr["CHANGESNO"]) == 0)
                        {
                            // First posting: no archive lookup, a single call with STOCKREVERSE
                            // "0".
                            recchg = "0";
                            APIHt = StockPost_Trn_Update(objTrn, dr["COMPID"].ToString(), dr["STRTRNUID"].ToString(), dr["CHANGESNO"].ToString(), recchg);
                            if ((APIHt["RetVal"].ToString() != "5"))
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("OUTPUT", APIHt["MSG"]);
                                return htResult;
                            }
                        }

                    }
 
                }


                // Reached when every row returned RetVal "5", or when the table has no rows.
                htResult.Add("RetVal", "5");
                htResult.Add("OUTPUT", "SUCCESS");
                return htResult;


            }
            catch (Exception)
            {
                // Any exception ends here, whether from a failed company lookup, a bad CHANGESNO
                // or a result without RetVal. This method never sets the "MSG" key; it returns
                // only RetVal and OUTPUT.
                htResult.Add("RetVal", "0");
                htResult.Add("OUTPUT", "FAILURE");
            }
            return htResult;
        }

        /// <summary>
        /// Posts or reverses one stock transaction, or with RUNMODE "2" the company's status-5
        /// transactions whose stock post date is not before GETDATE(). It returns RetVal "5" or "0"
        /// with a MSG. It reads the header, fixes a posting date and time, and loads the lines into
        /// dt. Each line then gets two passes: the first costs it and moves the running stock, the
        /// second re-costs that product's later posted lines. Results are written to STR_TRN_PROD,
        /// STR_TRN and STR_PROD_STOCK.
        /// </summary>
        public Hashtable StockPost_Trn_Update(DBConTrn objTrn , string CompID, string STRTRNUID, string CHANGESNO,
            string STOCKREVERSE,string RUNMODE = "",string RUNFRDT = "",  string RUNPRODID = "" )
        {
           
            Hashtable htResult = new Hashtable();

            string a1uid = "";
            string a1storerecpuid = "";
            string a1storeid = "";
            string a1recissueind = "";
            string a1basetranstype = "";
            string a1transrefsno = "";
            string a1prodid = "";
            string a1prodsno = "";
            decimal a1quantsle = 0;
            string a1uomid = "";
            string a1uomidbase = "";
            decimal a1uomconvbase = 0;
            decimal a1lrb = 0;
            decimal a1lvb = 0;
            string a1transfertype = "";
            string a1transfertran = "";
            string a1transferuid = "";
            string a1linktype = "";
            string a1linktran = "";
            string a1linkuid = "";
            string vtrnuid = "";
            string vcompid = "";
            string vrecind = "";
            string vstoreid = "";
            string vupdateby = "";
            string vbasetrntype = "";
            int vtsp = 0;
            // Passed as text to STR_FN_DTSTOCKINFO_B: "1" in mode 1 and "2" in mode 2.
            string vtmax = "0";
            // STOCKREVERSE as given: "1" reverses the archived posting of CHANGESNO, "0" posts the
            // current transaction. Any other value skips both status checks and every line load
            // below.
            string vstockcancel = STOCKREVERSE;
            string vtsdt = "";
            string vstm1 = "";
            int vctr = 0;
            int vtmx = 0;
            string vstockyn = "";
            string vprodst = "0";
            string vchgsno = "";
            string vrecch = "";
            int vvstatus_sp = 0;
            string vvstockarchrec = "";
            string vvstockarchrec1 = "";
            string vvstockarchrec2 = "";
            decimal vvstockqty = 0;
            decimal vvstockvalue = 0;
            decimal vvstockavgrate = 0;
            decimal vrate = 0;
            int vcntps = 0;
            int a1ctr;
            int vctq;
            int vlv = 0;
            int vlv1 = 0;
            int vv = 0;
            decimal vscqty = 0;
            string vselwh = "";
            string vselstockcosttype = "";
            DataTable dtTraNos;
            DataTable dt;
            DataTable dtSTR_TRN_STOCK;
            DataColumn column;
            DataTable dtSTR_PROD_STOCK;
            DataColumn c2;
            DataTable dtsp;
            DataTable dtFIFO;
            DataColumn c4;
            DataRow drNew;
            DataRow drnew1;
            DataRow drStock;


            // Mode marker for the run. "1" covers a single transaction posted at a newly chosen or
            // archived time. "2" replays transactions at their stored time. It is also handed to
            // Sub_Str_Trn_Update_Service as its RUNMODE.
            string vstockissueind = "0";
            string vvstockissueprod = "";
            // STATUS of the archived header for CHANGESNO. It stays "0" when CHANGESNO is "0", so
            // a reversal requested without a change number fails the reversal check below.
            string vchk = "0";

            try
            {



                // Posting date as yyyymmdd text, passed to the stock and FIFO functions and to the
                // service path.
                string vdtrec = "";

                // Work list of transaction ids keyed by SNO. It is filled from STRTRNUID in mode 1
                // or from STR_TRN in mode 2, and read back by the main loop in SNO order.
                dtTraNos = new DataTable();

                dtTraNos.Columns.Add("SNO");
                dtTraNos.Columns.Add("STRTRNUID");

                // Lines of the transaction being posted. SNO is auto-numbered as rows are
                // imported, and the main loop looks rows up by SNO from 1 to the row count.
                // STATUS_IND, LAND_RATE_BASE, LAND_VAL_BASE, NU, STOCKPOSTDT and STOCKPOSTTM are
                // filled during costing and later written to STR_TRN_PROD.
                dt = new DataTable();
                column = dt.Columns.Add("SNO", typeof(System.Int32));
                column.AutoIncrement = true;
                column.AutoIncrementSeed = 1;
                column.AutoIncrementStep = 1;
                dt.Columns.Add("STR_TRN_UID");
                dt.Columns.Add("STR_PROD_UID");
                dt.Columns.Add("STORE_ID");
                dt.Columns.Add("RECPT_ISSUE_IND");
                dt.Columns.Add("BASE_STR_TRN_TY_ID");
                dt.Columns.Add("STR_TRN_SNO");
                dt.Columns.Add("PROD_ID");
                dt.Columns.Add("PROD_SNO");
                dt.Columns.Add("TQ");
                dt.Columns.Add("RECPT_ISSUE_QTY");
                dt.Columns.Add("UOM_ID");
                dt.Columns.Add("UOM_ID_BASE");
                dt.Columns.Add("UOM_CONV_FACTOR_BASE");
                dt.Columns.Add("LAND_RATE_BASE");
                dt.Columns.Add("LAND_VAL_BASE");
                dt.Columns.Add("TRANSFER_TYPE");
                dt.Columns.Add("TRANSFER_STR_TRN_UID");
                dt.Columns.Add("TRANSFER_STR_PROD_UID");
                dt.Columns.Add("LNK_TYPE");
                dt.Columns.Add("LNK_STR_TRN_UID");
                dt.Columns.Add("LNK_STR_PROD_UID");
                dt.Columns.Add("STATUS_IND");
                dt.Columns.Add("STOCKPOSTDT");
                dt.Columns.Add("STOCKPOSTTM");
                dt.Columns.Add("NU");

                // Already-posted lines of the same products, dated after the current posting
                // point. They are loaded per product in the second pass, their rates and values
                // are recalculated against the updated running stock, and every row here is
                // written back at the end.
                dtSTR_TRN_STOCK = new DataTable();
                column = dtSTR_TRN_STOCK.Columns.Add("SNO", typeof(System.Int32));
                column.AutoIncrement = true;
                column.AutoIncrementSeed = 1;
                column.AutoIncrementStep = 1;
                dtSTR_TRN_STOCK.Columns.Add("STR_TRN_UID");
                dtSTR_TRN_STOCK.Columns.Add("STR_PROD_UID");
                dtSTR_TRN_STOCK.Columns.Add("STORE_ID");
                dtSTR_TRN_STOCK.Columns.Add("RECPT_ISSUE_IND");
                dtSTR_TRN_STOCK.Columns.Add("BASE_STR_TRN_TY_ID");
                dtSTR_TRN_STOCK.Columns.Add("STR_TRN_SNO");
                dtSTR_TRN_STOCK.Columns.Add("PROD_ID");
                dtSTR_TRN_STOCK.Columns.Add("PROD_SNO");
                dtSTR_TRN_STOCK.Columns.Add("TQ");
                dtSTR_TRN_STOCK.Columns.Add("RECPT_ISSUE_QTY");
                dtSTR_TRN_STOCK.Columns.Add("UOM_ID");
                dtSTR_TRN_STOCK.Columns.Add("UOM_ID_BASE");
                dtSTR_TRN_STOCK.Columns.Add("UOM_CONV_FACTOR_BASE");
                dtSTR_TRN_STOCK.Columns.Add("LAND_RATE_BASE");
                dtSTR_TRN_STOCK.Columns.Add("LAND_VAL_BASE");
                dtSTR_TRN_STOCK.Columns.Add("TRANSFER_TYPE");
                dtSTR_TRN_STOCK.Columns.Add("TRANSFER_STR_TRN_UID");
                dtSTR_TRN_STOCK.Columns.Add("TRANSFER_STR_PROD_UID");
                dtSTR_TRN_STOCK.Columns.Add("LNK_TYPE");
                dtSTR_TRN_STOCK.Columns.Add("LNK_STR_TRN_UID");
                dtSTR_TRN_STOCK.Columns.Add("LNK_STR_PROD_UID");
                dtSTR_TRN_STOCK.Columns.Add("STATUS_IND");
                dtSTR_TRN_STOCK.Columns.Add("STOCKPOSTDT");
                dtSTR_TRN_STOCK.Columns.Add("STOCKPOSTTM");
                dtSTR_TRN_STOCK.Columns.Add("NU");

                // Running stock per store and product for this call. Rows come from
                // STR_FN_DTSTOCKINFO_B, or are added with zero balances and NI set to 1. SQTY,
                // SVAL and SAVGRATE move line by line. NU 1 marks rows to UPDATE in
                // STR_PROD_STOCK, and NI 1 marks rows to INSERT.
                dtSTR_PROD_STOCK = new DataTable();
                c2 = dtSTR_PROD_STOCK.Columns.Add("SNO", typeof(System.Int32));
                c2.AutoIncrement = true;
                c2.AutoIncrementSeed = 1;
                c2.AutoIncrementStep = 1;
                dtSTR_PROD_STOCK.Columns.Add("STORE_ID");
                dtSTR_PROD_STOCK.Columns.Add("PROD_ID");
                dtSTR_PROD_STOCK.Columns.Add("PROD_NM1");
                dtSTR_PROD_STOCK.Columns.Add("PROD_NM2");
                dtSTR_PROD_STOCK.Columns.Add("LST_UPD_BY");
                dtSTR_PROD_STOCK.Columns.Add("LST_UPD_DT");
                dtSTR_PROD_STOCK.Columns.Add("CQTY");
                dtSTR_PROD_STOCK.Columns.Add("CAVGRATE");
                dtSTR_PROD_STOCK.Columns.Add("CVAL");
                dtSTR_PROD_STOCK.Columns.Add("SQTY");
                dtSTR_PROD_STOCK.Columns.Add("SVAL");
                dtSTR_PROD_STOCK.Columns.Add("SAVGRATE");
                dtSTR_PROD_STOCK.Columns.Add("PTRNCNT");
                dtSTR_PROD_STOCK.Columns.Add("NU");
                dtSTR_PROD_STOCK.Columns.Add("NI");

                dtsp = new DataTable();
                dtsp.Columns.Add("STORE_ID");
                dtsp.Columns.Add("PROD_ID");
                dtsp.Columns.Add("STR_TRN_UID");
                dtsp.Columns.Add("STR_PROD_UID");
                dtsp.Columns.Add("STR_TRN_SNO");
                dtsp.Columns.Add("RECPT_ISSUE_IND");
                dtsp.Columns.Add("BASE_STR_TRN_TY_ID");
                dtsp.Columns.Add("PROD_SNO");
                dtsp.Columns.Add("STOCK_POST_DT");
                dtsp.Columns.Add("STOCK_POST_TM");
                dtsp.Columns.Add("INRATEBU");
                dtsp.Columns.Add("INQTYBU");

                // FIFO layers for this call: QTY and VAL in base units, USEDQTY for the part
                // consumed. They are loaded from STR_FN_DTFIFORATEREC_B for FIFO-costed products.
                // Receipts of base type L1 or O and issues of base type I3 add rows as they are
                // processed, so lines costed later in the same call can draw on them.
                dtFIFO = new DataTable();
                c4 = dtFIFO.Columns.Add("SNO", typeof(System.Int32));
                c4.AutoIncrement = true;
                c4.AutoIncrementSeed = 1;
                c4.AutoIncrementStep = 1;
                dtFIFO.Columns.Add("STORE_ID");
                dtFIFO.Columns.Add("PROD_ID");
                dtFIFO.Columns.Add("STR_TRN_UID");
                dtFIFO.Columns.Add("STR_PROD_UID");
                dtFIFO.Columns.Add("STR_TRN_SNO");
                dtFIFO.Columns.Add("RECPT_ISSUE_IND");
                dtFIFO.Columns.Add("BASE_STR_TRN_TY_ID");
                dtFIFO.Columns.Add("PROD_SNO");
                dtFIFO.Columns.Add("STOCK_POST_DT");
                dtFIFO.Columns.Add("STOCK_POST_TM");
                dtFIFO.Columns.Add("QTY");
                dtFIFO.Columns.Add("RATE");
                dtFIFO.Columns.Add("VAL");
                dtFIFO.Columns.Add("USEDQTY");


                ///************STOCK TABLE READ IN CURRENT TRANSACTION*******/

                StrQuery = "SELECT K1.STORE_ID,K1.STORE_NM,K1.INACTIVE_IND,K1.GSCAT,K1.GOODSAPPL,K1.SERVICEAPPL,K1.EXCLUDEPURCH , K1.OPENITEMAPPL," +
                            "K1.EXPIRYDTAPPL,K1.STOCKIND,K1.MONTHENDZERO ," + "K1.RATECALCMETHOD,\tK1.LASTSTOCKPOSTDT,K1.MONTH_CLOSED_UPTO_DT, K1.OPENSTOCKDT" +
                            "  FROM STR_STORE A CROSS APPLY STR_FN_STOREINFO_A (A.COMPANY_ID,A.STORE_ID) K1";
                // Settings for every store in STR_STORE, read once per call. STOCKIND decides
                // whether a store's stock is tracked ("1" or "3") or zeroed ("9"). RATECALCMETHOD
                // selects the running average ("1") or Fn_Calc_Fifoamt ("2") for lines that are
                // costed from stock.
                DataTable dtStore = objTrn.GetDataTable(StrQuery);

                // RUNMODE "" or "1": the work list holds just STRTRNUID, with SNO 1.
                if ((RUNMODE == "1" || RUNMODE == "")) {

                    vtsp = vtsp + 1;

                    drNew = dtTraNos.NewRow();
                    drNew["SNO"] = vtsp;
                    drNew["STRTRNUID"] = STRTRNUID;
                    dtTraNos.Rows.Add(drNew);

                    vstockissueind = "1";
                    vtmax = "1";
                    vtmx = 1;
                    // vctr is the number of passes per line. Pass 1 costs the line itself; pass 2
                    // re-costs later posted lines of its product.
                    vctr = 2;
                }
                else if (RUNMODE == "2") {
                    // RUNMODE "2" takes every STATUS 5 transaction of the company whose stock post
                    // date is not before GETDATE(). They are sorted by post date and time so they
                    // are replayed in posting order.
                    StrQuery = "SELECT STR_TRN_UID FROM STR_TRN WHERE COMPANY_ID='" + SqlText(CompID) + "' AND STOCK_POST_DT >=GETDATE() AND STATUS=5" +
                        " ORDER BY STOCK_POST_DT,STOCK_POST_TM";

                    DataTable dtbef = objTrn.GetDataTable(StrQuery);

                    if (dtbef.Rows.Count > 0) {
                        

                        foreach (DataRow drbef in dtbef.Rows) { 
                            vtsp = vtsp + 1;

                            DataRow drNew1 = dtTraNos.NewRow();
                            drNew1["SNO"] = vtsp;
                            drNew1["STRTRNUID"] = drbef["STR_TRN_UID"].ToString().Trim();
                            dtTraNos.Rows.Add(drNew1);
                         }
                    }
                    vstockissueind = "2";
                    vtmax = "2";
                    // The loop bound is the number of transactions found, so an empty result skips
                    // the main loop.
                    vtmx = dtbef.Rows.Count;
                    vctr = 2;
                }

                // A RUNMODE other than "", "1" or "2" leaves vtmx at 0. No transaction is read,
                // and the method goes straight to the write-back with empty tables.
                if (vtmx > 0)
                {
                    for (vtsp = 1; vtsp <= vtmx; vtsp++)
                    {
                        // Removes the previous transaction's lines before the next one loads.
                        // dtSTR_TRN_STOCK, dtSTR_PROD_STOCK and dtFIFO keep their rows, so
                        // balances carry from one transaction to the next.
                        dt.Clear();
                        // SNO is matched against the text of vtsp; when no row matches, vtrnuid
                        // keeps its previous value.
                        DataRow drTraNos = dtTraNos.Select("SNO=" + "'" + vtsp + "'").FirstOrDefault();
                        if (drTraNos != null)
                        {
                            vtrnuid = drTraNos["STRTRNUID"].ToString();
                        }


                        // Dates come back as text: style 111 gives yyyy/mm/dd, used for
                        // comparisons with archived dates and for the posted values, and style 112
                        // gives yyyymmdd for the stock functions. A NULL STATUS reads as "0".
                        StrQuery = "SELECT STR_TRN_UID,COMPANY_ID,RECPT_ISSUE_IND,STORE_ID,STR_TRN_SNO,UPDATE_BY,BASE_STR_TRN_TY_ID,TRN_GS_CAT, " +
                                " CONVERT(VARCHAR, TSDT,111) AS TSDT ,ISNULL(STATUS,0) AS STATUS,CONVERT(VARCHAR, STOCK_POST_DT,111) AS STOCK_POST_DT " +
                                "  ,STOCK_POST_TM,CONVERT(VARCHAR, TSDT,112) AS TSDT1,CONVERT(VARCHAR, STOCK_POST_DT,112) AS STOCK_POST_DT1 " +
                                " FROM STR_TRN WHERE STR_TRN_UID='" + SqlText(vtrnuid) + "'" ;
                        DataTable dtstrt = objTrn.GetDataTable(StrQuery);
                        if (dtstrt.Rows.Count > 0)
                        {
                            vtrnuid = dtstrt.Rows[0]["STR_TRN_UID"].ToString().Trim();
                            vcompid = dtstrt.Rows[0]["COMPANY_ID"].ToString().Trim();
                            vrecind = dtstrt.Rows[0]["RECPT_ISSUE_IND"].ToString().Trim();
                            vstoreid = dtstrt.Rows[0]["STORE_ID"].ToString().Trim();
                            vchgsno = dtstrt.Rows[0]["STR_TRN_SNO"].ToString().Trim();
                            vupdateby = dtstrt.Rows[0]["UPDATE_BY"].ToString().Trim();
                            vbasetrntype = dtstrt.Rows[0]["BASE_STR_TRN_TY_ID"].ToString().Trim();
                            vstockyn = dtstrt.Rows[0]["TRN_GS_CAT"].ToString().Trim();
                            vtsdt = dtstrt.Rows[0]["TSDT"].ToString().Trim();
                            vdtrec = dtstrt.Rows[0]["TSDT1"].ToString().Trim();
                            vrecch = dtstrt.Rows[0]["STATUS"].ToString().Trim();

                            // Mode 2 uses the stored stock posting date and time instead of the
                            // transaction date, so a replayed transaction keeps its place in the
                            // posting order.
                            if (vstockissueind == "2")
                            {
                                vtsdt = dtstrt.Rows[0]["STOCK_POST_DT"].ToString().Trim();
                                vstm1 = dtstrt.Rows[0]["STOCK_POST_TM"].ToString().Trim();
                                vdtrec = dtstrt.Rows[0]["STOCK_POST_DT1"].ToString().Trim();
                            }
                        }
                        else
                        {
                            // An unknown transaction id stops the call before any write.
                            htResult.Add("RetVal", "0");
                            htResult.Add("MSG", "Transaction id is not valid");
                            htResult.Add("OUTPUT", "FAILURE");
                            return htResult;
                        }

                        // For an edited transaction, the archived header in AASTRT0047 for this
                        // CHANGE_SNO supplies its STATUS. When that status is 5, it also supplies
                        // the previous posting date in both text styles and the previous posting
                        // time. Otherwise those come back NULL and read as empty strings.
                        if (CHANGESNO != "0")
                        {
                            StrQuery = "SELECT ISNULL(STATUS,0) AS STATUS,CASE WHEN ISNULL(STATUS,0)=5 THEN " +
                                    "CONVERT(VARCHAR, stock_post_dt,111) ELSE NULL END AS PREVSTOCKPOSTDT," +
                                    "CASE WHEN ISNULL(STATUS,0)=5 THEN STOCK_POST_TM ELSE NULL  END AS PREVSTOCKPOSTTM, " +
                                    " CASE WHEN ISNULL(STATUS,0)=5 THEN CONVERT(VARCHAR, stock_post_dt,112) ELSE NULL END AS PREVSTOCKPOSTDT1 " +
                                    " FROM AASTRT0047 WHERE STR_TRN_UID='" + SqlText(vtrnuid) + "' AND CHANGE_SNO='" + SqlText(CHANGESNO) + "'";
                            DataTable dtstrc = objTrn.GetDataTable(StrQuery);

                            if (dtstrc.Rows.Count > 0)
                            {
                                vchk = dtstrc.Rows[0]["STATUS"].ToString().Trim();
                                vvstockarchrec = dtstrc.Rows[0]["PREVSTOCKPOSTDT"].ToString().Trim();
                                vvstockarchrec1 = dtstrc.Rows[0]["PREVSTOCKPOSTDT1"].ToString().Trim();
                                vvstockarchrec2 = dtstrc.Rows[0]["PREVSTOCKPOSTTM"].ToString().Trim();
                            }
                            else
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "AASTRT0047 id is not valid");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;
                            }
                        }

                        // Reversal gate on the archived status. A status of 1 returns success with
                        // nothing reversed, and 5 lets the reversal go ahead. Any other value
                        // fails, including the "0" left when CHANGESNO is "0".
                        if (vstockcancel == "1")
                        {
                            if (vchk == "1")
                            {
                                htResult.Add("RetVal", "5");
                                htResult.Add("MSG", ""); 
                                htResult.Add("OUTPUT", "SUCCESS");
                                return htResult;
                            }
                            else if (vchk == "5")
                            {
                                vvstatus_sp = 1;
                            }
                            else
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "Vstockreverse id is not valid");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;
                            }
                        }
                        // Posting gate on the current header STATUS. A status of 1 returns success
                        // without posting, and 0 lets the posting go ahead. Any other value, 5
                        // included, fails with a message.
                        if (vstockcancel == "0")
                        {
                            if (vrecch == "1")
                            {
                                htResult.Add("RetVal", "5");
                                htResult.Add("MSG", "");
                                htResult.Add("OUTPUT", "SUCCESS");
                                return htResult;
                            }
                            else if (vrecch == "0")
                            {
                                vvstatus_sp = 1;
                            }
                            else
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "STOCKREVERSE id is not valid");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;

                            }
                        }



                        // Only mode 1 chooses a posting time here; mode 2 already holds the stored
                        // one.
                        if (vstockissueind == "1")
                        {
                            if (vstockcancel == "0")
                            {
                                // A first posting, or an edit whose transaction date differs from
                                // the archived posting date, gets the next free time slot on that
                                // date. The slot is one more than the company's highest
                                // STOCK_POST_TM, zero-padded to six digits.
                                if ((CHANGESNO == "0") || ((CHANGESNO != "0" && vtsdt != vvstockarchrec)))
                                {
                                    StrQuery = "SELECT ISNULL(MAX(STOCK_POST_TM),0) FROM STR_TRN WHERE COMPANY_ID='" + SqlText(CompID) + "' AND STOCK_POST_DT ='" + SqlText(vtsdt) + "'";
                                    string TmpVtm1 = objTrn.GetStringVal(StrQuery).Trim();
                                    TmpVtm1 = (TmpVtm1 == "") ? "0" : (TmpVtm1);
                                    // Example: a highest time of "000041" gives 41 + 1 = 42, then
                                    // "00000042", and the last six characters give "000042". With
                                    // no rows on that date, ISNULL yields 0 and the slot is
                                    // "000001". A stored highest time above 32767 overflows Int16,
                                    // and the call ends in the catch.
                                    int TmpVtm2 = Convert.ToInt16(TmpVtm1) + 1;
                                    string TmpVStrtr = "000000" + TmpVtm2;
                                    vstm1 = TmpVStrtr.Substring(TmpVStrtr.Length - 6);

                                }

                                // An edit that keeps the same date reuses the archived time, so
                                // the posting keeps its position among that day's postings.
                                if (CHANGESNO != "0" && vtsdt == vvstockarchrec)
                                {
                                    vstm1 = vvstockarchrec2;
                                }
                            }
                            // A reversal is applied at the archived posting date and time, in both
                            // text styles, rather than at a newly allocated slot.
                            if (vstockcancel == "1")
                            {
                                vtsdt = vvstockarchrec;
                                vdtrec = vvstockarchrec1;
                                vstm1 = vvstockarchrec2;
                            }
                        }

                        // TRN_GS_CAT "S" transactions are not costed. Their lines and headers are
                        // only stamped with status 5 and the yyyymmdd date and time, and the call
                        // returns here. The reversal flag is not passed on to that method.
                        if (vstockyn == "S")
                        {
                            Hashtable HtrnService = Sub_Str_Trn_Update_Service(objTrn,STRTRNUID, vdtrec, vstm1, vstockissueind);
                            if (HtrnService["RetVal"].ToString() != "5")
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "STOCK Status id is not valid");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;
                            }
                            htResult.Add("RetVal", "5");
                            htResult.Add("MSG", "");
                            htResult.Add("OUTPUT", "SUCCESS");
                            return htResult;
                        }


                        ///////****   NORMAL RECEIPT PPD2,PPD1
                        if (vrecind == "L")
                        {
                            // For an "L" header, the lines read are those whose LNK_STR_TRN_UID is
                            // this transaction and whose indicator is Q or J, in LNKSEQNO then
                            // PROD_SNO order. The blank STOCKPOSTDT and STOCKPOSTTM columns give
                            // dt slots for the posting date and time set during costing.
                            if (vstockcancel == "0")
                            {
                                StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                           "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM STR_TRN_PROD WHERE LNK_STR_TRN_UID='" + SqlText(STRTRNUID) + "' " +
                                            "AND RECPT_ISSUE_IND IN ('Q','J') ORDER BY LNKSEQNO,PROD_SNO";


                                DataTable dtrpp1 = objTrn.GetDataTable(StrQuery);

                                if (dtrpp1.Rows.Count > 0)
                                {
                                    foreach (DataRow drr in dtrpp1.Rows)
                                    {
                                        dt.ImportRow(drr);
                                    }
                                }
                            }
                            if (vstockcancel == "1")
                            {

                                // A reversal reads the same linked Q and J lines from the
                                // AASTRT0049 archive for this CHANGE_SNO.
                                StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM AASTRT0049 WHERE LNK_STR_TRN_UID='" + SqlText(STRTRNUID) + "' " +
                                            "AND CHANGE_SNO='" + SqlText(CHANGESNO) + "' AND RECPT_ISSUE_IND IN ('Q','J') ORDER BY LNKSEQNO,PROD_SNO";
                                DataTable dtrpps2 = objTrn.GetDataTable(StrQuery);


                                if (dtrpps2.Rows.Count > 0)
                                {
                                    foreach (DataRow drr in dtrpps2.Rows)
                                    {
                                        dt.ImportRow(drr);
                                    }
                                }


                            }


                            // With no linked lines, vprodst becomes "1". Later, an STR_TRN_PROD
                            // update whose ExecuteQry result is "0" is then let through instead of
                            // failing the call.
                            if (dt.Rows.Count == 0)
                            {
                                vprodst = "1";
                            }
                        }

                        if (vrecind == "I")
                        {
                            if (vstockcancel == "0")
                            {

                                StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM STR_TRN_PROD WHERE STR_TRN_UID='" + SqlText(STRTRNUID) + "'  ORDER BY LNKSEQNO,PROD_SNO";
                                DataTable dtipp1 = objTrn.GetDataTable(StrQuery);


                                if (dtipp1.Rows.Count > 0)
                                {
                                    foreach (DataRow drr in dtipp1.Rows)
                                    {
                                        dt.ImportRow(drr);
                                    }
                                }


                                if (vbasetrntype == "I2")
                                {
                                    StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM STR_TRN_PROD WHERE TRANSFER_STR_TRN_UID='" + SqlText(STRTRNUID) + "' " +
                                            "AND RECPT_ISSUE_IND IN ('R' ,'I')  ORDER BY LNKSEQNO,PROD_SNO ";
                                    DataTable dtipp = objTrn.GetDataTable(StrQuery);


                                    if (dtipp.Rows.Count > 0)
                                    {
                                        foreach (DataRow drr in dtipp.Rows)
                                        {
                                            dt.ImportRow(drr);
                                        }
                                    }
                                }

                            }
                            else if (vstockcancel == "1")
                            {
                                // A reversal reads the same two sets of lines from AASTRT0049,
                                // filtered by this CHANGE_SNO.
                                StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM AASTRT0049 WHERE STR_TRN_UID='" + SqlText(STRTRNUID) + "' " +
                                            "AND CHANGE_SNO='" + SqlText(CHANGESNO) + "'  ORDER BY LNKSEQNO,PROD_SNO";
                                DataTable dtipp1 = objTrn.GetDataTable(StrQuery);


                                if (dtipp1.Rows.Count > 0)
                                {
                                    foreach (DataRow drr in dtipp1.Rows)
                                    {
                                        dt.ImportRow(drr);
                                    }
                                }


                                if (vbasetrntype == "I2")
                                {
                                    StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM AASTRT0049 WHERE TRANSFER_STR_TRN_UID='" + SqlText(STRTRNUID) + "' " +
                                            "AND RECPT_ISSUE_IND IN ('R' ,'I') AND CHANGE_SNO='" + SqlText(CHANGESNO) + "'" +
                                            "  ORDER BY LNKSEQNO,PROD_SNO ";
                                    DataTable dtipps = objTrn.GetDataTable(StrQuery);


                                    if (dtipps.Rows.Count > 0)
                                    {
                                        foreach (DataRow drr in dtipps.Rows)
                                        {
                                            dt.ImportRow(drr);
                                        }
                                    }
                                }

                            }

                        }






                        //' ADDED FOR OPENING TRANSACTION


                        if (vrecind == "O")
                        {
                            // An "O" header loads only its own lines, from STR_TRN_PROD or, for a
                            // reversal, from AASTRT0049. A header with any other indicator leaves
                            // dt empty, so it reaches the write-back with no lines.
                            if (vstockcancel == "0")
                            {

                                StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM STR_TRN_PROD WHERE STR_TRN_UID='" + SqlText(STRTRNUID) + "'  ORDER BY LNKSEQNO,PROD_SNO ";
                                DataTable dtoppd1 = objTrn.GetDataTable(StrQuery);


                                if (dtoppd1.Rows.Count > 0)
                                {
                                    foreach (DataRow drr in dtoppd1.Rows)
                                    {
                                        dt.ImportRow(drr);
                                    }
                                }

                            }
                            else if (vstockcancel == "1")
                            {
                                StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                            "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                            "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                            "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM  FROM AASTRT0049 WHERE STR_TRN_UID='" + SqlText(STRTRNUID) + "' " +
                                            "AND CHANGE_SNO='" + SqlText(CHANGESNO) + "'  ORDER BY LNKSEQNO,PROD_SNO";
                                DataTable dtoppd2 = objTrn.GetDataTable(StrQuery);


                                if (dtoppd2.Rows.Count > 0)
                                {
                                    foreach (DataRow drr in dtoppd2.Rows)
                                    {
                                        dt.ImportRow(drr);
                                    }
                                }
                            }

                        }





                        //******************************* FOR ALL TRANSACTION EXCEPT R from other transfer
                        a1ctr = 1;
                        // Walks dt by SNO from 1 to the row count. The same a1ctr picks the row in
                        // pass 1 and is the cut-off when pass 2 looks for later rows of the same
                        // product.
                        while (a1ctr <= dt.Rows.Count)
                        {
                            // a1prodid is set while pass 1 reads the row, and pass 2 depends on
                            // it, so the two passes must run in this order.
                            for (vctq = 1; vctq <= vctr; vctq++) //' 2 TIMES***/
                            {
                                // Pass 1 covers exactly one row, with vlv and vlv1 both set to
                                // a1ctr. Its quantities move stock with sign -1 for a reversal and
                                // +1 for a posting.
                                if (vctq == 1)
                                {
                                    vlv = a1ctr;
                                    vlv1 = a1ctr;
                                    if (vstockcancel == "1")
                                    {
                                        vscqty = -1;
                                    }
                                    if (vstockcancel == "0")
                                    {
                                        vscqty = 1;
                                    }

                                }
                                // Pass 2 does its work only after the product's last row in dt.
                                // Later lines are then re-costed once, against the balance left by
                                // all of this transaction's lines for that product, and stock
                                // moves with sign +1.
                                if (vctq == 2)
                                {
                                    // Counts dt rows of the same product with a higher SNO. Any
                                    // such row defers pass 2 by setting vlv1 to 0, which the while
                                    // condition below treats as nothing to do.
                                    var vdfrec = dt.AsEnumerable().Where(x => x["PROD_ID"].ToString().Trim() == a1prodid && Convert.ToInt32(x["SNO"]) > a1ctr).ToList().Count;
                                    if (vdfrec != 0)
                                    {
                                        vlv1 = 0;
                                    }
                                    else
                                    {
                                        vscqty = 1;
                                        // dtSTR_TRN_STOCK is filled at most once per product per
                                        // call; a product already present reuses the rows loaded
                                        // earlier.
                                        var vst1 = dtSTR_TRN_STOCK.AsEnumerable().Where(x => x["PROD_ID"].ToString().Trim() == a1prodid).ToList().Count;
                                        if (vst1 == 0)
                                        {

                                            // Loads every status-5 line of the product for the
                                            // company with indicator R, Q, I, J or O. Each must be
                                            // posted strictly after the current point: a later DN
                                            // date, or the same date with a later DN time. They
                                            // come in posting order, then LNKSEQNO and PROD_SNO.
                                            StrQuery = "SELECT STR_TRN_UID,STR_PROD_UID,STORE_ID,RECPT_ISSUE_IND,BASE_STR_TRN_TY_ID,STR_TRN_SNO,PROD_ID,PROD_SNO," +
                                                  "UOM_ID,UOM_ID_BASE,UOM_CONV_FACTOR_BASE,RECPT_ISSUE_QTY,LAND_RATE_BASE,LAND_VAL_BASE, TRANSFER_TYPE," +
                                                  "TRANSFER_STR_TRN_UID,TRANSFER_STR_PROD_UID,LNK_TYPE,LNK_STR_TRN_UID,LNK_STR_PROD_UID,ISNULL(STATUS_IND,0) AS STATUS_IND," +
                                                  "'' AS STOCKPOSTDT,'' AS STOCKPOSTTM FROM STR_TRN_PROD WHERE COMPANY_ID= '" + SqlText(CompID) + "' AND " +
                                                   " RECPT_ISSUE_IND IN ('R','Q','I','J','O') AND PROD_ID='" + SqlText(a1prodid) + "' AND STATUS_IND=5 " +
                                                   " AND ((DN_STOCK_POST_DT > '" + SqlText(vtsdt) + "') OR (DN_STOCK_POST_DT='" + SqlText(vtsdt) + "' AND DN_STOCK_POST_TM>'" + SqlText(vstm1) + "')) ORDER BY DN_STOCK_POST_DT,DN_STOCK_POST_TM,LNKSEQNO,PROD_SNO";
                                            DataTable dtdfr = objTrn.GetDataTable(StrQuery);



                                            if (dtdfr.Rows.Count > 0)
                                            {
                                                foreach (DataRow drr in dtdfr.Rows)
                                                {
                                                    dtSTR_TRN_STOCK.ImportRow(drr);
                                                }
                                            }
                                        }



                                        // vlv and vlv1 become the lowest and highest SNO among the
                                        // product's rows in dtSTR_TRN_STOCK. A product's rows are
                                        // imported in one batch, so they are consecutive. With no
                                        // rows, Min and Max return null, Convert gives 0, and the
                                        // walk is skipped.
                                        vlv = Convert.ToInt16(dtSTR_TRN_STOCK.AsEnumerable().Where(row => row["PROD_ID"].ToString().Trim() == a1prodid).Min(row => row["SNO"]));
                                        vlv1 = Convert.ToInt16(dtSTR_TRN_STOCK.AsEnumerable().Where(row => row["PROD_ID"].ToString().Trim() == a1prodid).Max(row => row["SNO"]));


                                    }
                                }
                                // The vlv1 > 0 test excludes both the deferred case and a product
                                // with no later lines.
                                while (vlv <= vlv1 && vlv1 > 0)
                                {

                                    vv = vlv;

                                    // Pass 1 copies the dt row's fields into the a1 variables; a
                                    // DBNull quantity, conversion factor, rate or value reads as
                                    // 0.
                                    if (vctq == 1)
                                    {
                                        DataRow vsc = dt.Select("SNO=" + "'" + a1ctr + "'").FirstOrDefault();
                                        if (vsc != null)
                                        {
                                            a1uid = vsc["STR_TRN_UID"].ToString().Trim();
                                            a1storerecpuid = vsc["STR_PROD_UID"].ToString().Trim();
                                            a1storeid = vsc["STORE_ID"].ToString().Trim();
                                            a1recissueind = vsc["RECPT_ISSUE_IND"].ToString().Trim();
                                            a1basetranstype = vsc["BASE_STR_TRN_TY_ID"].ToString().Trim();
                                            a1transrefsno = vsc["STR_TRN_SNO"].ToString().Trim();
                                            a1prodid = vsc["PROD_ID"].ToString().Trim();
                                            a1prodsno = vsc["PROD_SNO"].ToString().Trim();
                                            a1quantsle = Convert.ToDecimal(vsc["RECPT_ISSUE_QTY"] == DBNull.Value ? 0 : vsc["RECPT_ISSUE_QTY"]);
                                            a1uomid = vsc["UOM_ID"].ToString().Trim();
                                            a1uomidbase = vsc["UOM_ID_BASE"].ToString().Trim();
                                            a1uomconvbase = Convert.ToDecimal(vsc["UOM_CONV_FACTOR_BASE"] == DBNull.Value ? 0 : vsc["UOM_CONV_FACTOR_BASE"]);
                                            a1lrb = Convert.ToDecimal(vsc["LAND_RATE_BASE"] == DBNull.Value ? 0 : vsc["LAND_RATE_BASE"]);
                                            a1lvb = Convert.ToDecimal(vsc["LAND_VAL_BASE"] == DBNull.Value ? 0 : vsc["LAND_VAL_BASE"]);
                                            a1transfertype = vsc["TRANSFER_TYPE"].ToString().Trim();
                                            a1transfertran = vsc["TRANSFER_STR_TRN_UID"].ToString().Trim();
                                            a1transferuid = vsc["TRANSFER_STR_PROD_UID"].ToString().Trim();
                                            a1linktype = vsc["LNK_TYPE"].ToString().Trim();
                                            a1linktran = vsc["LNK_STR_TRN_UID"].ToString().Trim();
                                            a1linkuid = vsc["LNK_STR_PROD_UID"].ToString().Trim();
                                        }
                                    }

                                    else if (vctq == 2)
                                    {
                                        // Pass 2 reads row vv of dtSTR_TRN_STOCK into the same a1
                                        // variables, replacing the values pass 1 left there.
                                        DataRow vsc1 = dtSTR_TRN_STOCK.Select("SNO=" + "'" + vv + "'").FirstOrDefault();
                                        if (vsc1 != null)
                                        {
                                            a1uid = vsc1["STR_TRN_UID"].ToString().Trim();
                                            a1storerecpuid = vsc1["STR_PROD_UID"].ToString().Trim();
                                            a1storeid = vsc1["STORE_ID"].ToString().Trim();
                                            a1recissueind = vsc1["RECPT_ISSUE_IND"].ToString().Trim();
                                            a1basetranstype = vsc1["BASE_STR_TRN_TY_ID"].ToString().Trim();
                                            a1transrefsno = vsc1["STR_TRN_SNO"].ToString().Trim();
                                            a1prodid = vsc1["PROD_ID"].ToString().Trim();
                                            a1prodsno = vsc1["PROD_SNO"].ToString().Trim();
                                            a1quantsle = Convert.ToDecimal(vsc1["RECPT_ISSUE_QTY"]);
                                            a1uomid = vsc1["UOM_ID"].ToString().Trim();
                                            a1uomidbase = vsc1["UOM_ID_BASE"].ToString().Trim();
                                            a1uomconvbase = Convert.ToDecimal(vsc1["UOM_CONV_FACTOR_BASE"]);
                                            a1lrb = Convert.ToDecimal(vsc1["LAND_RATE_BASE"] == DBNull.Value ? 0 : vsc1["LAND_RATE_BASE"]);
                                            a1lvb = Convert.ToDecimal(vsc1["LAND_VAL_BASE"] == DBNull.Value ? 0 : vsc1["LAND_VAL_BASE"]);
                                            a1transfertype = vsc1["TRANSFER_TYPE"].ToString().Trim();
                                            a1transfertran = vsc1["TRANSFER_STR_TRN_UID"].ToString().Trim();
                                            a1transferuid = vsc1["TRANSFER_STR_PROD_UID"].ToString().Trim();
                                            a1linktype = vsc1["LNK_TYPE"].ToString().Trim();
                                            a1linktran = vsc1["LNK_STR_TRN_UID"].ToString().Trim();
                                            a1linkuid = vsc1["LNK_STR_PROD_UID"].ToString().Trim();
                                        }
                                    }

                                    //'check & get whether item is having negative stock/stock update non applicable option  
                                    DataRow drStore = dtStore.Select("STORE_ID=" + "'" + a1storeid + "'").FirstOrDefault();
                                    // Each line's store must appear in dtStore; the failure
                                    // message names the product, not the store.
                                    if (drStore!= null)
                                    {
                                        vselwh = drStore["STOCKIND"].ToString().Trim();
                                        vselstockcosttype = drStore["RATECALCMETHOD"].ToString().Trim();   
                                    }
                                    else
                                    {
                                        htResult.Add("RetVal", "0");
                                        htResult.Add("MSG", "Store Master Record not found for " + a1prodid);
                                        htResult.Add("OUTPUT", "FAILURE");
                                        return htResult;
                                    }
                                     

                                    // J lines are stamped with status 5 and the posting date and
                                    // time before costing, in whichever table the current pass
                                    // reads. In pass 1, vlv equals a1ctr, so the same dt row is
                                    // marked.
                                    if (a1recissueind == "J")
                                    {
                                        if (vctq == 1)
                                        {
                                            List<DataRow> drList = dt.Select(String.Format("[SNO] = '{0}'", vlv)).ToList();
                                            drList.ForEach(r =>
                                            {
                                                r["STATUS_IND"] = "5";
                                                r["STOCKPOSTDT"] = vtsdt;
                                                r["STOCKPOSTTM"] = vstm1;
                                            }
                                            );
                                        }
                                        else if (vctq == 2)
                                        {
                                            List<DataRow> drList = dtSTR_TRN_STOCK.Select(String.Format("[SNO] = '{0}'", vlv)).ToList();
                                            drList.ForEach(r =>
                                            {
                                                r["STATUS_IND"] = "5";
                                                r["STOCKPOSTDT"] = vtsdt;
                                                r["STOCKPOSTTM"] = vstm1;
                                            }
                                            );
                                        }
                                    }

                                    // Stock is tracked for STOCKIND "1" or "3". The running
                                    // balance for the store and product is found or created here,
                                    // and moved further down.
                                    if (vselwh == "1" || vselwh == "3")
                                    {
                                        // The opening load is checked on PROD_ID alone. Once any
                                        // store's balance row for the product exists, no further
                                        // balance or FIFO load happens for that product in this
                                        // call.
                                        var vstchk = dtSTR_PROD_STOCK.AsEnumerable().Where(x => x["PROD_ID"].ToString().Trim() == a1prodid).ToList().Count;
                                        if (vstchk == 0)
                                        {
                                            if (vstockissueind == "1")
                                            {
                                                // Loads the balance at the posting point from
                                                // STR_FN_DTSTOCKINFO_B, passing company, yyyymmdd
                                                // date, time, mode and product. Rows are imported as
                                                // returned. This load happens only in mode 1.
                                                StrQuery = " select * from STR_FN_DTSTOCKINFO_B ('" + SqlText(CompID) + "','" + SqlText(vdtrec) + "','" + SqlText(vstm1) + "','" + vtmax + "','','','" + SqlText(a1prodid) + "')";
                                                DataTable dtintb = objTrn.GetDataTable(StrQuery);

                                                if (dtintb.Rows.Count > 0)
                                                {

                                                    foreach (DataRow drr in dtintb.Rows)
                                                    {
                                                        dtSTR_PROD_STOCK.ImportRow(drr);
                                                    }
                                                }
                                            }

                                            // For FIFO-costed stores, loads the FIFO layers from
                                            // STR_FN_DTFIFORATEREC_B for the posting date, time,
                                            // store and product. Fn_Calc_Fifoamt later draws on
                                            // these layers.
                                            if (vselstockcosttype == "2")
                                            {
                                                StrQuery = " select * from STR_FN_DTFIFORATEREC_B ('" + SqlText(CompID) + "','" + SqlText(vdtrec) + "','" + SqlText(vstm1) + "','" + SqlText(a1storeid) + "','" + SqlText(a1prodid) + "')";
                                                DataTable dtfifo = objTrn.GetDataTable(StrQuery);

                                                if (dtfifo.Rows.Count > 0)
                                                {

                                                    foreach (DataRow drr in dtfifo.Rows)
                                                    {
                                                        dtFIFO.ImportRow(drr);
                                                    }
                                                }
                                            }
                                        }
                                        // With no balance row for this store and product, a zero
                                        // row is added with NI 1, so the write-back inserts it
                                        // into STR_PROD_STOCK instead of updating it.
                                        var vps = dtSTR_PROD_STOCK.AsEnumerable().Where(x => x["PROD_ID"].ToString().Trim() == a1prodid && x["STORE_ID"].ToString().Trim() == a1storeid).ToList().Count;
                                        if (vps == 0)
                                        {
                                            drnew1 = dtSTR_PROD_STOCK.NewRow();
                                            drnew1["STORE_ID"] = a1storeid;
                                            drnew1["PROD_ID"] = a1prodid;
                                            drnew1["PROD_NM1"] = "";
                                            drnew1["PROD_NM2"] = "";
                                            drnew1["LST_UPD_BY"] = "";
                                            drnew1["LST_UPD_DT"] = "";
                                            drnew1["CQTY"] = 0;
                                            drnew1["CAVGRATE"] = 0;
                                            drnew1["CVAL"] = 0;
                                            drnew1["SQTY"] = 0;
                                            drnew1["SVAL"] = 0;
                                            drnew1["SAVGRATE"] = 0;
                                            drnew1["PTRNCNT"] = 0;
                                            drnew1["NU"] = 0;
                                            drnew1["NI"] = 1;
                                            dtSTR_PROD_STOCK.Rows.Add(drnew1);
                                        }

                                        // Reads the working balance. SQTY and SVAL are the running
                                        // quantity and value, SAVGRATE the running average, and
                                        // CAVGRATE goes into vrate. PTRNCNT decides below which of
                                        // the two rates is used.
                                        drStock = dtSTR_PROD_STOCK.Select("PROD_ID=" + "'" + a1prodid + "'" + " AND STORE_ID=" + "'" + a1storeid + "'").FirstOrDefault();
                                        if (drStock != null)
                                        {
                                            vvstockqty = Convert.ToDecimal(drStock["SQTY"]);
                                            vvstockvalue = Convert.ToDecimal(drStock["SVAL"]);
                                            vrate = Convert.ToDecimal(drStock["CAVGRATE"]);
                                            vvstockavgrate = Convert.ToDecimal(drStock["SAVGRATE"]);
                                            vcntps = Convert.ToInt16(drStock["PTRNCNT"] == DBNull.Value ? 0 : drStock["PTRNCNT"]);
                                        }

                                    }

                                    // STOCKIND "9" zeroes the working figures, so lines costed
                                    // from stock in such a store get a rate and value of 0.
                                    if (vselwh == "9")
                                    {
                                        vvstockqty = 0;
                                        vvstockvalue = 0;
                                        vrate = 0;
                                        vvstockavgrate = 0;
                                        vcntps = 0;
                                    }





                                    // When PTRNCNT is 0 or DBNull, the rate used for costing comes
                                    // from CAVGRATE instead of SAVGRATE.
                                    if (vcntps == 0)
                                    {
                                        vvstockavgrate = vrate;
                                    }




                                    ///////***** SEPERATE CODING FOR BRANCH SEND TYPE TRANSACTION*******/
                                    if ((a1recissueind == "Q") || ((a1recissueind == "R") && (a1transfertran != "")) || (a1recissueind == "O"))
                                    {

                                        ////*** FOR THE TRANSFER TYPE R GET THE PRICE OF THE RELATED ISSUE TRANSACTION***/
                                        if ((a1recissueind == "R") && (a1transfertran != ""))
                                        {
                                            DataRow drTransfer = null;
                                            if (vctq == 1)
                                            {
                                                drTransfer = dt.Select("STR_PROD_UID='" + a1transferuid + "' AND RECPT_ISSUE_IND='I'").FirstOrDefault();
                                            }
                                            else if (vctq == 2)
                                            {
                                                drTransfer = dtSTR_TRN_STOCK.Select("STR_PROD_UID='" + a1transferuid + "' AND RECPT_ISSUE_IND='I'").FirstOrDefault();
                                            }
                                            if (drTransfer != null)
                                            {
                                                a1lrb = Convert.ToDecimal(drTransfer["LAND_RATE_BASE"]);
                                                a1lvb = Convert.ToDecimal(drTransfer["LAND_VAL_BASE"]);
                                            }
                                            else
                                            {
                                                htResult.Add("RetVal", "0");
                                                htResult.Add("MSG", "Transfer From Record could not be found");
                                                htResult.Add("OUTPUT", "FAILURE");
                                                return htResult;
                                            }
                                        }

                                        // Base type L3 is costed from stock rather than from its
                                        // stored rate. Costing method "1" uses the running
                                        // average; "2" uses Fn_Calc_Fifoamt.
                                        if (a1basetranstype == "L3")
                                        {
                                            if (vselstockcosttype == "1")
                                            {
                                                // The average is per base unit, so it is scaled by
                                                // the conversion factor into a rate per line unit.
                                                // Example: average 12.5, factor 10 and quantity 3
                                                // give rate 125 and value 375, rounded to
                                                // Val_deci_limit places. A reversal keeps the value
                                                // read from the line.
                                                a1lrb = vvstockavgrate * a1uomconvbase;
                                                if (vstockcancel == "0")
                                                    a1lvb = Math.Round(a1lrb * a1quantsle, Val_deci_limit);
                                            }
                                            if (vselstockcosttype == "2")
                                            {
                                                // 'FN_CALC_FIFOAMT(STORE_ID,PROD_ID,AMT,FIFODT )

                                                 Hashtable Fn_Calc_FifoamtRes = Fn_Calc_Fifoamt(objTrn, dtFIFO, a1storeid, a1prodid, a1quantsle * a1uomconvbase, vtsdt, vstm1);

                                                // The FIFO amount is requested in base units
                                                // (quantity × factor) at the posting date and time.
                                                // RetVal "0" means the layers before that point
                                                // could not cover it, and the call fails.
                                                if (Fn_Calc_FifoamtRes["RetVal"].ToString().Trim() == "0")
                                                {
                                                    htResult.Add("RetVal", "0");
                                                    htResult.Add("MSG", "No Records in Receipt");
                                                    htResult.Add("OUTPUT", "FAILURE");
                                                    return htResult;
                                                }
                                                else if (Fn_Calc_FifoamtRes["RetVal"].ToString().Trim() == "5")
                                                {
                                                    // RateAmt is the total value, and the rate is that
                                                    // value per line unit, or 0 when the quantity is 0.
                                                    // Example: RateAmt 124 for 4 units gives rate 31 and
                                                    // value 124.
                                                    a1lrb = a1quantsle == 0 ? 0 : Convert.ToDecimal(Fn_Calc_FifoamtRes["RateAmt"]) / a1quantsle;
                                                    a1lvb = Convert.ToDecimal(Fn_Calc_FifoamtRes["RateAmt"]);
                                                }
                                            }
                                        }

                                        if (vselwh == "1" || vselwh == "3")
                                        {
                                            // When an L3 line's base quantity equals the current
                                            // stock quantity and is positive, it is valued at the
                                            // whole stock value, with the rate being that value
                                            // per line unit. Example: stock of 6 worth 61.50 and a
                                            // 6-unit line at factor 1 give value 61.50 and rate
                                            // 10.25.
                                            if (vvstockqty == (a1quantsle * a1uomconvbase) && a1quantsle > 0)
                                            {
                                                if (a1basetranstype == "L3")
                                                {
                                                    a1lvb = vvstockvalue;
                                                    a1lrb = vvstockvalue / a1quantsle;
                                                }
                                            }

                                            // Quantity moves in base units (line quantity × factor
                                            // × sign), and value by the line value × sign.
                                            // Example: stock of 10 worth 100 and a receipt of 2
                                            // units of factor 5 valued 60 give 20 worth 160,
                                            // average 8.
                                            vvstockqty = vvstockqty + (a1quantsle * a1uomconvbase * vscqty);
                                            vvstockvalue = vvstockvalue + (a1lvb * vscqty);

                                            // The average is recomputed only while the quantity
                                            // stays above 0; at zero or below it keeps its
                                            // previous value.
                                            if (vvstockqty > 0)
                                            {
                                                vvstockavgrate = vvstockvalue / vvstockqty;
                                            }

                                            // Receipts of base type L1 or O become new FIFO
                                            // layers. QTY is quantity × factor, RATE is the line
                                            // rate × factor, VAL is the line value, and USEDQTY
                                            // starts at 0. The layer carries the current posting
                                            // date and time.
                                            if ((a1basetranstype == "L1") || (a1basetranstype == "O"))
                                            {
                                                drnew1 = dtFIFO.NewRow();
                                                drnew1["STORE_ID"] = a1storeid;
                                                drnew1["PROD_ID"] = a1prodid;
                                                drnew1["STR_TRN_UID"] = a1uid;
                                                drnew1["STR_PROD_UID"] = a1storerecpuid;
                                                drnew1["STR_TRN_SNO"] = a1transrefsno;
                                                drnew1["RECPT_ISSUE_IND"] = a1recissueind;
                                                drnew1["BASE_STR_TRN_TY_ID"] = a1basetranstype;
                                                drnew1["PROD_SNO"] = a1prodsno;
                                                drnew1["STOCK_POST_DT"] = vtsdt;
                                                drnew1["STOCK_POST_TM"] = vstm1;
                                                drnew1["QTY"] = a1quantsle * a1uomconvbase;
                                                drnew1["RATE"] = a1lrb * a1uomconvbase;
                                                drnew1["VAL"] = a1lvb;
                                                drnew1["USEDQTY"] = 0;
                                                dtFIFO.Rows.Add(drnew1);
                                            }
                                        }
                                    }





                                    ///' FOR ISSUE TYPE

                                    if (a1recissueind == "I")
                                    {
                                        if (a1linktype == "R")
                                        {
                                            DataRow drLink = null;
                                            if (vctq == 1)
                                            {
                                                drLink = dt.Select("STR_PROD_UID='" + a1linkuid + "' AND RECPT_ISSUE_IND='R'").FirstOrDefault();
                                            }
                                            else if (vctq == 2)
                                            {
                                                drLink = dtSTR_TRN_STOCK.Select("STR_PROD_UID='" + a1linkuid + "' AND RECPT_ISSUE_IND='R'").FirstOrDefault();
                                            }
                                            if (drLink != null)
                                            {
                                                a1lrb = Convert.ToDecimal(drLink["LAND_RATE_BASE"]);
                                                a1lvb = Convert.ToDecimal(drLink["LAND_VAL_BASE"]);
                                            }
                                            else
                                            {
                                                htResult.Add("RetVal", "0");
                                                htResult.Add("MSG", "Transfer Receipt Record could not be found");
                                                htResult.Add("OUTPUT", "FAILURE");
                                                return htResult; 
                                            }


                                        }

                                        // Unlinked issues are costed from stock as L3 lines are:
                                        // running average × factor, or the FIFO amount. Issues
                                        // with any other link type keep the rate and value read
                                        // from the line.
                                        if (a1linktype == "")
                                        {
                                            if (vselstockcosttype == "1")
                                            {
                                                a1lrb = vvstockavgrate * a1uomconvbase;
                                                if (vstockcancel == "0")
                                                    a1lvb = Math.Round(a1lrb * a1quantsle, Val_deci_limit);
                                            }
                                            if (vselstockcosttype == "2")
                                            {
                                                /* FN_CALC_FIFOAMT(STORE_ID,PROD_ID,AMT,FIFODT )*/

                                                Hashtable Fn_Calc_FifoamtRes = Fn_Calc_Fifoamt(objTrn, dtFIFO, a1storeid, a1prodid, (a1quantsle * a1uomconvbase), vtsdt, vstm1);

                                                if (Fn_Calc_FifoamtRes["RetVal"].ToString().Trim() == "0")
                                                {
                                                    htResult.Add("RetVal", "0");
                                                    htResult.Add("MSG", "No Records in Receipt");
                                                    htResult.Add("OUTPUT", "FAILURE");
                                                    return htResult;
                                                }
                                                else if (Fn_Calc_FifoamtRes["RetVal"].ToString().Trim() == "5")
                                                {
                                                    a1lrb = a1quantsle == 0 ? 0 : Convert.ToDecimal(Fn_Calc_FifoamtRes["RateAmt"]) / a1quantsle;
                                                    a1lvb = Convert.ToDecimal(Fn_Calc_FifoamtRes["RateAmt"]);
                                                }
                                            }
                                        }
                                        if (vselwh == "1" || vselwh == "3")
                                        {
                                            // An I1 issue that takes exactly the remaining base
                                            // quantity is valued at the whole stock value, so
                                            // quantity and value reach zero together. Example: 4
                                            // units left worth 41 and an issue of 4 give value 41,
                                            // not 4 × 10.20 = 40.80.
                                            if (vvstockqty == (a1quantsle * a1uomconvbase) && a1quantsle > 0)
                                            {
                                                if (a1basetranstype == "I1")
                                                {
                                                    a1lvb = vvstockvalue;
                                                    a1lrb = vvstockvalue / a1quantsle;
                                                }
                                            }
                                            // Issues move stock the other way: quantity and value
                                            // are subtracted with the sign, so a reversed issue
                                            // (sign -1) adds them back. Example: 10 units worth
                                            // 100, less an issue of 4 valued 40, leaves 6 worth
                                            // 60, average 10.
                                            vvstockqty = vvstockqty - (a1quantsle * a1uomconvbase *vscqty);
                                            vvstockvalue = vvstockvalue - (a1lvb * vscqty);

                                            if (vvstockqty > 0)
                                            {
                                                vvstockavgrate = vvstockvalue / vvstockqty;
                                            }

                                        }
                                    }

                                    // Pass 1 writes status 5, the costed rate and value, and the
                                    // posting date and time onto dt row a1ctr, and sets NU to 1.
                                    if (vctq == 1)
                                    {
                                        List<DataRow> drList = dt.Select(String.Format("[SNO] = '{0}'", a1ctr)).ToList();
                                        drList.ForEach(r =>
                                        {
                                            r["STATUS_IND"] = "5";
                                            r["LAND_RATE_BASE"] = a1lrb;
                                            r["LAND_VAL_BASE"] = a1lvb;
                                            r["NU"] = 1;
                                            r["STOCKPOSTDT"] = vtsdt;
                                            r["STOCKPOSTTM"] = vstm1;
                                        }
                                        );
                                    }

                                    // Pass 2 updates the later line's status, rate and value, but
                                    // leaves its own posting date and time as loaded.
                                    if (vctq == 2)
                                    {
                                        List<DataRow> drList = dtSTR_TRN_STOCK.Select(String.Format("[SNO] = '{0}'", vv)).ToList();
                                        drList.ForEach(r =>
                                        {
                                            r["STATUS_IND"] = "5";
                                            r["LAND_RATE_BASE"] = a1lrb;
                                            r["LAND_VAL_BASE"] = a1lvb;
                                            r["NU"] = 1;
                                        }
                                        );
                                    }




                                    if (vselwh == "1" || vselwh == "3")
                                    {
                                        // A negative running quantity fails a posting, or a
                                        // reversal whose current header STATUS is "1". For other
                                        // reversals, the quantity is stored even when negative.
                                        if (vvstockqty < 0)
                                        {
                                            if (vstockcancel == "0" || (vstockcancel == "1" && vrecch == "1"))
                                            {
                                                htResult.Add("RetVal", "0");
                                                htResult.Add("MSG", "Negative Stock reached for Item:" + a1prodid);
                                                htResult.Add("OUTPUT", "FAILURE");
                                                return htResult; 
                                            }
                                        }


                                        // The balance row is located by store and product, then
                                        // updated through its SNO. NU 1 marks it for the
                                        // STR_PROD_STOCK write-back.
                                        DataRow[] drDr = dtSTR_PROD_STOCK.Select("PROD_ID=" + "'" + a1prodid + "'" + " AND STORE_ID=" + "'" + a1storeid + "'");
                                        if (drDr.Length >0)
                                        {
                                            vvstockissueprod = drDr[0]["SNO"].ToString();
                                            List<DataRow> drList = dtSTR_PROD_STOCK.Select(String.Format("[SNO] = '{0}'", vvstockissueprod)).ToList();
                                            drList.ForEach(r =>
                                            {
                                                r["SQTY"] = vvstockqty;
                                                r["SVAL"] = vvstockvalue;
                                                r["SAVGRATE"] = vvstockavgrate;
                                                r["NU"] = 1;
                                            }
                                            );
                                        }

                                        // I3 issues also add a FIFO layer, with the same fields as
                                        // receipt layers, so later FIFO costing in this call can
                                        // draw on it.
                                        if (a1basetranstype == "I3")
                                        {
                                            drnew1 = dtFIFO.NewRow();
                                            drnew1["STORE_ID"] = a1storeid;
                                            drnew1["PROD_ID"] = a1prodid;
                                            drnew1["STR_TRN_UID"] = a1uid;
                                            drnew1["STR_PROD_UID"] = a1storerecpuid;
                                            drnew1["STR_TRN_SNO"] = a1transrefsno;
                                            drnew1["RECPT_ISSUE_IND"] = a1recissueind;
                                            drnew1["BASE_STR_TRN_TY_ID"] = a1basetranstype;
                                            drnew1["PROD_SNO"] = a1prodsno;
                                            drnew1["STOCK_POST_DT"] = vtsdt;
                                            drnew1["STOCK_POST_TM"] = vstm1;
                                            drnew1["QTY"] = a1quantsle * a1uomconvbase;
                                            drnew1["RATE"] = a1lrb * a1uomconvbase;
                                            drnew1["VAL"] = a1lvb;
                                            drnew1["USEDQTY"] = 0;
                                            dtFIFO.Rows.Add(drnew1);
                                        }
                                    }



                                    // Steps through the pass's range; in pass 1 the range is the
                                    // single row a1ctr.
                                    vlv = vlv + 1;
                                }
                            }
                            // Next dt row; the loop test reads dt.Rows.Count again on each step.
                            a1ctr = a1ctr + 1;
                        }
                         
                             
                    }
                }


 


                // Only a posting writes dt back. A reversal leaves the transaction's own lines and
                // headers untouched, and writes only the re-costed later lines and the balances
                // below.
                if (vstockcancel == "0")
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Each costed line is written to STR_TRN_PROD by STR_PROD_UID, with
                        // quantity, rate, value, status 5 and its posting date and time; TQ is
                        // passed as null.
                        foreach (DataRow dr1 in dt.Rows)
                        {
                            Hashtable query1 = new Hashtable();

                            query1.Add("RECPT_ISSUE_QTY", dr1["RECPT_ISSUE_QTY"]);
                            query1.Add("LAND_RATE_BASE", dr1["LAND_RATE_BASE"]);
                            query1.Add("LAND_VAL_BASE", dr1["LAND_VAL_BASE"]);
                            query1.Add("STATUS_IND", 5);
                            query1.Add("DN_STATUS", 5);
                            query1.Add("DN_STOCK_POST_DT", dr1["STOCKPOSTDT"]);
                            query1.Add("DN_STOCK_POST_TM", dr1["STOCKPOSTTM"]);
                            query1.Add("TQ", null);

                            StrQuery = Util.Update_Data("STR_TRN_PROD", query1, "STR_PROD_UID = '" + SqlText(dr1["STR_PROD_UID"].ToString().Trim()) + "'");
                            strResJson = objTrn.ExecuteQry(StrQuery);
                            // An ExecuteQry result of "0" fails the call, unless an L header had
                            // no linked lines (vprodst "1").
                            if (strResJson == "0" && vprodst == "0")
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "No Records in Update Receipt");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;
                            }
                        }
                    }


                    /// '***** UPDATE STATUS IN SESSION ************''*/
                    if (dt.Rows.Count > 0)
                    {
                        // Each line's own STR_TRN header gets status 5 and the posting date and
                        // time. For L and I2 loads these include the headers of the linked lines.
                        // A header with several lines is updated once per line.
                        foreach (DataRow dr1 in dt.Rows)
                        {
                            Hashtable Strtrn = new Hashtable();
                            Strtrn.Add("STOCK_POST_DT", dr1["STOCKPOSTDT"]);
                            Strtrn.Add("STOCK_POST_TM", dr1["STOCKPOSTTM"]);
                            Strtrn.Add("STATUS", 5);
                            StrQuery = Util.Update_Data("STR_TRN", Strtrn, "STR_TRN_UID = '" + SqlText(dr1["STR_TRN_UID"].ToString().Trim()) + "'");
                            strResJson = objTrn.ExecuteQry(StrQuery);
                            if (strResJson == "0")
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "No Records in Update Receipt");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;
                            }
                        }
                    }

                    // '****   NORMAL RECEIPT UPDATE/TRANSFER RECEIPT UPDATE********

                    if (vrecind == "L")
                    {
                        // After the linked lines are written, an L header's own lines and header
                        // are stamped with status 5 and the chosen posting date and time.
                        Hashtable query1 = new Hashtable();
                        query1.Add("STATUS_IND", 5);
                        query1.Add("DN_STATUS", 5);
                        query1.Add("DN_STOCK_POST_DT", vtsdt);
                        query1.Add("DN_STOCK_POST_TM", vstm1);


                        StrQuery = Util.Update_Data("STR_TRN_PROD", query1, "STR_TRN_UID = '" + SqlText(vtrnuid) + "'");
                        strResJson = objTrn.ExecuteQry(StrQuery);
                        if (strResJson == "0" && vprodst == "0")
                        {
                            htResult.Add("RetVal", "0");
                            htResult.Add("MSG", "No Records in Update Receipt");
                            htResult.Add("OUTPUT", "FAILURE");
                            return htResult;
                        }

                        Hashtable Strtrn = new Hashtable();
                        Strtrn.Add("STOCK_POST_DT", vtsdt);
                        Strtrn.Add("STOCK_POST_TM", vstm1);
                        Strtrn.Add("STATUS", 5);

                        StrQuery = Util.Update_Data("STR_TRN", Strtrn, "STR_TRN_UID = '" + SqlText(vtrnuid) + "'");
                        strResJson = objTrn.ExecuteQry(StrQuery);
                        if (strResJson == "0")
                        {

                            htResult.Add("RetVal", "0");
                            htResult.Add("MSG", "No Records in Update Receipt");
                            htResult.Add("OUTPUT", "FAILURE");
                            return htResult;
                        }

                    }
                }




                // Every loaded later line is written back with its re-costed rate and value and
                // status 5. These writes run for postings and reversals alike.
                if (dtSTR_TRN_STOCK.Rows.Count > 0)
                {
                    foreach (DataRow dr1 in dtSTR_TRN_STOCK.Rows)
                    {

                        Hashtable hpTRN_STOCK = new Hashtable();
                        hpTRN_STOCK.Add("RECPT_ISSUE_QTY", dr1["RECPT_ISSUE_QTY"]);
                        hpTRN_STOCK.Add("LAND_RATE_BASE", dr1["LAND_RATE_BASE"]);
                        hpTRN_STOCK.Add("LAND_VAL_BASE", dr1["LAND_VAL_BASE"]);
                        hpTRN_STOCK.Add("STATUS_IND", 5);
                        hpTRN_STOCK.Add("DN_STATUS", 5);
                        StrQuery = Util.Update_Data("STR_TRN_PROD", hpTRN_STOCK, "STR_PROD_UID = '" + SqlText(dr1["STR_PROD_UID"].ToString().Trim()) + "'");
                        strResJson = objTrn.ExecuteQry(StrQuery);
                        if (strResJson == "0")
                        {
                            htResult.Add("RetVal", "0");
                            htResult.Add("MSG", "No Records in Update Receipt");
                            htResult.Add("OUTPUT", "FAILURE");
                            return htResult;
                        }

                    }
                }


                if (dtSTR_PROD_STOCK.Rows.Count > 0)
                {
                    foreach (DataRow dr1 in dtSTR_PROD_STOCK.Rows)
                    {
                        // Balance rows changed in this call (NU 1) and not marked NI 1 are updated
                        // by company, store and product. Rows with neither mark are left alone.
                        if (dr1["NU"].ToString().Trim() == "1" && dr1["NI"].ToString().Trim() != "1")
                        {
                            Hashtable query1 = new Hashtable();
                            query1.Add("STOCK_QTY", dr1["SQTY"]);
                            query1.Add("AVG_RATE", dr1["SAVGRATE"]);
                            query1.Add("STOCK_VAL", dr1["SVAL"]);
                            query1.Add("UPDATE_BY", vupdateby);
                            query1.Add("#UPDATE_DT", "GETDATE()");
                            StrQuery = Util.Update_Data("STR_PROD_STOCK", query1, "COMPANY_ID = '" + SqlText(CompID) + "'" +
                                            " AND STORE_ID='" + SqlText(dr1["STORE_ID"].ToString().Trim()) + "'" +
                                            " AND PROD_ID='" + SqlText(dr1["PROD_ID"].ToString().Trim()) + "'" +
                                            " ");
                            strResJson = objTrn.ExecuteQry(StrQuery);
                            if (strResJson == "0")
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "No Records in Update Receipt");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;
                            }

                        }

                        // Rows added during costing (NI 1) are inserted with their final quantity,
                        // value and average rate.
                        if (dr1["NI"].ToString().Trim() == "1")
                        {
                            Hashtable query1 = new Hashtable();
                            query1.Add("COMPANY_ID", CompID);
                            query1.Add("STORE_ID", dr1["STORE_ID"]);
                            query1.Add("PROD_ID", dr1["PROD_ID"]);
                            query1.Add("STOCK_QTY", dr1["SQTY"]);
                            query1.Add("AVG_RATE", dr1["SAVGRATE"]);
                            query1.Add("STOCK_VAL", dr1["SVAL"]);
                            query1.Add("UPDATE_BY", vupdateby);
                            query1.Add("#UPDATE_DT", "GETDATE()");

                            StrQuery = Util.Insert_Data("STR_PROD_STOCK", query1);
                            strResJson = objTrn.ExecuteQry(StrQuery);

                            if (strResJson == "0")
                            {
                                htResult.Add("RetVal", "0");
                                htResult.Add("MSG", "No Records in Update Receipt");
                                htResult.Add("OUTPUT", "FAILURE");
                                return htResult;

                            }
                        }
                    }
                }





                // Every write reported success. Nothing is committed here; committing is left to
                // the caller's transaction.
                htResult.Add("RetVal", "5");
                htResult.Add("MSG", "");
                htResult.Add("OUTPUT", "SUCCESS");
                return htResult;

            }
            catch (Exception)
            {
                // Any exception, such as a failed query, a bad conversion or an overflow, returns
                // RetVal "0" with an empty MSG. Writes already issued remain in the caller's
                // transaction.
                htResult.Add("RetVal", "0");
                htResult.Add("MSG", "");
                htResult.Add("OUTPUT", "FAILURE");
            }
             
            return htResult;
        }



        /// <summary>
        /// Stamps a service transaction as posted without touching stock. With RUNMODE "1" it runs
        /// four updates in turn: lines linked to the transaction, headers linked to it, its own
        /// lines and its own header. Each gets status 5 and the date and time passed in. The first
        /// update whose ExecuteQry result is "0" stops with RetVal "0". Any other RUNMODE returns
        /// an empty Hashtable.
        /// </summary>
        public Hashtable Sub_Str_Trn_Update_Service( DBConTrn objTrn, string STRTRNUID, string ASDT, string ASDTTM, string RUNMODE)
        {

            Hashtable htResult = new Hashtable();

            try
            {
                if (RUNMODE == "1")
                {
                    // ASDT arrives as yyyymmdd text and ASDTTM as the six-digit time; both are
                    // embedded as quoted literals.
                    StrQuery = "UPDATE A SET STATUS_IND=5,DN_STATUS=5,DN_STOCK_POST_DT='" + SqlText(ASDT) + "',DN_STOCK_POST_TM='" + SqlText(ASDTTM) + "' FROM " +
                           "STR_TRN_PROD A WHERE LNK_STR_TRN_UID='" + SqlText(STRTRNUID) + "'";


                    strResJson = objTrn.ExecuteQry(StrQuery);
                    if (strResJson == "0")
                    {
                        htResult.Add("RetVal", "0");
                        htResult.Add("MSG", "Update id is not valid");
                        htResult.Add("OUTPUT", "FAILURE");
                        return htResult; 
                    }

                    // Updates headers whose LNK_STR_TRN_UID points at this transaction.
                    StrQuery = "UPDATE A SET STATUS=5,STOCK_POST_DT='" + SqlText(ASDT) + "',STOCK_POST_TM='" + SqlText(ASDTTM) + "' FROM " +
                        "STR_TRN A " + "  where LNK_STR_TRN_UID= '" + SqlText(STRTRNUID) + "'";


                    strResJson = objTrn.ExecuteQry(StrQuery);
                    if (strResJson == "0")
                    {
                        htResult.Add("RetVal", "0");
                        htResult.Add("MSG", "Update id is not valid"); 
                        htResult.Add("OUTPUT", "FAILURE");
                        return htResult; 
                    }



                    StrQuery = "UPDATE A SET STATUS_IND=5,DN_STATUS=5, DN_STOCK_POST_DT='" + SqlText(ASDT) + "',DN_STOCK_POST_TM='" + SqlText(ASDTTM) + "' FROM " +
                            "STR_TRN_PROD A WHERE STR_TRN_UID='" + SqlText(STRTRNUID) + "'";


                    strResJson = objTrn.ExecuteQry(StrQuery);
                    if (strResJson == "0")
                    {
                        htResult.Add("RetVal", "0");
                        htResult.Add("MSG", "Update id is not valid");
                        htResult.Add("OUTPUT", "FAILURE");
                        return htResult; 
                    }


                    StrQuery = "UPDATE A SET STATUS=5,STOCK_POST_DT='" + SqlText(ASDT) + "',STOCK_POST_TM='" + SqlText(ASDTTM) + "' FROM " +
                            "STR_TRN A " + "  where STR_TRN_UID= '" + SqlText(STRTRNUID) + "'";


                    strResJson = objTrn.ExecuteQry(StrQuery);
                    if (strResJson == "0" )
                    {
                        htResult.Add("RetVal", "0");
                        htResult.Add("MSG", "Update id is not valid");
                        htResult.Add("OUTPUT", "FAILURE");
                        return htResult;
                    }

                    htResult.Add("RetVal", "5");
                    htResult.Add("MSG", "");
                    htResult.Add("OUTPUT", "SUCCESS");

                }
            }
            catch (Exception)
            {
                htResult.Add("RetVal", "0");
                htResult.Add("MSG", "Update id is not valid");
                htResult.Add("OUTPUT", "FAILURE");
            }
            // Reached after success, after an exception, or with an empty table when RUNMODE is
            // not "1".
            return htResult;
        }

        //********************* STOCK UPDATE FOR LAST ISSUE FIFO*********/

        public Hashtable Fn_Calc_Fifoamt(DBConTrn objTrn, DataTable FIFODT, string STORE_ID, string PROD_ID, decimal STK_QTY, string STOCK_DT, string STOCK_DTTM)
        {  
            //Function to return fifo rate .


            decimal vvstkqty;
            // Prices STK_QTY base units from the layers in FIFODT for one store and product, using
            // layers posted before STOCK_DT and STOCK_DTTM that still have unused quantity. Full
            // cover returns the total value as RateAmt with RetVal "5". A shortfall or an
            // exception returns RateAmt 0 with RetVal "0". OUTPUT reads "SUCCESS" on every path.
            decimal vfval;
            decimal vtqty;
            Hashtable htResult = new Hashtable();
            try
            {
                vvstkqty = STK_QTY;
                vfval = 0;
                vtqty = 0;
                // The sign is dropped, so a quantity of -4 is priced the same as 4.
                if (vvstkqty <= 0)
                {
                    vvstkqty = vvstkqty * -1;
                }
                vtqty = vvstkqty;

                // A zero quantity costs 0 and succeeds without reading FIFODT.
                if (vtqty == 0)
                {

                    htResult.Add("RateAmt", 0);
                    htResult.Add("RetVal", "5");
                    htResult.Add("MSG", "");
                    htResult.Add("OUTPUT", "SUCCESS");
                    return htResult;
                }
                DataTable dtq = new DataTable();
                if (FIFODT.Rows.Count > 0)
                {
                    // Candidate layers share the product and store and have QTY above USEDQTY.
                    // They must be posted on an earlier date, or on the same date with a smaller
                    // time. Same-date means an exact text match. Times are read with
                    // Convert.ToInt32, so "000042" is 42. Layers added at the current posting time
                    // do not qualify.
                    var dataRows = from r in FIFODT.AsEnumerable()
                                   where r["PROD_ID"].ToString().Trim() == PROD_ID
                                  && r["STORE_ID"].ToString().Trim() == STORE_ID
                                  && Convert.ToDecimal(r["QTY"]) > Convert.ToDecimal(r["USEDQTY"])
                                  && (Convert.ToDateTime(r["STOCK_POST_DT"]) < Convert.ToDateTime(STOCK_DT) || (r["STOCK_POST_DT"].ToString() == STOCK_DT && Convert.ToInt32(r["STOCK_POST_TM"]) < Convert.ToInt32(STOCK_DTTM)))
                                   select r;
                    // CopyToDataTable gives dtq copies of the matching rows, in FIFODT's order.
                    // The USEDQTY changes below are made on those copies.
                    if (dataRows.Any())
                        dtq = dataRows.CopyToDataTable();
                }

                if (dtq.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtq.Rows)
                    {
                        if (vtqty <= 0)
                        {
                            break;
                        }

                        // Layer balance is QTY minus USEDQTY.
                        Decimal Stk_Bal_qty = Convert.ToDecimal(dr["QTY"]) - Convert.ToDecimal(dr["USEDQTY"]);
                        if (Stk_Bal_qty >= vtqty)
                        {
                            // A layer that covers the rest contributes VAL / balance × remaining.
                            // Example: layers (10 units, 100) then (5 units, 60) with 12 wanted.
                            // The first is short, so all 100 is taken and 2 remain. The second
                            // covers them with 60 / 5 × 2 = 24, for a total of 124.
                            vfval = vfval + ((Convert.ToDecimal(dr["VAL"])) / Stk_Bal_qty * vtqty);
                            vtqty = 0;
                            dr["USEDQTY"] = Convert.ToDecimal(dr["USEDQTY"]) + Stk_Bal_qty;
                        }
                        else if (Stk_Bal_qty < vtqty)
                        {
                            // A layer smaller than what remains is taken whole: its full VAL is
                            // added and its balance subtracted from what remains.
                            vfval = vfval + Convert.ToDecimal(dr["VAL"]);
                            vtqty = vtqty - Stk_Bal_qty;
                            dr["USEDQTY"] = Convert.ToDecimal(dr["USEDQTY"]) + Stk_Bal_qty;
                        }

                    }

                }



                // A quantity left over means the layers ran out. StockPost_Trn_Update reports this
                // as "No Records in Receipt".
                if (vtqty > 0)
                {
                    htResult.Add("RateAmt", 0);
                    htResult.Add("RetVal", "0");
                    htResult.Add("MSG", "");
                    htResult.Add("OUTPUT", "SUCCESS");
                    return htResult;
                }
                if (vtqty == 0)
                {
                    htResult.Add("RateAmt", vfval);
                    htResult.Add("RetVal", "5");
                    htResult.Add("MSG", "");
                    htResult.Add("OUTPUT", "SUCCESS");
                    return htResult;
                }


            }
            catch (Exception)
            {
                // An exception, such as an unparsable date or time, returns RetVal "0" and RateAmt
                // 0.
                htResult.Add("RateAmt", 0);
                htResult.Add("RetVal", "0");
                htResult.Add("MSG", "");
                htResult.Add("OUTPUT", "SUCCESS");
            }

            return htResult;
        }

        /// <summary>
        /// Splits a tax-inclusive price into its included taxes. It collects the included taxes of
        /// TaxCode (or of its child codes) and of the ';'-separated OtherTaxList. It sums their
        /// effective percentages on the base price as inc_total. Each tax's amount is then its
        /// share of the targeted amounts divided by (100 + inc_total). Returns the tax table as
        /// trs1 with OUTPUT "SUCCESS", "IGNORE" when no included tax applies, and "FAILURE" on any
        /// exception.
        /// </summary>
        public Hashtable Compute_Prize_IncTax(string conString, string CompID, string VenOpt, string BasicAmt, string LDiscAmt,
                                            string TaxCode, string OtherTaxList)
        {
            Hashtable htResult = new Hashtable();
            int vctr = 0;

            string vptax = TaxCode;
            // Runs on its own connection built from conString, outside the posting transaction,
            // and keeps the DBCon in objCon.
            objCon = new DBCon(conString);
            try
            {
                // One row per included tax. sno counts rows as they are added. taxccid and taxcode
                // come from aagl0m0002 codes, and taxid and seqno from po_tax. taxtyind is 1 for
                // TaxCode entries and 2 for OtherTaxList entries. taxper holds the rate, and
                // pricetaxper, tax_amt and taxable_amt are computed.
                DataTable vgobjtax = new DataTable();
                DataRow drnew = null;

                vgobjtax.Columns.Add("sno");
                vgobjtax.Columns.Add("taxccid");   
                vgobjtax.Columns.Add("taxcode"); 
                vgobjtax.Columns.Add("taxid"); 
                vgobjtax.Columns.Add("taxtyind"); 
                vgobjtax.Columns.Add("taxper"); 
                vgobjtax.Columns.Add("pricetaxper"); 
                vgobjtax.Columns.Add("tax_amt");
                vgobjtax.Columns.Add("taxable_amt"); 
                vgobjtax.Columns.Add("seqno"); 
                 


                // Amounts by id that taxes can target. BAS holds BasicAmt, LD holds LDiscAmt, and
                // each computed tax adds a row under its taxid. Values are stored as text.
                DataTable vgobjamt = new DataTable();
                DataRow drnew1 = null;

                vgobjamt.Columns.Add("ttid");
                vgobjamt.Columns.Add("amt");

                 
                  /// ************ ADD BASIC ************/
                drnew1 = vgobjamt.NewRow();
                drnew1["ttid"] = "BAS";
                drnew1["amt"] = BasicAmt;
                vgobjamt.Rows.Add(drnew1);
  
                 /// ************ ADD LDISC ************/
                drnew1 = vgobjamt.NewRow();
                drnew1["ttid"] = "LD";
                drnew1["amt"] = LDiscAmt;
                vgobjamt.Rows.Add(drnew1); 
  
                // Company tax list, read below by column position: 0 compute_seq_no, 1
                // incl_in_price, 2 tax_id, 3 tax_per, 4 t_ind, 5 vdiscind (disc_ind, 0 when NULL).
                StrQuery = " select compute_seq_no,incl_in_price,tax_id,tax_per,t_ind,isnull(disc_ind,0) AS vdiscind from po_tax where company_id = '" + SqlText(CompID.Trim()) + "'";
                DataTable dt = objCon.GetDatatable(StrQuery);
                DataTable tsdtEx;

                if (vptax != "")
                {
                    StrQuery =
                        " select tax_cc_id,tax_per,isnull(parent_tax_cc_id,0) as parentaxid,tax_comp_ind from aagl0m0002 where company_id= '" + SqlText(CompID.Trim()) + "'"
                        +"and tax_cc_id='" + SqlText(vptax) + "' and incl_in_price=1 ";
                    // TaxCode counts only when its aagl0m0002 row has incl_in_price = 1.
                    tsdtEx = objCon.GetDatatable(StrQuery);

                    if (tsdtEx.Rows.Count > 0)
                    {
                        StrQuery =
                        " select count(*) from aagl0m0002 where company_id= '" + SqlText(CompID.Trim()) + "'"
                        +
                        "and parent_tax_cc_id='" + SqlText(vptax) + "' ";
                        string vtmpstr = objCon.Getstringvalue(StrQuery);

                        // A code with no children adds itself as one row. Its taxid and seqno come
                        // from the po_tax row whose t_ind equals its tax_comp_ind, and stay empty
                        // when none matches.
                        if (vtmpstr == "0")
                        {
                            int tmpVal = tsdtEx.Rows[0]["tax_cc_id"].ToString().Trim()!= "" ? Convert.ToInt32(tsdtEx.Rows[0]["tax_cc_id"].ToString()) : 0;

                            drnew = vgobjtax.NewRow();
                            vctr = vctr + 1;
                            drnew["sno"] = vctr;
                            drnew["taxccid"] = tmpVal;
                            drnew["taxcode"] = vptax;
                            drnew["taxtyind"] = 1;
                            drnew["taxper"] = tsdtEx.Rows[0]["tax_per"].ToString().Trim();
                            DataRow[] tsdtComp = dt.Select("t_ind='" + tsdtEx.Rows[0]["tax_comp_ind"].ToString().Trim() + "'") ;
                            if (tsdtComp.Length >0)
                            {
                                drnew["seqno"] = tsdtComp[0][0];
                                drnew["taxid"] = tsdtComp[0][2];
                            }
                            vgobjtax.Rows.Add(drnew);
                        }
                        else
                        {
                            
                            // A code with children adds one row per child, with taxcode holding
                            // the parent id; these children are read without the incl_in_price
                            // filter.
                            StrQuery = "select tax_cc_id,tax_per,parent_tax_cc_id,tax_comp_ind from aagl0m0002 where company_id='"+SqlText(CompID.Trim())+"' and parent_tax_cc_id='"+SqlText(vptax)+"' ";                                                                                
                            DataTable tsdtC = objCon.GetDatatable(StrQuery);
                            for (int ctrc = 0;  ctrc <= tsdtC.Rows.Count - 1;ctrc++)
                            {
                                int tmpVal = tsdtC.Rows[ctrc]["tax_cc_id"].ToString().Trim() != "" ? Convert.ToInt32(tsdtC.Rows[ctrc]["tax_cc_id"].ToString()) : 0;

                                drnew = vgobjtax.NewRow();
                                vctr = vctr + 1;
                                drnew["sno"] = vctr;
                                drnew["taxccid"] = tmpVal;
                                drnew["taxcode"] = (tsdtC.Rows[ctrc]["parent_tax_cc_id"].ToString().Trim() !="") ? tsdtC.Rows[ctrc]["parent_tax_cc_id"].ToString().Trim() :"0";
                                drnew["taxtyind"] = 1;
                                drnew["taxper"] = tsdtC.Rows[ctrc]["tax_per"].ToString().Trim();
                                DataRow[] tsdtComp = dt.Select("t_ind='" + tsdtC.Rows[ctrc]["tax_comp_ind"].ToString().Trim() + "'");
                                if (tsdtComp.Length>0)
                                {
                                    drnew["seqno"] = tsdtComp[0][0];
                                    drnew["taxid"] = tsdtComp[0][2];
                                }
                                vgobjtax.Rows.Add(drnew);
                            }

                        }

                    }
                }
                             

                 /// ************ ADD OTHER TAXES ***********/
                if (OtherTaxList.Trim() != "")
                {
                    // Each id in OtherTaxList, split on ';' and trimmed, is matched to po_tax by
                    // tax_id. It is added only when its incl_in_price is 1; ids not found are
                    // passed over. Example: "T1;T2" adds only T1 when T2 is not included in price.
                    char[] delimiter = { ';' };
                    string[] vgobjotax = OtherTaxList.Split(delimiter);
                    if (vgobjotax.Length > 0)
                    {
                        for (int ctr = 0;  vgobjotax.Length > ctr; ctr++)
                        {
                            DataRow[] tsdtOther = dt.Select("tax_id='" + vgobjotax[ctr].Trim() + "'");
                            if (tsdtOther.Length >0)
                            {
                                // A blank incl_in_price reads as 0, so the tax is not added.
                                int inclInPrice = tsdtOther[0][1].ToString().Trim() == "" ? 0 : Convert.ToInt32(tsdtOther[0][1]);
                                if (inclInPrice == 1)
                                {
                                    drnew = vgobjtax.NewRow();
                                    vctr = vctr + 1;
                                    drnew["sno"] = vctr;
                                    drnew["taxid"] = tsdtOther[0][2];
                                    drnew["taxper"] = tsdtOther[0][3];
                                    drnew["taxtyind"] = 2;
                                    drnew["seqno"] = tsdtOther[0][0];
                                    vgobjtax.Rows.Add(drnew);
                                }
                            }
                        }

                    }


                }

                
                decimal inc_total;
                decimal gtot;
                decimal tax_amt;

                //'****************
                //'Calculate Inclusive Taxes
                //'****************
                inc_total = 0;
                gtot = 0;
                 

                // With no included tax, the result is OUTPUT "IGNORE" with empty strings for the
                // table and total.
                if (vgobjtax.Rows.Count == 0)
                {
                    htResult.Add("trs1", "");
                    htResult.Add("tot_incl_per", "");
                    htResult.Add("OUTPUT", "IGNORE");
                    return htResult;

                }

                // First pass: inc_total sums each tax's percentage of the base price. The second
                // pass needs the full total before it computes any amount.
                for (int ctr = 0; vgobjtax.Rows.Count > ctr; ctr++)
                {

                    StrQuery = " select target_tax_id from po_tax_target where company_id= '" + SqlText(CompID.Trim()) + "'"
                                + "and tax_id= '" + SqlText(vgobjtax.Rows[ctr]["taxid"].ToString().Trim()) + "'"
                                + "  and target_tax_id<>'LD' ";
                    string taxt = objCon.Getstringvalue(StrQuery);

                    // A tax targeting BAS adds its own rate. Example: 10% on BAS adds 10 and
                    // stores 10 as pricetaxper.
                    if (taxt.Trim() =="BAS")
                    {
                        tax_amt = Convert.ToDecimal(vgobjtax.Rows[ctr]["taxper"].ToString().Trim() =="" ? "0" : vgobjtax.Rows[ctr]["taxper"].ToString().Trim());
                        inc_total = inc_total + tax_amt;

                        vgobjtax.Rows[ctr]["pricetaxper"] = tax_amt;                        
                    }
                    else
                    {
                        // A tax targeting another tax adds its rate × that tax's rate / 100.
                        // Example: 5% on a 10% tax adds 0.5, so with the 10% BAS tax inc_total is
                        // 10.5. A target missing from po_tax adds nothing.
                        DataRow[] tsdtTarget = dt.Select("tax_id='" + taxt.Trim() + "'");
                        if (tsdtTarget.Length>0 )
                        {
                            decimal gtotNew = Convert.ToDecimal(vgobjtax.Rows[ctr]["taxper"].ToString().Trim() != "" ? vgobjtax.Rows[ctr]["taxper"].ToString().Trim() : "0");
                            // dind is 0 when the target's t_ind is blank, and otherwise the
                            // target's vdiscind value; it decides where the target's rate is read
                            // from.
                            Double dind = tsdtTarget[0][4].ToString().Trim() == "" ? 0 : Convert.ToDouble(tsdtTarget[0][5]);
                            // Outside 1 to 16, the target's rate is its tax_per in po_tax.
                            if (!(dind >= 1) || !(dind <= 16))
                            {
                                decimal taxGtot = tsdtTarget[0][3].ToString().Trim() == "" ? 0 : Convert.ToDecimal(tsdtTarget[0][3]);           
                                gtot =  gtotNew * taxGtot / 100;
                                
                                inc_total = inc_total + gtot;
                                vgobjtax.Rows[ctr]["pricetaxper"] = gtot;

                            }
                            else if (dind >= 1 && dind <= 16)
                            {

                                // Inside 1 to 16, the rate is read from aagl0m0002 for this row's
                                // taxccid. The query also filters by the parent taxcode when the
                                // two differ, as they do for child codes.
                                if (vgobjtax.Rows[ctr]["taxccid"].ToString().Trim() == vgobjtax.Rows[ctr]["taxcode"].ToString().Trim())
                                {
                                    StrQuery = " select tax_per from aagl0m0002 where company_id='" + SqlText(CompID.Trim()) + "'" 
                                                +"and tax_cc_id='" + SqlText(vgobjtax.Rows[ctr]["taxccid"].ToString().Trim()) + "'";
                                }
                                else
                                {

                                    StrQuery = " select tax_per from aagl0m0002 where company_id='" + SqlText(CompID.Trim()) + "'"
                                                + "and tax_cc_id='" + SqlText(vgobjtax.Rows[ctr]["taxccid"].ToString().Trim())
                                                + "'  and  parent_tax_cc_id ='" + SqlText(vgobjtax.Rows[ctr]["taxcode"].ToString().Trim()) + "' ";
                                }

                                String TaxVal = objCon.Getstringvalue(StrQuery);

                                // A TaxVal that is not a number makes Convert.ToDecimal throw, and
                                // the whole call returns "FAILURE".
                                gtot = gtotNew * Convert.ToDecimal(TaxVal) / 100;
                                inc_total = inc_total + gtot;
                                vgobjtax.Rows[ctr]["pricetaxper"] = gtot;
                            }
                        }                        
                    }
                }

                
                // Rows are worked in table order. Each tax's amount on the price's scale (its base
                // times its rate) is added to vgobjamt, so a later row whose target is an earlier
                // tax finds that amount.
                for (int ctr = 0; vgobjtax.Rows.Count > ctr; ctr++)
                {
                    
                    // Unlike the first pass, this query keeps every target of the tax, LD
                    // included, and their vgobjamt amounts are summed.
                    StrQuery = " select target_tax_id from po_tax_target where company_id= '" + SqlText(CompID.Trim()) + "'"
                                + "  and tax_id= '" + SqlText(vgobjtax.Rows[ctr]["taxid"].ToString().Trim())
                                + "'  ";
                    DataTable tsTax = objCon.GetDatatable(StrQuery);

                    decimal final_taamt = 0;
                    for (int ctr1 = 0; tsTax.Rows.Count > ctr1; ctr1++)
                    {
                        int vmul = 1;
                        DataRow[] tsNeg = dt.Select("tax_id='" + tsTax.Rows[ctr1]["target_tax_id"].ToString() + "'");
                        if (tsNeg.Length >0)
                        {
                            // A target whose po_tax vdiscind is 1 counts negatively. Example: BAS
                            // 1100 and LD 110, with LD's vdiscind 1, give a targeted amount of
                            // 990.
                            int tmpVal = tsNeg[0][5].ToString().Trim() == "" ? 0 : Convert.ToInt32(tsNeg[0][5]);
                            if (tmpVal == 1)
                                vmul = -1;                            
                            
                        }

                        // A target with no vgobjamt row yet, such as a tax that comes later in
                        // table order, adds nothing.
                        DataRow[] tsbasic = vgobjamt.Select("ttid='" + tsTax.Rows[ctr1]["target_tax_id"].ToString().Trim() + "'");
                        if (tsbasic.Length > 0)
                        {
                            decimal vtaamt = tsbasic[0][1].ToString().Trim() == "" ? 0 : Convert.ToDecimal(tsbasic[0][1]);
                            final_taamt = final_taamt + (vtaamt * vmul);
                        }
                    }

                    decimal tax_per = Convert.ToDecimal(vgobjtax.Rows[ctr]["taxper"].ToString().Trim() == "" ? "0" : vgobjtax.Rows[ctr]["taxper"].ToString().Trim());                    
                    // Dividing by (100 + inc_total) gives the amount per percent of base price.
                    // Example: 1100 on BAS with inc_total 10 gives tax_amt 1100 / 110 × 10 = 100
                    // and taxable_amt 1000.
                    vgobjtax.Rows[ctr]["tax_amt"] = (final_taamt / (100 + inc_total)) * tax_per;                     
                    vgobjtax.Rows[ctr]["taxable_amt"] = (final_taamt / (100 + inc_total)) * 100;


                    drnew1 = vgobjamt.NewRow();  
                    drnew1["ttid"] = vgobjtax.Rows[ctr]["taxid"].ToString().Trim();
                    // Example: a 10% tax over a targeted 1100 stores "110" under its taxid.
                    drnew1["amt"] = (final_taamt * tax_per / 100).ToString();
                    vgobjamt.Rows.Add(drnew1);                 
                }

                // trs1 carries the whole tax table with its computed columns, and tot_incl_per
                // carries inc_total.
                htResult.Add("trs1", vgobjtax);
                htResult.Add("tot_incl_per", inc_total);
                htResult.Add("OUTPUT", "SUCCESS");
                return htResult;

            }
            catch (Exception)
            {
                // Any exception, including a failed query, returns "FAILURE" with empty strings in
                // place of the table and total.
                htResult.Add("trs1", "");
                htResult.Add("tot_incl_per", "");
                htResult.Add("OUTPUT", "FAILURE");
                return htResult;
            }
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a '...' SQL literal; null comes back
        /// as null. Example: A'B becomes A''B.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
