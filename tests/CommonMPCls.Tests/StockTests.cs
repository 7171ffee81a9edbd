/*
 * Checks stock posting and issue saving against the database through the TestDb helpers. fnOpening
 * and fnPost post openings and other transactions; fnSave saves issue JSON built by fnIssue;
 * fnStock, fnDec and fnScalar read balances and rows back. "5" in RetVal or RETURN marks success
 * and "0" a refusal, and 5 is also the posted STATUS. Store ids end in A, F or N: A charges issues
 * at the average rate, F at its oldest layer, and N gets no STR_PROD_STOCK row. The last test
 * calls Fn_Calc_Fifoamt on an in-memory DataTable alone.
 */
using System;
using System.Collections;
using System.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using static CommonMPCls.Tests.TestDb;

namespace CommonMPCls.Tests
{
    public class StockTests
    {
        [Fact]
        public void Str_Trn_Update_PostsAnOpening_ToTheStoreBalance()
        {
            string strComp = fnCompany();
            // fnOpening gives back the opening's STR_TRN_UID, which fnPost then posts.
            string strUid = fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50);

            Assert.Equal("5", fnPost(strComp, strUid)["RetVal"]);

            // 10 units for a value of 50 make a running average of 5 a unit, the rate the issue
            // tests below charge.
            Assert.Equal(10m, fnStock(strComp + "A"));
            Assert.Equal(50m, fnDec("SELECT STOCK_VAL FROM STR_PROD_STOCK WHERE STORE_ID = @p0", strComp + "A"));
            Assert.Equal(5m, fnDec("SELECT STATUS FROM STR_TRN WHERE STR_TRN_UID = @p0", strUid));
            // CONVERT style 111 writes the date as yyyy/mm/dd, so the line's stock post date
            // equals the opening's date.
            Assert.Equal("2026/11/01", fnScalar("SELECT CONVERT(VARCHAR, DN_STOCK_POST_DT, 111) FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", strUid));
        }

        [Fact]
        public void Str_Trn_Update_PostsAReceipt_FromItsLinkedQLines()
        {
            string strComp = fnCompany();
            // An 'L' header of type L1 whose one 'Q' line links to the header itself through
            // LNK_STR_TRN_UID, with LNKSEQNO 1.
            fnScalar("INSERT INTO STR_TRN (COMPANY_ID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, STR_TRN_SNO, BASE_STR_TRN_TY_ID, TRN_GS_CAT, TSDT) VALUES (@p0, @p1, @p2, 'L', 1, 'L1', 'G', '2026/11/03')",
                     strComp, "L-" + strComp, strComp + "A");
            fnScalar("INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_PROD_UID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, PROD_SNO, PROD_ID, UOM_CONV_FACTOR_BASE, RECPT_ISSUE_QTY, LAND_RATE_BASE, LAND_VAL_BASE, BASE_STR_TRN_TY_ID, LNKSEQNO, LNK_STR_TRN_UID) "
                     + "VALUES (@p0, @p1, @p1, @p2, 'Q', 1, 'P1', 12, 2, 60, 120, 'L1', '1', @p1)", strComp, "L-" + strComp, strComp + "A");

            // Worked through: 2 received at a conversion factor of 12 is 24 base units, and the
            // land value 120 over 24 units is an average rate of 5.
            Assert.Equal("5", fnPost(strComp, "L-" + strComp)["RetVal"]);

            Assert.Equal(24m, fnStock(strComp + "A"));
            Assert.Equal(5m, fnDec("SELECT AVG_RATE FROM STR_PROD_STOCK WHERE STORE_ID = @p0", strComp + "A"));
            Assert.Equal(5m, fnDec("SELECT STATUS_IND FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", "L-" + strComp));
        }

