/*
 * Runs ClsMPCommFun's store date functions, ComMPCls.Compute_Prize_IncTax and the DBCon and
 * DBConTrn helpers against the database at strConn. JSON results are read through JObject and the
 * others from returned Hashtables. Each test keys its rows by the id fnCompany returns, or names a
 * table after it. The date tests share store A, which has an opening posted on 01/11/2026 and a
 * close to 31/10/2026. fnIssuedAndClosedCompany adds a later posted issue and a later close on top
 * of that.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using CommonMPCls.DAL;
using Newtonsoft.Json.Linq;
using Xunit;
using static CommonMPCls.Tests.TestDb;

namespace CommonMPCls.Tests
{
    public class CommonFunTests
    {
        /// <summary>
        /// The expected maximum date is the current time at UTC+5:30 (330 minutes ahead of UTC),
        /// written as dd/MM/yyyy, the form in which the date functions return dates.
        /// </summary>
        private static string fnToday()
        {
            return DateTime.UtcNow.AddMinutes(330).ToString("dd/MM/yyyy");
        }

        /// <summary>A company whose store A has an opening posted on 01/11/2026 and stock closed up to 31/10/2026.</summary>
        private static string fnClosedCompany()
        {
            string strComp = fnCompany();
            // The 10 and 50 are the opening's quantity and value; StockTests reads them back as
            // the store's stock and STOCK_VAL after this same pair of calls.
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));
            // The E_DT row is the store's month close, which the check test quotes back as "Store
            // Month Closed Upto 31/10/2026".
            fnScalar("INSERT INTO AASTRM0011 (COMPANY_ID, STORE_ID, E_DT) VALUES (@p0, @p1, '2026/10/31')", strComp, strComp + "A");
            return strComp;
        }

        [Fact]
        public void fnGetStrnTrndt_A_DefaultsToTheLastPostedDate_UpToTheCompanysToday()
        {
            string strComp = fnClosedCompany();
            Hashtable htParam = new Hashtable { { "COMPID", strComp } };

            // The default is the posted opening's 01/11, which is later than the 31/10 close.
            // Dates go in as yyyy/MM/dd and come back as dd/MM/yyyy.
            JObject jo = JObject.Parse(new ClsMPCommFun().fnGetStrnTrndt_A(htParam, strConn));

            Assert.Equal("01/11/2026", (string)jo["TRN_DT_A"]);
            Assert.Equal(fnToday(), (string)jo["TRN_DT_MAX"]);
        }

        [Fact]
        public void fnGetStockpostdt_A_DefaultsToTheLastPostedDate_WithTodayAsMaximum()
        {
            string strComp = fnClosedCompany();
            Hashtable htParam = new Hashtable { { "COMPID", strComp } };

            // The earliest allowed post date equals the default, so the opening's 01/11 is both
            // the suggested and the lowest stock post date.
            JObject jo = JObject.Parse(new ClsMPCommFun().fnGetStockpostdt_A(htParam, strConn));

            Assert.Equal("01/11/2026", (string)jo["STOCK_POST_DT_A"]);
            Assert.Equal("01/11/2026", (string)jo["STOCK_POST_DT_MIN"]);
            Assert.Equal(fnToday(), (string)jo["STOCK_POST_DT_MAX"]);
        }

        /// <summary>
        /// The transaction date is 05/11 in each case, so only the post date decides. 05/11 is
        /// after the 31/10 close and passes with chkid 0 and no text. 31/10 is on the close and is
        /// refused with the close date. 31/02 is not a real date and gives "Invalid Date".
        /// </summary>
        [Theory]
        [InlineData("05/11/2026", "0", "")]
        [InlineData("31/10/2026", "-1", "Store Month Closed Upto 31/10/2026")]
        [InlineData("31/02/2026", "-1", "Invalid Date")]
        public void fnStrtrndt_stockpostdt_chk_a_AcceptsAnOpenDate_AndRefusesClosedOrInvalidDates(string strPostDt, string strId, string strText)
        {
            string strComp = fnClosedCompany();
            // These keys are cased CompanyId and Storeid, unlike the COMPID of the default-date
            // calls. TrnDt is yyyy/MM/dd while StockPostDt is dd/MM/yyyy.
            Hashtable htParam = new Hashtable
            {
                { "CompanyId", strComp }, { "Storeid", strComp + "A" }, { "TrnDt", "2026/11/05" },
                { "StockPostDt", strPostDt }, { "BackDtEntry", "0" }
            };

            JObject jo = JObject.Parse(new ClsMPCommFun().fnStrtrndt_stockpostdt_chk_a(htParam, strConn));

            Assert.Equal(strId, (string)jo["chkid"]);
            Assert.Equal(strText, (string)jo["chktxt"]);
        }

        /// <summary>The closed company with an issue posted on 02/11/2026 and its stock closed up to 03/11/2026.</summary>
        private static string fnIssuedAndClosedCompany()
        {
            string strComp = fnClosedCompany();
            // STATUS 5 is the posted status, as StockTests asserts after a post. STOCK_POST_DT
            // 02/11 puts this issue after the opening's 01/11.
            fnScalar("INSERT INTO STR_TRN (COMPANY_ID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, STATUS, STOCK_POST_DT) VALUES (@p0, @p1, @p2, 'I', 5, '2026/11/02')",
                     strComp, "I-" + strComp, strComp + "A");
            fnScalar("INSERT INTO AASTRM0011 (COMPANY_ID, STORE_ID, E_DT) VALUES (@p0, @p1, '2026/11/03')", strComp, strComp + "A");
            return strComp;
        }

        [Fact]
        public void fnGetStrnTrndt_A_And_fnGetStockpostdt_A_DefaultToTheMonthClose_WhenItIsTheLatestOfThreeDates()
        {
            string strComp = fnIssuedAndClosedCompany();
            Hashtable htParam = new Hashtable { { "COMPID", strComp } };

            JObject joTrn = JObject.Parse(new ClsMPCommFun().fnGetStrnTrndt_A(htParam, strConn));
            JObject joPost = JObject.Parse(new ClsMPCommFun().fnGetStockpostdt_A(htParam, strConn));

            // Of the opening's 01/11, the issue's 02/11 and the second close's 03/11, the close is
            // latest, so both defaults and the minimum move to 03/11.
            Assert.Equal("03/11/2026", (string)joTrn["TRN_DT_A"]);
            Assert.Equal("03/11/2026", (string)joPost["STOCK_POST_DT_A"]);
            Assert.Equal("03/11/2026", (string)joPost["STOCK_POST_DT_MIN"]);
        }

        /// <summary>
        /// The post date 05/11 is after the 03/11 close, so the refusal checked here is a
        /// transaction date of 10/11 falling after it. TrnInd chooses "Issue" or "Receipt" in the
        /// message. With an empty post date the same company gets 0 and no text.
        /// </summary>
        [Theory]
        [InlineData("I", "2026/11/10", "05/11/2026", "-1", "Issue Date Should be <= Stock Post date")]
        [InlineData("R", "2026/11/10", "05/11/2026", "-1", "Receipt Date Should be <= Stock Post date")]
        [InlineData("I", "2026/11/05", "", "0", "")]
        public void fnStrtrndt_stockpostdt_chk_a_RefusesATrnDateAfterThePostDate_ByTheTrnIndicator_AndLeavesAnEmptyPostDateUnchecked(string strTrnInd, string strTrnDt, string strPostDt, string strId, string strText)
        {
            string strComp = fnIssuedAndClosedCompany();
            Hashtable htParam = new Hashtable
            {
                { "CompanyId", strComp }, { "Storeid", strComp + "A" }, { "TrnInd", strTrnInd }, { "TrnDt", strTrnDt },
                { "StockPostDt", strPostDt }, { "BackDtEntry", "0" }
            };

            JObject jo = JObject.Parse(new ClsMPCommFun().fnStrtrndt_stockpostdt_chk_a(htParam, strConn));

            Assert.Equal(strId, (string)jo["chkid"]);
            Assert.Equal(strText, (string)jo["chktxt"]);
        }

        [Fact]
        public void fnStrtrndt_stockpostdt_chk_a_ReportsFailure_WhenTheDatabaseCannotBeReached()
        {
            Hashtable htParam = new Hashtable
            {
                { "CompanyId", "C1" }, { "Storeid", "SA" }, { "TrnDt", "2026/11/05" }, { "StockPostDt", "05/11/2026" }, { "BackDtEntry", "0" }
            };
            // Port 1 on the loopback address with a two-second timeout gives a server that can't
            // be reached, while the other settings of strConn stay as they are.
            string strNoServer = new SqlConnectionStringBuilder(strConn) { DataSource = "127.0.0.1,1", ConnectTimeout = 2 }.ConnectionString;

            JObject jo = JObject.Parse(new ClsMPCommFun().fnStrtrndt_stockpostdt_chk_a(htParam, strNoServer));

            // The failure comes back as JSON with chkid -1 and some message, not as an exception
            // out of the call.
            Assert.Equal("-1", (string)jo["chkid"]);
            Assert.NotEqual("", (string)jo["chktxt"]);
        }

        [Fact]
        public void Compute_Prize_IncTax_SplitsTheTaxOutOfThePriceLessTheLineDiscount()
        {
            string strComp = fnCompany();
            // GST is 12.5% included in the price and targets BAS and LD. LD has T_IND 'D',
            // DISC_IND 1 and COMPUTE_SEQ_NO 0, ahead of GST's 1.
            fnScalar("INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, COMPUTE_SEQ_NO, INCL_IN_PRICE, TAX_PER, T_IND, DISC_IND) VALUES (@p0, 'GST', 1, 1, 12.5, 'G', 0)", strComp);
            fnScalar("INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, COMPUTE_SEQ_NO, INCL_IN_PRICE, TAX_PER, T_IND, DISC_IND) VALUES (@p0, 'LD', 0, 0, 0, 'D', 1)", strComp);
            fnScalar("INSERT INTO PO_TAX_TARGET (COMPANY_ID, TAX_ID, TARGET_TAX_ID) VALUES (@p0, 'GST', 'BAS')", strComp);
            fnScalar("INSERT INTO PO_TAX_TARGET (COMPANY_ID, TAX_ID, TARGET_TAX_ID) VALUES (@p0, 'GST', 'LD')", strComp);
            // TAX_CC_ID 7 matches the "7" passed to Compute_Prize_IncTax and carries the same
            // 12.5% included in price.
            fnScalar("INSERT INTO AAGL0M0002 (COMPANY_ID, TAX_CC_ID, TAX_PER, TAX_COMP_IND, INCL_IN_PRICE) VALUES (@p0, 7, 12.5, 'G', 1)", strComp);

            // Worked through: price 1000 less discount 100 leaves 900, which includes 12.5% tax.
            // So taxable = 900 / 1.125 = 800 and tax = 900 - 800 = 100.
            Hashtable ht = new ComMPCls().Compute_Prize_IncTax(strConn, strComp, "", "1000", "100", "7", "");

            Assert.Equal("SUCCESS", ht["OUTPUT"]);
            Assert.Equal(12.5m, Convert.ToDecimal(ht["tot_incl_per"]));
            DataRow dr = ((DataTable)ht["trs1"]).Rows[0];
            // Rounding to six places lets an amount that came out of a division compare equal to
            // the whole number expected.
            Assert.Equal(100m, Math.Round(Convert.ToDecimal(dr["tax_amt"]), 6));
            Assert.Equal(800m, Math.Round(Convert.ToDecimal(dr["taxable_amt"]), 6));
        }

        [Fact]
        public void Compute_Prize_IncTax_AddsATaxOnAnotherTax_AsItsPercentageOfThatTax()
        {
            string strComp = fnCompany();
            // VAT is 5% on the base and CESS is 10% on VAT, both included in the price, so the
            // total included rate is 5 + 10% of 5 = 5.5.
            fnScalar("INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, COMPUTE_SEQ_NO, INCL_IN_PRICE, TAX_PER, T_IND, DISC_IND) VALUES (@p0, 'VAT', 1, 1, 5, 'V', 0)", strComp);
            fnScalar("INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, COMPUTE_SEQ_NO, INCL_IN_PRICE, TAX_PER, T_IND, DISC_IND) VALUES (@p0, 'CESS', 2, 1, 10, 'C', 0)", strComp);
            fnScalar("INSERT INTO PO_TAX_TARGET (COMPANY_ID, TAX_ID, TARGET_TAX_ID) VALUES (@p0, 'VAT', 'BAS')", strComp);
            fnScalar("INSERT INTO PO_TAX_TARGET (COMPANY_ID, TAX_ID, TARGET_TAX_ID) VALUES (@p0, 'CESS', 'VAT')", strComp);
            fnScalar("INSERT INTO AAGL0M0002 (COMPANY_ID, TAX_CC_ID, TAX_PER, TAX_COMP_IND, INCL_IN_PRICE) VALUES (@p0, 5, 5, 'V', 1)", strComp);

            // Worked through: 1055 with no discount includes 5.5%, so base = 1055 / 1.055 = 1000
            // and VAT = 5% of 1000 = 50. CESS is then taxed on that 50 and comes to 10% of 50 = 5.
            Hashtable ht = new ComMPCls().Compute_Prize_IncTax(strConn, strComp, "", "1055", "0", "5", "CESS");

            Assert.Equal("SUCCESS", ht["OUTPUT"]);
            Assert.Equal(5.5m, Convert.ToDecimal(ht["tot_incl_per"]));
            DataRow dr = ((DataTable)ht["trs1"]).Select("taxid = 'CESS'")[0];
            Assert.Equal(5m, Math.Round(Convert.ToDecimal(dr["tax_amt"]), 6));
            Assert.Equal(50m, Math.Round(Convert.ToDecimal(dr["taxable_amt"]), 6));
        }

        [Fact]
        public void DBConTrn_RollbackLeavesNothing_CommitKeeps()
        {
            string strComp = fnCompany();
            // The rollback pass runs first, so the commit pass starts with no row for this company
            // and its in-transaction count of 1 still holds.
            foreach (bool blnCommit in new[] { false, true })
            {
                DBConTrn objTrn = new DBConTrn(strConn);
                objTrn.OpenConnection();
                objTrn.ExecuteQry("INSERT INTO AASTRM0011 (COMPANY_ID, STORE_ID, E_DT) VALUES ('" + strComp + "', 'S', '2026/10/31')");
                // The count inside the transaction sees the transaction's own uncommitted row.
                Assert.Equal(1, objTrn.GetIntVal("SELECT COUNT(*) FROM AASTRM0011 WHERE COMPANY_ID = '" + strComp + "'"));
                objTrn.CloseConnection(blnCommit);
                // A separate DBCon reads after the close, so it sees only what CloseConnection
                // kept: 0 after rollback and 1 after commit.
                Assert.Equal(blnCommit ? "1" : "0", new DBCon(strConn).Getstringvalue("SELECT COUNT(*) FROM AASTRM0011 WHERE COMPANY_ID = '" + strComp + "'"));
            }
        }

        [Fact]
        public void ExecProcedurebyte_And_UpdateProcedurebyte_StoreImages_ThatGetBytevalueReadsBack()
        {
            // The table is named after the company id, so each run of this test creates its own
            // table.
            string strTable = "IMG_" + fnCompany();
            new DBCon(strConn).UpdateValue("CREATE TABLE " + strTable + " (SITE_ID VARCHAR(20), STUDENT_ID VARCHAR(20), IMG_SNO INT, STUDENT_IMG IMAGE, DD_IND IMAGE)");
            byte[] bytImg = { 0x89, 0x50, 0x4E, 0x47, 0x00, 0xFF };
            // bytImg holds a zero and a 0xFF byte. bytDoc is 10000 bytes from a Random seeded with
            // 1, so its content is repeatable.
            byte[] bytDoc = new byte[10000];
            new Random(1).NextBytes(bytDoc);

            DBConTrn objTrn = new DBConTrn(strConn);
            objTrn.OpenConnection();
            Assert.Equal("1", objTrn.ExecProcedurebyte("INSERT INTO " + strTable + " (SITE_ID, STUDENT_ID, IMG_SNO, STUDENT_IMG) VALUES (@SITE_ID, @STUDENT_ID, @IMG_SNO, @STUDENT_IMG)", "S1", "G1", "1", bytImg));
            // The parameters @COMPANY_ID and @GUEST_ID take "S1" and "G1" and are compared with
            // SITE_ID and STUDENT_ID, so the update reaches the row inserted just above.
            Assert.Equal("1", objTrn.UpdateProcedurebyte("UPDATE " + strTable + " SET DD_IND = @DD_IND WHERE SITE_ID = @COMPANY_ID AND STUDENT_ID = @GUEST_ID", "S1", "G1", bytDoc, 1));
            // A null image is passed here, and GetBytevalue is expected to return null for it
            // below.
            Assert.Equal("1", objTrn.ExecProcedurebyte("INSERT INTO " + strTable + " (SITE_ID, STUDENT_ID, IMG_SNO, STUDENT_IMG) VALUES (@SITE_ID, @STUDENT_ID, @IMG_SNO, @STUDENT_IMG)", "S1", "G2", "2", null));
            // All three writes are committed together before a separate DBCon reads them back.
            objTrn.CloseConnection(true);

            DBCon objCon = new DBCon(strConn);
            Assert.Equal(bytImg, objCon.GetBytevalue("SELECT STUDENT_IMG FROM " + strTable + " WHERE IMG_SNO = 1"));
            Assert.Equal(bytDoc, objCon.GetBytevalue("SELECT DD_IND FROM " + strTable + " WHERE IMG_SNO = 1"));
            Assert.Null(objCon.GetBytevalue("SELECT STUDENT_IMG FROM " + strTable + " WHERE IMG_SNO = 2"));
        }
    }
}
