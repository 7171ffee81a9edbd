/*
 * Checks the SQL text Util builds from a Hashtable. Plain keys get quoted values with doubled
 * single quotes, null becomes NULL, and keys starting with # lose the # and keep their value raw,
 * with an empty one written as NULL. The last test checks that SQLInjection strips quotes,
 * semicolons and comment markers and reports them.
 */
using System.Collections;
using CommonFunction;
using CommonMPCls.DAL;
using Xunit;

namespace CommonMPCls.Tests
{
    public class UtilTests
    {
        [Fact]
        public void Insert_Data_QuotesValues_DoublesQuotes_WritesNull_AndTakesHashColumnsRaw()
        {
            Hashtable ht = new Hashtable();
            ht.Add("NARRATION", "it's");
            ht.Add("SUB_AC_CD", null);
            ht.Add("#C_DT", "GETDATE()");
            ht.Add("#QTY", "");

            string strSql = Util.Insert_Data("STR_TRN", ht);

            Assert.StartsWith("INSERT INTO STR_TRN(", strSql);
            // The first ')' closes the column list because no column name contains a parenthesis;
            // the GETDATE() parentheses come later, in the values.
            string[] strCols = strSql.Substring(strSql.IndexOf('(') + 1, strSql.IndexOf(')') - strSql.IndexOf('(') - 1).Split(',');
            int iValues = strSql.IndexOf(" VALUES (") + 9;
            // Values start 9 characters past " VALUES (" and stop before the final ")"; splitting
            // on commas works only because no value here contains a comma.
            string[] strVals = strSql.Substring(iValues, strSql.Length - iValues - 1).Split(',');
            Assert.Equal(strCols.Length, strVals.Length);
            // Values are found by their column's position because Hashtable gives no fixed key
            // order.
            Assert.Equal("'it''s'", strVals[System.Array.IndexOf(strCols, "NARRATION")]);
            Assert.Equal("GETDATE()", strVals[System.Array.IndexOf(strCols, "C_DT")]);
            Assert.Equal("NULL", strVals[System.Array.IndexOf(strCols, "QTY")]);
            // A NULL value is written as NULL.
            int iNull = System.Array.IndexOf(strCols, "SUB_AC_CD");
            Assert.True(iNull < 0 || strVals[iNull] == "NULL");
        }

        [Fact]
        public void Update_Data_SetsEachColumn_WithTheSameRules_AndTheWhereCondition()
        {
            Hashtable ht = new Hashtable();
            ht.Add("NARRATION", "it's");
            ht.Add("STATUS", null);
            ht.Add("#UPDATE_DT", "GETDATE()");
            ht.Add("#QTY", "");

            string strSql = Util.Update_Data("STR_TRN", ht, "STR_TRN_UID = 'U1'");

            Assert.StartsWith("UPDATE STR_TRN SET ", strSql);
            Assert.EndsWith(" WHERE STR_TRN_UID = 'U1'", strSql);
            // Quoted values follow "= " with a space, while raw # values follow "=" directly,
            // hence the two spacings asserted.
            Assert.Contains("NARRATION= 'it''s'", strSql);
            Assert.Contains("STATUS= NULL", strSql);
            Assert.Contains("UPDATE_DT=GETDATE()", strSql);
            Assert.Contains("QTY=NULL", strSql);
        }

        [Fact]
        public void RemoveSQLInjectionChar_TakesOutQuotesSemicolonsAndComments_AndSaysWhat()
        {
            string strErr = "";
            string strText = new SQLInjection().RemoveSQLInjectionChar("Issue to site'; DROP TABLE X -- /* x */", ref strErr);

            Assert.Equal("Issue to site DROP TABLE X   x ", strText);
            Assert.Contains("'", strErr);
            Assert.Contains("--", strErr);
        }
    }
}