        [Fact]
        public void Str_Trn_Update_ServiceTransaction_IsStampedWithoutStock()
        {
            string strComp = fnCompany();
            // S- is a service issue (TRN_GS_CAT 'S') and SL- a second one linked to it. Only S- is
            // posted, yet the counts below expect both.
            foreach (string str in new[] { "S-", "SL-" })
            {
                fnScalar("INSERT INTO STR_TRN (COMPANY_ID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, TRN_GS_CAT, TSDT, LNK_STR_TRN_UID) VALUES (@p0, @p1, @p2, 'I', 'S', '2026/11/03', @p3)",
                         strComp, str + strComp, strComp + "A", str == "S-" ? null : "S-" + strComp);
                fnScalar("INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_PROD_UID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, PROD_ID, RECPT_ISSUE_QTY, LNK_STR_TRN_UID) VALUES (@p0, @p1, @p1, @p2, 'I', 'P1', 1, @p3)",
                         strComp, str + strComp, strComp + "A", str == "S-" ? null : "S-" + strComp);
            }

            Assert.Equal("5", fnPost(strComp, "S-" + strComp)["RetVal"]);

            // Both headers get status 5 and the transaction date 2026/11/03 as their stock post
            // date, and both lines get status 5, but store A gets no stock row.
            Assert.Equal(2m, fnDec("SELECT COUNT(*) FROM STR_TRN WHERE COMPANY_ID = @p0 AND STATUS = 5 AND CONVERT(VARCHAR, STOCK_POST_DT, 111) = '2026/11/03'", strComp));
            Assert.Equal(2m, fnDec("SELECT COUNT(*) FROM STR_TRN_PROD WHERE COMPANY_ID = @p0 AND STATUS_IND = 5", strComp));
            Assert.Equal(0m, fnDec("SELECT COUNT(*) FROM STR_PROD_STOCK WHERE STORE_ID = @p0", strComp + "A"));
        }

