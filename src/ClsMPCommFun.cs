/*
 * Computes default and boundary dates for store transactions and checks a proposed stock posting
 * date against them, returning each result as a JSON object string built from a Hashtable. Each
 * public method opens a DBCon from the given connection string. It asks GreenwichMeanTime for a
 * SQL expression giving the company's current time and runs it to get the current date. It then
 * reads the latest posted date for records with recpt_issue_ind 'O', the latest posted date for
 * 'L'/'I' records, the latest e_dt in aastrm0011, and a c1_ind flag from str_store. The two date
 * getters pick the latest of the dates found, while the checker compares the caller's dates with
 * them and reports the first rule broken.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using CommonMPCls.DAL;


namespace CommonMPCls
{
    public class ClsMPCommFun
    {
        /// <summary>
        /// Replaced by a new connection at the start of each public method, so after a call it
        /// refers to the connection string last passed in.
        /// </summary>
        DBCon objCon = null;
        #region Common Functions
        /// <summary>
        /// Supplies the company's time setting and turns it into a SQL expression for the current
        /// date; its results land in glbalTm and GMTCurDt1.
        /// </summary>
        CommonFunction.GreenwichMeanTime clsGMT = new CommonFunction.GreenwichMeanTime();
        /// <summary>
        /// strResJson, mSql, GMTCurDt1 and glbalTm are overwritten by every public method, so the
        /// instance only ever holds values from the most recent call.
        /// </summary>
        string strResJson = string.Empty;
        private string mSql = "";
        /// <summary>
        /// Passed by ref to fnGetGMT on each call.
        /// </summary>
        private string Error = "";
        string GMTCurDt1 = "";
        string glbalTm = string.Empty;
        #endregion
        /// <summary>
        /// Returns JSON with TRN_DT_A (the default transaction date), TRN_DT_MIN (null on every
        /// path) and TRN_DT_MAX (the current date). Param keys COMPID, GsCat, Storeid and TrnInd
        /// are read, and a missing key becomes an empty string. Only the company id takes part in
        /// the queries.
        /// </summary>
        public string fnGetStrnTrndt_A(Hashtable Param, string connString)
        {
            objCon = new DBCon(connString);
            Hashtable htResponse = new Hashtable();
            string fnCompanyId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            string fnGsCat = Param["GsCat"] != null ? Param["GsCat"].ToString().Trim() : "";
            string fnStoreid = Param["Storeid"] != null ? Param["Storeid"].ToString().Trim() : "";
            string fnTrnInd = Param["TrnInd"] != null ? Param["TrnInd"].ToString().Trim() : "";
            DateTime dtISO;
            // Convert.ToDateTime(null) yields DateTime.MinValue, so a date whose query found
            // nothing stays at the earliest possible value.
            dtISO = Convert.ToDateTime(null);
            DateTime dtCLS;
            dtCLS = Convert.ToDateTime(null);
            DateTime dtMC;
            dtMC = Convert.ToDateTime(null);
            // Stays true only when none of the three dates was found; every branch below that
            // finds a date sets it false.
            bool blnValidMinDt = true;
            string fnDepdt = "";
            try
            {
                #region Store Trn Date Fetch
                // The returned GMT text is spliced into a SELECT, so it must be a SQL expression;
                // the query result becomes fnDepdt, the current date used as fallback and as
                // TRN_DT_MAX.
                glbalTm = clsGMT.fnGetGMTTime(fnCompanyId.Trim(), connString, "1");
                GMTCurDt1 = clsGMT.fnGetGMT(CommonFunction.GreenwichMeanTime.wGMT.GMT0, glbalTm.Trim(), ref Error);
                mSql = " SELECT " + GMTCurDt1 + " as CURDT1 ";
                fnDepdt = objCon.Getstringvalue(mSql);

                // Style 111 formats the date as yyyy/mm/dd, a year-first form that
                // Convert.ToDateTime then parses. top 1 with descending order takes the latest
                // record with status 5 and indicator 'O'.
                mSql = " select top 1 CONVERT(VARCHAR, stock_post_dt,111) AS dt from  str_trn where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "' and recpt_issue_ind='O' and status=5 order by stock_post_dt desc";
                string fnDT = objCon.Getstringvalue(mSql);
                // Latest posted (status 5) date among records with indicator 'L' or 'I'.
                mSql = " select top 1 CONVERT(VARCHAR, stock_post_dt,111) AS dt from  str_trn where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "' and status=5  and recpt_issue_ind in ('L','I')  order by stock_post_dt desc";
                string fnDT_CL = objCon.Getstringvalue(mSql);
                // Latest e_dt recorded in aastrm0011 for the company.
                mSql = " select top 1  CONVERT(VARCHAR, e_dt,111) AS dt  from aastrm0011 where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "'  order by e_dt desc ";
                string fnDT_MC = objCon.Getstringvalue(mSql);
                // c1_ind of the company's store with stock_ind 10. A value of '2' later makes the
                // current date the default regardless of the stored dates.
                mSql = " select top 1 c1_ind from str_store where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "'  and stock_ind=10 ";
                string fnDT_MC_CtrlInd = objCon.Getstringvalue(mSql);

                // An empty result leaves the DateTime at MinValue, so the branch tests below use
                // the strings, not the dates, to tell found from not found.
                if (fnDT != "")
                    dtISO = Convert.ToDateTime(fnDT);
                if (fnDT_CL != "")
                    dtCLS = Convert.ToDateTime(fnDT_CL);
                if (fnDT_MC != "")
                    dtMC = Convert.ToDateTime(fnDT_MC);

                DateTime dtMin = Convert.ToDateTime(null);
                string fnFinalMinDt = "";
                // Despite the variable name, every branch keeps the later of the compared dates.
                // For example, if the 'O' date is later than the 'L'/'I' date and that is later
                // than e_dt, the 'O' date is chosen. Only this three-date branch formats the
                // answer here; the others leave it in dtMin for formatting below.
                if (fnDT != "" && fnDT_CL != "" && fnDT_MC != "")
                {
                    if (dtISO > dtCLS)
                        dtMin = dtISO;
                    else
                        dtMin = dtCLS;
                    if (dtMin > dtMC)
                        fnFinalMinDt = dtMin.ToString("dd/MM/yyyy");
                    else
                        fnFinalMinDt = dtMC.ToString("dd/MM/yyyy");

                    blnValidMinDt = false;
                }
                else if (fnDT != "" && fnDT_CL != "")
                {
                    if (dtISO > dtCLS)
                        dtMin = dtISO;
                    else
                        dtMin = dtCLS;
                    blnValidMinDt = false;
                }
                else if (fnDT_CL != "" && fnDT_MC != "")
                {
                    if (dtMC > dtCLS)
                        dtMin = dtMC;
                    else
                        dtMin = dtCLS;
                    blnValidMinDt = false;
                }
                else if (fnDT != "" && fnDT_MC != "")
                {
                    if (dtMC > dtISO)
                        dtMin = dtMC;
                    else
                        dtMin = dtISO;
                    blnValidMinDt = false;
                }
                else if (fnDT != "")
                {
                    dtMin = dtISO;
                    blnValidMinDt = false;
                }
                else if (fnDT_CL != "")
                {
                    dtMin = dtCLS;
                    blnValidMinDt = false;
                }
                else if (fnDT_MC != "")
                {
                    dtMin = dtMC;
                    blnValidMinDt = false;
                }

                // With no dates found the result stays empty so the current date is used;
                // otherwise the chosen date is formatted as dd/MM/yyyy unless the three-date
                // branch already did it.
                if (blnValidMinDt == true)
                {
                    fnFinalMinDt = "";
                }
                else if (blnValidMinDt == false && fnFinalMinDt == "")
                {
                    fnFinalMinDt = dtMin.ToString("dd/MM/yyyy");
                }

                // Control flag '2' forces the current date. Otherwise the latest stored date wins,
                // falling back to the current date when none exists. The current date keeps
                // whatever format the SQL expression returned, while a stored date is in
                // dd/MM/yyyy.
                if (fnDT_MC_CtrlInd.Trim() == "2")
                    htResponse.Add("TRN_DT_A", fnDepdt);
                else
                    htResponse.Add("TRN_DT_A", fnFinalMinDt == "" ? fnDepdt : fnFinalMinDt);
                htResponse.Add("TRN_DT_MIN", null);
                htResponse.Add("TRN_DT_MAX", fnDepdt);
                // A Hashtable serializes to a JSON object keyed by the entry names; key order is
                // not fixed.
                strResJson = JsonConvert.SerializeObject(htResponse);
                #endregion
            }
            catch (Exception ex)
            {
                // On failure the current date is returned as TRN_DT_A if it was already fetched,
                // or an empty string if the failure came first; the exception is not passed to the
                // caller.
                htResponse.Add("TRN_DT_A", fnDepdt);
                htResponse.Add("TRN_DT_MIN", null);
                htResponse.Add("TRN_DT_MAX", null);
                strResJson = JsonConvert.SerializeObject(htResponse);
                string strErrMsg = Environment.NewLine + ex.ToString() + ex.InnerException + ex.Message + ex.Source + ex.StackTrace;
            }
            return strResJson;
        }

        /// <summary>
        /// Runs the same date selection as fnGetStrnTrndt_A and returns it under STOCK_POST_DT_A.
        /// STOCK_POST_DT_MIN is set to the chosen stored date, or to the current date if none was
        /// found, and STOCK_POST_DT_MAX is set to the current date.
        /// </summary>
        public string fnGetStockpostdt_A(Hashtable Param, string connString)
        {
            objCon = new DBCon(connString);
            Hashtable htResponse = new Hashtable();
            string fnCompanyId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            string fnGsCat = Param["GsCat"] != null ? Param["GsCat"].ToString().Trim() : "";
            string fnStoreid = Param["Storeid"] != null ? Param["Storeid"].ToString().Trim() : "";
            string fnTrnInd = Param["TrnInd"] != null ? Param["TrnInd"].ToString().Trim() : "";
            string fnstock_post_dt_max = Param["stock_post_dt_max"] != null ? Param["stock_post_dt_max"].ToString().Trim() : "";
            string fnstock_post_dt_min = Param["stock_post_dt_min"] != null ? Param["stock_post_dt_min"].ToString().Trim() : "";
            /*for min dt cal*/
            bool blnValidMinDt = true;
            DateTime dtISO;
            dtISO = Convert.ToDateTime(null);
            DateTime dtCLS;
            dtCLS = Convert.ToDateTime(null);
            DateTime dtMC;
            dtMC = Convert.ToDateTime(null);
            string fnDepdt = "";
            try
            {
                #region Stock post Date Fetch
                // Current date for the company through the same GMT0 expression as the
                // transaction-date method.
                glbalTm = clsGMT.fnGetGMTTime(fnCompanyId.Trim(), connString, "1");
                GMTCurDt1 = clsGMT.fnGetGMT(CommonFunction.GreenwichMeanTime.wGMT.GMT0, glbalTm.Trim(), ref Error);
                mSql = " SELECT " + GMTCurDt1 + " as CURDT1 ";
                fnDepdt = objCon.Getstringvalue(mSql);

                mSql = " select top 1 CONVERT(VARCHAR, stock_post_dt,111) AS dt from  str_trn where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "' and recpt_issue_ind='O' and status=5 order by stock_post_dt desc";
                string fnDT = objCon.Getstringvalue(mSql);
                mSql = " select top 1 CONVERT(VARCHAR, stock_post_dt,111) AS dt from  str_trn where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "' and status=5  and recpt_issue_ind in ('L','I')  order by stock_post_dt desc";
                string fnDT_CL = objCon.Getstringvalue(mSql);
                mSql = " select top 1  CONVERT(VARCHAR, e_dt,111) AS dt  from aastrm0011 where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "'  order by e_dt desc ";
                string fnDT_MC = objCon.Getstringvalue(mSql);
                mSql = " select top 1 c1_ind from str_store where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "'  and stock_ind=10 ";
                string fnDT_MC_CtrlInd = objCon.Getstringvalue(mSql);

                if (fnDT != "")
                    dtISO = Convert.ToDateTime(fnDT);
                if (fnDT_CL != "")
                    dtCLS = Convert.ToDateTime(fnDT_CL);
                if (fnDT_MC != "")
                    dtMC = Convert.ToDateTime(fnDT_MC);

                DateTime dtMin = Convert.ToDateTime(null);
                string fnFinalMinDt = "";
                // Uses the same branch order as fnGetStrnTrndt_A. The two methods pick the same
                // date for the same data only while these blocks stay identical.
                if (fnDT != "" && fnDT_CL != "" && fnDT_MC != "")
                {
                    if (dtISO > dtCLS)
                        dtMin = dtISO;
                    else
                        dtMin = dtCLS;
                    if (dtMin > dtMC)
                        fnFinalMinDt = dtMin.ToString("dd/MM/yyyy");
                    else
                        fnFinalMinDt = dtMC.ToString("dd/MM/yyyy");

                    blnValidMinDt = false;
                }
                else if (fnDT != "" && fnDT_CL != "")
                {
                    if (dtISO > dtCLS)
                        dtMin = dtISO;
                    else
                        dtMin = dtCLS;
                    blnValidMinDt = false;
                }
                else if (fnDT_CL != "" && fnDT_MC != "")
                {
                    if (dtMC > dtCLS)
                        dtMin = dtMC;
                    else
                        dtMin = dtCLS;
                    blnValidMinDt = false;
                }
                else if (fnDT != "" && fnDT_MC != "")
                {
                    if (dtMC > dtISO)
                        dtMin = dtMC;
                    else
                        dtMin = dtISO;
                    blnValidMinDt = false;
                }
                else if (fnDT != "")
                {
                    dtMin = dtISO;
                    blnValidMinDt = false;
                }
                else if (fnDT_CL != "")
                {
                    dtMin = dtCLS;
                    blnValidMinDt = false;
                }
                else if (fnDT_MC != "")
                {
                    dtMin = dtMC;
                    blnValidMinDt = false;
                }

                if (blnValidMinDt == true)
                {
                    fnFinalMinDt = "";
                }
                else if (blnValidMinDt == false && fnFinalMinDt == "")
                {
                    fnFinalMinDt = dtMin.ToString("dd/MM/yyyy");
                }

                // A control flag of '2' affects only STOCK_POST_DT_A, and STOCK_POST_DT_MIN still
                // reports the latest stored date. For example, with flag '2' and a stored date
                // earlier than today, A is today and MIN is the stored date.
                if (fnDT_MC_CtrlInd.Trim() == "2")
                    htResponse.Add("STOCK_POST_DT_A", fnDepdt);
                else
                    htResponse.Add("STOCK_POST_DT_A", fnFinalMinDt == "" ? fnDepdt : fnFinalMinDt);
                htResponse.Add("STOCK_POST_DT_MIN", (fnFinalMinDt == "") ? fnDepdt : fnFinalMinDt);
                htResponse.Add("STOCK_POST_DT_MAX", fnDepdt);
                strResJson = JsonConvert.SerializeObject(htResponse);
                #endregion
            }
            catch (Exception ex)
            {
                // Clear drops entries added before the failure, so the Adds below cannot hit
                // duplicate keys.
                htResponse.Clear();
                htResponse.Add("STOCK_POST_DT_A", fnDepdt);
                htResponse.Add("STOCK_POST_DT_MIN", null);
                htResponse.Add("STOCK_POST_DT_MAX", null);
                strResJson = JsonConvert.SerializeObject(htResponse);
                string strErrMsg = Environment.NewLine + ex.ToString() + ex.InnerException + ex.Message + ex.Source + ex.StackTrace;
            }
            return strResJson;
        }

        /// <summary>
        /// Validates a transaction date (TrnDt) and a stock post date (StockPostDt,
        /// day/month/year). Returns JSON with chkid '0' and empty chktxt when every rule passes, or
        /// chkid '-1' and a message for the first rule broken. Keys here are CompanyId, TrnDt,
        /// StockPostDt, BackDtEntry and TrnInd, unlike COMPID in the other methods. BackDtEntry '0'
        /// enables the checks against the 'L'/'I' date and the current date, and any other value
        /// skips them.
        /// </summary>
        public string fnStrtrndt_stockpostdt_chk_a(Hashtable Param, string connString)
        {
            objCon = new DBCon(connString);
            Hashtable htResponse = new Hashtable();
            string fnCompanyId = Param["CompanyId"] != null ? Param["CompanyId"].ToString().Trim() : "";
            string fnGsCat = Param["GsCat"] != null ? Param["GsCat"].ToString().Trim() : "";
            string fnStoreid = Param["Storeid"] != null ? Param["Storeid"].ToString().Trim() : "";
            string fnTrnInd = Param["TrnInd"] != null ? Param["TrnInd"].ToString().Trim() : "";
            string fnTrnDt = Param["TrnDt"] != null ? Param["TrnDt"].ToString().Trim() : "";
            string fnStockPostDt = Param["StockPostDt"] != null ? Param["StockPostDt"].ToString().Trim() : "";
            string fnBDate = Param["BackDtEntry"] != null ? Param["BackDtEntry"].ToString().Trim() : "";

            string fnDepdt = "";
            DateTime dtTrn, dtpostDt, dtISO, dtMC, dtCLS, dtCurr;
            // An empty TrnDt leaves dtTrn at MinValue, which is never later than a post date, so
            // the order check then passes.
            dtTrn = Convert.ToDateTime(null);
            dtpostDt = Convert.ToDateTime(null);
            dtISO = Convert.ToDateTime(null);
            dtMC = Convert.ToDateTime(null);
            dtCLS = Convert.ToDateTime(null);
            dtCurr = Convert.ToDateTime(null);
            try
            {
                #region validation
                // A DEF_DT_FORMAT of '1' makes messages show dates through fnConvertFormat as
                // MM/dd/yyyy; any other value keeps dd/MM/yyyy.
                mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + fnSqlSafe(fnCompanyId.Trim()) + "'";
                string fnDtFormat = objCon.Getstringvalue(mSql);
                glbalTm = clsGMT.fnGetGMTTime(fnCompanyId.Trim(), connString, "1");
                // Uses the Date mode of fnGetGMT rather than GMT0, and the result is parsed into
                // dtCurr for the future-date check.
                GMTCurDt1 = clsGMT.fnGetGMT(CommonFunction.GreenwichMeanTime.wGMT.Date, glbalTm.Trim(), ref Error);
                mSql = " SELECT " + GMTCurDt1 + " as CURDT1 ";
                fnDepdt = objCon.Getstringvalue(mSql);

                // Only this query is narrowed by store id when one is given; the 'L'/'I' and
                // aastrm0011 lookups are company-wide.
                mSql = " select top 1 CONVERT(VARCHAR, stock_post_dt,111) AS dt from  str_trn where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "' and recpt_issue_ind='O' and status=5 ";
                if (fnStoreid.Trim() != "")
                    mSql += " and STORE_ID in ('" + fnSqlSafe(fnStoreid.Trim()) + "') ";
                mSql += " order by stock_post_dt desc";
                string fnDtISO = objCon.Getstringvalue(mSql);
                mSql = " select top 1 CONVERT(VARCHAR, stock_post_dt,111) AS dt from  str_trn where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "' and status=5  and recpt_issue_ind in ('L','I')  order by stock_post_dt desc";
                string fnDtCLS = objCon.Getstringvalue(mSql);
                mSql = " select top 1  CONVERT(VARCHAR, e_dt,111) AS dt  from aastrm0011 where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "'  order by e_dt desc ";
                string fnDtMC = objCon.Getstringvalue(mSql);
                mSql = " select top 1 c1_ind from str_store where company_id='" + fnSqlSafe(fnCompanyId.Trim()) + "'  and stock_ind=10 ";
                string fnDtMC_CtrlInd = objCon.Getstringvalue(mSql);

                // A post date needs at least three '/' parts before fnConvertDtStDt indexes them,
                // and short-circuit evaluation checks the count first. The date is reordered to
                // year-first form, so 'DD/MM/YYYY' becomes 'YYYY/MM/DD', matching the style-111
                // stored dates. TrnDt is parsed as given, and an empty value skips its parse.
                if ((fnTrnDt != "" && !DateTime.TryParse(fnTrnDt, out dtTrn)) ||
                    (fnStockPostDt != "" && (fnStockPostDt.Split('/').Length < 3 || !DateTime.TryParse(fnConvertDtStDt(fnStockPostDt), out dtpostDt))))
                {
                    htResponse.Add("chkid", "-1");
                    htResponse.Add("chktxt", "Invalid Date");
                    strResJson = JsonConvert.SerializeObject(htResponse);
                    return strResJson;
                }
                if (fnDtISO != "")
                    dtISO = Convert.ToDateTime(fnDtISO);
                if (fnDtCLS != "")
                    dtCLS = Convert.ToDateTime(fnDtCLS);
                if (fnDtMC != "")
                    dtMC = Convert.ToDateTime(fnDtMC);
                if (fnDepdt != "")
                    dtCurr = Convert.ToDateTime(fnDepdt);

                // The transaction date may not be after the post date, but this rule applies only
                // when both the 'O' and 'L'/'I' dates exist and a post date was given. TrnInd
                // picks the wording, and an indicator other than I, R or L passes this rule with
                // no message.
                if (fnDtISO != "" && fnDtCLS != "" && fnStockPostDt != "")
                {
                    if (dtTrn > dtpostDt)
                    {
                        if (fnTrnInd == "I")
                        {
                            htResponse.Add("chkid", "-1");
                            htResponse.Add("chktxt", "Issue Date Should be <= Stock Post date");
                            strResJson = JsonConvert.SerializeObject(htResponse);
                            return strResJson;
                        }
                        else if (fnTrnInd == "R" || fnTrnInd == "L")
                        {
                            htResponse.Add("chkid", "-1");
                            htResponse.Add("chktxt", "Receipt Date Should be <= Stock Post date");
                            strResJson = JsonConvert.SerializeObject(htResponse);
                            return strResJson;
                        }
                    }
                }
                // A post date on or before the latest aastrm0011 e_dt is refused; an equal date
                // counts as closed.
                if (fnDtISO != "" && fnDtMC != "" && fnStockPostDt != "")
                {
                    if (dtpostDt <= dtMC)
                    {
                        htResponse.Add("chkid", "-1");
                        htResponse.Add("chktxt", "Store Month Closed Upto " + (fnDtFormat.Trim() == "1" ? fnConvertFormat(dtMC.ToString("dd/MM/yyyy")) : dtMC.ToString("dd/MM/yyyy")));
                        strResJson = JsonConvert.SerializeObject(htResponse);
                        return strResJson;
                    }
                }
                // A post date strictly earlier than the latest 'O' date is refused; an equal date
                // passes.
                if (fnDtISO != "" && fnStockPostDt != "")
                {
                    if (dtpostDt < dtISO)
                    {
                        htResponse.Add("chkid", "-1");
                        htResponse.Add("chktxt", "Post date should be <=" + (fnDtFormat.Trim() == "1" ? fnConvertFormat(dtISO.ToString("dd/MM/yyyy")) : dtISO.ToString("dd/MM/yyyy")));
                        strResJson = JsonConvert.SerializeObject(htResponse);
                        return strResJson;
                    }
                }
                // Compared with the latest 'L'/'I' date only when BackDtEntry is '0'; other values
                // let an earlier post date through.
                if (fnDtCLS != "" && fnStockPostDt != "")
                {
                    if (dtpostDt < dtCLS)
                    {
                        if (fnBDate == "0")
                        {
                            htResponse.Add("chkid", "-1");
                            htResponse.Add("chktxt", "Post date should be <= " + (fnDtFormat.Trim() == "1" ? fnConvertFormat(dtCLS.ToString("dd/MM/yyyy")) : dtCLS.ToString("dd/MM/yyyy")));
                            strResJson = JsonConvert.SerializeObject(htResponse);
                            return strResJson;
                        }
                    }
                }
                // When BackDtEntry is '0', a post date later than today, taken from the Date-mode
                // expression, is refused.
                if (fnStockPostDt != "" && fnDepdt != "")
                {
                    if (dtpostDt > dtCurr)
                    {
                        if (fnBDate == "0")
                        {
                            htResponse.Add("chkid", "-1");
                            htResponse.Add("chktxt", "Post date should be <= " + (fnDtFormat.Trim() == "1" ? fnConvertFormat(dtCurr.ToString("dd/MM/yyyy")) : dtCurr.ToString("dd/MM/yyyy")));
                            strResJson = JsonConvert.SerializeObject(htResponse);
                            return strResJson;
                        }
                    }
                }
                // Reached only when no earlier rule returned.
                htResponse.Add("chkid", "0");
                htResponse.Add("chktxt", "");
                strResJson = JsonConvert.SerializeObject(htResponse);
                return strResJson;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including a failed Convert.ToDateTime on a stored or current
                // date, is reported as a failed check with the exception message as its text.
                htResponse.Clear();
                htResponse.Add("chkid", "-1");
                htResponse.Add("chktxt", ex.Message);
                strResJson = JsonConvert.SerializeObject(htResponse);
                string strErrMsg = Environment.NewLine + ex.ToString() + ex.InnerException + ex.Message + ex.Source + ex.StackTrace;
                return strResJson;
            }
        }

        /// <summary>
        /// Reverses the order of the three '/'-separated parts, so 'DD/MM/YYYY' becomes
        /// 'YYYY/MM/DD'. Parts after the third are dropped, and fewer than three would throw, which
        /// is why the caller checks the count first. Empty input returns empty.
        /// </summary>
        private string fnConvertDtStDt(string dt)
        {
            string stTemp = string.Empty;

            if (dt != "")
            {
                string[] arrdt = dt.Split('/');
                stTemp = arrdt[2] + "/" + arrdt[1] + "/" + arrdt[0];
            }
            else
                stTemp = "";
            return stTemp.Trim();
        }

        /// <summary>
        /// Swaps the first two '/'-separated parts, turning dd/MM/yyyy text into MM/dd/yyyy for
        /// companies whose DEF_DT_FORMAT is '1'. Expects at least three parts and returns empty for
        /// empty input.
        /// </summary>
        private string fnConvertFormat(string dt)
        {
            string stTemp = string.Empty;

            if (dt != "")
            {
                string[] arrdt = dt.Split('/');
                stTemp = arrdt[1] + "/" + arrdt[0] + "/" + arrdt[2];
            }
            else
                stTemp = "";
            return stTemp.Trim();
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted literal in the
        /// concatenated SQL, so a'b becomes a''b. A null value gives an empty string.
        /// </summary>
        private string fnSqlSafe(string val)
        {
            if (val == null)
                return "";
            return val.Replace("'", "''");
        }
    }
}