        [Fact]
        public void fnMatIssueSaveCom_SavesAnIssue_AndPostsItAtTheAverageRate()
        {
            string strComp = fnCompany();
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));

            // fnIssue builds issue JSON for store A, dated 10/11/2026 in dd/MM/yyyy, for 4 units.
            Hashtable ht = fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "4"));

            Assert.Equal("5", ht["RETURN"]);
            // DISPNO 1 is the first display number for this company and store.
            Assert.Equal(1L, Convert.ToInt64(ht["DISPNO"]));
            Assert.Equal(6m, fnStock(strComp + "A"));
            // 4 units at the average rate of 5 give a land value of 20. The issue's UID is built
            // as 1-I-store-company.
            Assert.Equal(20m, fnDec("SELECT LAND_VAL_BASE FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", "1-I-" + strComp + "A-" + strComp));
            Assert.Equal("U1", fnScalar("SELECT UPDATE_BY FROM STR_TRN WHERE STR_TRN_UID = @p0", "1-I-" + strComp + "A-" + strComp));
        }

        [Fact]
        public void fnMatIssueSaveCom_RefusesNegativeStock_AndLeavesNothing()
        {
            string strComp = fnCompany();
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));

            // 15 is more than the 10 in stock, so the save is refused with the item named. The
            // stock stays at 10 and no issue header is left behind.
            Hashtable ht = fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "15"));

            Assert.Equal("0", ht["RETURN"]);
            Assert.Equal("Negative Stock reached for Item:P1", ht["OUTPUT"]);
            Assert.Equal(10m, fnStock(strComp + "A"));
            Assert.Equal(0m, fnDec("SELECT COUNT(*) FROM STR_TRN WHERE COMPANY_ID = @p0 AND RECPT_ISSUE_IND = 'I'", strComp));
        }

        [Fact]
        public void fnMatIssueSaveCom_WithPostStock0_SavesWithoutPosting()
        {
            string strComp = fnCompany();
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));

            // The third argument "0" saves the issue without posting it, so the header keeps
            // STATUS 1 and the stock stays at 10.
            Assert.Equal("5", fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "4"), "0")["RETURN"]);

            Assert.Equal(10m, fnStock(strComp + "A"));
            Assert.Equal(1m, fnDec("SELECT STATUS FROM STR_TRN WHERE STR_TRN_UID = @p0", "1-I-" + strComp + "A-" + strComp));
        }

        [Fact]
        public void fnMatIssueSaveCom_Edit_ReversesTheOldQuantity_PostsTheNew_AndRefusesAStaleEdit()
        {
            string strComp = fnCompany();
            string strUid = "1-I-" + strComp + "A-" + strComp;
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));
            fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "4"));
            // Style 121 gives UPDATE_DT as yyyy-mm-dd hh:mi:ss.mmm. Passed back as the last-update
            // time, it lets the save tell a current edit from a stale one.
            string strDttm = (string)fnScalar("SELECT CONVERT(VARCHAR, UPDATE_DT, 121) FROM STR_TRN WHERE STR_TRN_UID = @p0", strUid);

            // Mode OPEN edits the saved issue: the old 4 go back (10) and the new 7 come out (3).
            // AASTRT0049 keeps the old quantity as change 1.
            Hashtable ht = fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "7", strMode: "OPEN", strUid: strUid, strLastBy: "U1", strLastDttm: strDttm));

            Assert.Equal("5", ht["RETURN"]);
            Assert.Equal(3m, fnStock(strComp + "A"));
            Assert.Equal(4m, fnDec("SELECT RECPT_ISSUE_QTY FROM AASTRT0049 WHERE STR_TRN_UID = @p0 AND CHANGE_SNO = 1", strUid));

            // The first edit changed UPDATE_DT, so this second edit with the old strDttm is stale
            // and is refused, leaving the stock at 3.
            ht = fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "2", strMode: "OPEN", strUid: strUid, strLastBy: "U1", strLastDttm: strDttm));

            Assert.Equal("0", ht["RETURN"]);
            Assert.Equal("Issue no:1 has ben modified by another user", ht["OUTPUT"]);
            Assert.Equal(3m, fnStock(strComp + "A"));
        }

        [Fact]
        public void fnMatIssueSaveCom_IssueAgainstARequest_UpdatesItsStatus_AndAnEditTakesTheIssueBack()
        {
            string strComp = fnCompany();
            string strUid = "1-I-" + strComp + "A-" + strComp;
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));
            // A request for 6 with nothing issued yet; STR_MR and STR_MR_PROD both start at status
            // 1.
            fnScalar("INSERT INTO STR_MR (MR_TRN_UID, STATUS) VALUES (@p0, 1)", "MR" + strComp);
            fnScalar("INSERT INTO STR_MR_PROD (MR_PROD_UID, MR_TRN_UID, REQ_QTY, ISSUE_QTY, STATUS_IND) VALUES (@p0, @p1, 6, 0, 1)", "MR" + strComp + "-1", "MR" + strComp);

            // Issuing 4 against the request records 4 issued and moves the request's STATUS from 1
            // to 2.
            Assert.Equal("5", fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "4", strMr: "MR" + strComp))["RETURN"]);

            Assert.Equal(4m, fnDec("SELECT ISSUE_QTY FROM STR_MR_PROD WHERE MR_TRN_UID = @p0", "MR" + strComp));
            Assert.Equal(2m, fnDec("SELECT STATUS FROM STR_MR WHERE MR_TRN_UID = @p0", "MR" + strComp));
            string strDttm = (string)fnScalar("SELECT CONVERT(VARCHAR, UPDATE_DT, 121) FROM STR_TRN WHERE STR_TRN_UID = @p0", strUid);

            // The edit passes no strMr, so the request loses the 4 it had: ISSUE_QTY goes back to
            // 0 and both statuses go back to 1.
            Assert.Equal("5", fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "3", strMode: "OPEN", strUid: strUid, strLastBy: "U1", strLastDttm: strDttm))["RETURN"]);

            Assert.Equal(0m, fnDec("SELECT ISSUE_QTY FROM STR_MR_PROD WHERE MR_TRN_UID = @p0", "MR" + strComp));
            Assert.Equal(1m, fnDec("SELECT STATUS_IND FROM STR_MR_PROD WHERE MR_TRN_UID = @p0", "MR" + strComp));
            Assert.Equal(1m, fnDec("SELECT STATUS FROM STR_MR WHERE MR_TRN_UID = @p0", "MR" + strComp));
        }

        [Fact]
        public void Str_Trn_Update_BackDatedPosting_RepricesTheLaterIssue()
        {
            string strComp = fnCompany();
            string strIssue = "1-I-" + strComp + "A-" + strComp;
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));
            fnSave(strComp, fnIssue(strComp + "A", "20/11/2026", "4"));

            // Worked through: the back-dated opening of 10 for 150 on 10/11 comes before the 20/11
            // issue, so the average by then is (50 + 150) / 20 = 10 a unit. The issue of 4 is
            // repriced to 40, leaving 16 units worth 200 - 40 = 160.
            Assert.Equal("5", fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/10", 10, 150))["RetVal"]);

            Assert.Equal(40m, fnDec("SELECT LAND_VAL_BASE FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", strIssue));
            Assert.Equal(16m, fnStock(strComp + "A"));
            Assert.Equal(160m, fnDec("SELECT STOCK_VAL FROM STR_PROD_STOCK WHERE STORE_ID = @p0", strComp + "A"));
        }

        [Fact]
        public void fnMatIssueSaveCom_FifoStore_IssuesFromTheOldestLayer()
        {
            string strComp = fnCompany();
            // Store F holds two layers: 10 for 50 (rate 5) from 01/11 and 10 for 80 (rate 8) from
            // 05/11.
            fnPost(strComp, fnOpening(strComp, strComp + "F", "2026/11/01", 10, 50));
            fnPost(strComp, fnOpening(strComp, strComp + "F", "2026/11/05", 10, 80));

            Assert.Equal("5", fnSave(strComp, fnIssue(strComp + "F", "20/11/2026", "4"))["RETURN"]);

            // The 4 units come from the older layer at rate 5, giving 20, and the store's value
            // drops from 130 to 110. The average rate of 6.5 would have given 26.
            Assert.Equal(20m, fnDec("SELECT LAND_VAL_BASE FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", "1-I-" + strComp + "F-" + strComp));
            Assert.Equal(5m, fnDec("SELECT LAND_RATE_BASE FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", "1-I-" + strComp + "F-" + strComp));
            Assert.Equal(110m, fnDec("SELECT STOCK_VAL FROM STR_PROD_STOCK WHERE STORE_ID = @p0", strComp + "F"));
        }

        [Fact]
        public void Str_Trn_Update_L3LineInAFifoStore_TakesTheLayersValue_AtItsRatePerUnit()
        {
            string strComp = fnCompany();
            fnPost(strComp, fnOpening(strComp, strComp + "F", "2026/11/01", 10, 50));
            // An L3 'Q' line of 4 units at factor 1, with no land rate or value given, so posting
            // must fill them in.
            fnScalar("INSERT INTO STR_TRN (COMPANY_ID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, STR_TRN_SNO, BASE_STR_TRN_TY_ID, TRN_GS_CAT, TSDT) VALUES (@p0, @p1, @p2, 'L', 1, 'L3', 'G', '2026/11/03')",
                     strComp, "L-" + strComp, strComp + "F");
            fnScalar("INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_PROD_UID, STR_TRN_UID, STORE_ID, RECPT_ISSUE_IND, PROD_SNO, PROD_ID, UOM_CONV_FACTOR_BASE, RECPT_ISSUE_QTY, BASE_STR_TRN_TY_ID, LNKSEQNO, LNK_STR_TRN_UID) "
                     + "VALUES (@p0, @p1, @p1, @p2, 'Q', 1, 'P1', 1, 4, 'L3', '1', @p1)", strComp, "L-" + strComp, strComp + "F");

            Assert.Equal("5", fnPost(strComp, "L-" + strComp)["RetVal"]);

            // The value is taken from the 01/11 layer, 4 of its 10 units worth 50, which is 20 at
            // 5 a unit.
            Assert.Equal(5m, fnDec("SELECT LAND_RATE_BASE FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", "L-" + strComp));
            Assert.Equal(20m, fnDec("SELECT LAND_VAL_BASE FROM STR_TRN_PROD WHERE STR_TRN_UID = @p0", "L-" + strComp));
        }

        [Fact]
        public void Str_Trn_Update_IssueLinkedToATransferReceipt_InARunningBalanceStore_TakesItsQuantityOnce()
        {
            string strComp = fnCompany();
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));
            // The I2 issue of 4 from A to N is saved without posting. Then N's STOCK_IND is set to
            // 1, and every STR_TRN header of the company is set back to status 0 before A's issue
            // is posted.
            fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "4", "I2", strComp + "N"), "0");
            fnScalar("UPDATE STR_STORE SET STOCK_IND = 1 WHERE STORE_ID = @p0", strComp + "N");
            fnScalar("UPDATE STR_TRN SET STATUS = 0 WHERE COMPANY_ID = @p0", strComp);

            Assert.Equal("5", fnPost(strComp, "1-I-" + strComp + "A-" + strComp)["RetVal"]);

            // With STOCK_IND 1, N keeps a balance, and after A's issue is posted that balance must
            // be 0.
            Assert.Equal(0m, fnStock(strComp + "N"));
        }

        [Fact]
        public void fnMatIssueSaveCom_TransferToAStockInd9Store_PostsTheReceiptAndTheDirectIssue()
        {
            string strComp = fnCompany();
            fnPost(strComp, fnOpening(strComp, strComp + "A", "2026/11/01", 10, 50));

            // The transfer also makes, in store N, a receipt 1-R-N and a direct issue 1-I-N, and
            // both are posted with status 5.
            Hashtable ht = fnSave(strComp, fnIssue(strComp + "A", "10/11/2026", "4", "I2", strComp + "N"));

            Assert.Equal("5", ht["RETURN"]);
            Assert.Equal(6m, fnStock(strComp + "A"));
            Assert.Equal(5m, fnDec("SELECT STATUS FROM STR_TRN WHERE STR_TRN_UID = @p0", "1-R-" + strComp + "N-" + strComp));
            Assert.Equal(5m, fnDec("SELECT STATUS FROM STR_TRN WHERE STR_TRN_UID = @p0", "1-I-" + strComp + "N-" + strComp));
            // N's receipt line is valued at the 4 units' cost in A, 4 × 5 = 20, yet N gets no
            // stock row.
            Assert.Equal(20m, fnDec("SELECT LAND_VAL_BASE FROM STR_TRN_PROD WHERE STR_PROD_UID = @p0", "1-1-R-" + strComp + "N-" + strComp));
            Assert.Equal(0m, fnDec("SELECT COUNT(*) FROM STR_PROD_STOCK WHERE STORE_ID = @p0", strComp + "N"));
        }

        [Fact]
        public void fnMatIssueSaveCom_LineTransfers_KeepEachStoresReceiptAndDirectIssueNumbers()
        {
            string strComp = fnCompany();
            // Starts N's receipt numbers at 5, so N's numbering differs from F's and a line given
            // the wrong store's numbers would not match its header.
            fnScalar("INSERT INTO STR_TRN_SNO (COMPANY_ID, STORE_ID, RECPT_ISSUE_IND, TRN_SNO, DISP_SNO) VALUES (@p0, @p1, 'R', 5, 5)", strComp, strComp + "N");
            JArray ja = JArray.Parse(fnIssue(strComp + "A", "10/11/2026", "1", "I2"));
            JArray jaItems = (JArray)ja[0]["ITEM_INFO"];
            // Four copies of the template line go alternately to N and F; the template itself is
            // removed after the loop.
            foreach (string str in new[] { "N", "F", "N", "F" })
            {
                JToken jt = jaItems[0].DeepClone();
                jt["LINE_TRANSFER_STORE"] = strComp + str;
                jaItems.Add(jt);
            }
            jaItems.RemoveAt(0);

            // Saved without posting, as in the earlier I2 test with store A.
            Assert.Equal("5", fnSave(strComp, ja.ToString(), "0")["RETURN"]);

            // Each counted line must carry its own header's STR_TRN_SNO and DISP_SRNO, with
            // DISP_SRNO above zero, and 10 such lines are expected for this company.
            Assert.Equal(10m, fnDec("SELECT COUNT(*) FROM STR_TRN_PROD P INNER JOIN STR_TRN T ON T.STR_TRN_UID = P.STR_TRN_UID WHERE P.COMPANY_ID = @p0 AND P.STR_TRN_SNO = T.STR_TRN_SNO AND P.DISP_SRNO = T.DISP_SRNO AND P.DISP_SRNO > 0", strComp));
        }

        [Fact]
        public void Fn_Calc_Fifoamt_ChargesTheOldestUnusedLayer_OfThisProductAndStoreOnly()
        {
            // Columns.Add without a type makes every column a string. Fn_Calc_Fifoamt gets null as
            // its first argument and this table as its layers.
            DataTable dt = new DataTable();
            foreach (string str in new[] { "STORE_ID", "PROD_ID", "STOCK_POST_DT", "STOCK_POST_TM", "QTY", "VAL", "USEDQTY" })
                dt.Columns.Add(str);
            // The first two rows are another product or another store and must not count. The
            // 01/11 P1 layer is fully used (USEDQTY 10), and the 02/11 and 03/11 layers hold 10
            // each, worth 50 and 80.
            dt.Rows.Add("S1", "P2", "2026/11/20", "000001", "10", "900", "0");
            dt.Rows.Add("S2", "P1", "2026/11/20", "000001", "10", "900", "0");
            dt.Rows.Add("S1", "P1", "2026/11/01", "000001", "10", "500", "10");
            dt.Rows.Add("S1", "P1", "2026/11/02", "000001", "10", "50", "0");
            dt.Rows.Add("S1", "P1", "2026/11/03", "000001", "10", "80", "0");

            // Worked through: 14 units take all 10 of the 02/11 layer (50) and 4 of the 03/11
            // layer, 4/10 × 80 = 32, giving 82.
            Hashtable ht = new ComMPCls().Fn_Calc_Fifoamt(null, dt, "S1", "P1", 14, "2026/11/20", "000002");

            Assert.Equal("5", ht["RetVal"]);
            Assert.Equal(50m + 32m, Convert.ToDecimal(ht["RateAmt"]));
            // 21 is more than the 20 unused units left, so the result is RetVal "0".
            Assert.Equal("0", new ComMPCls().Fn_Calc_Fifoamt(null, dt, "S1", "P1", 21, "2026/11/20", "000002")["RetVal"]);
        }
    }
}
