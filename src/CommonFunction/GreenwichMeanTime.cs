/*
 * Reads a company's GMT offset from the database and turns it into T-SQL text rather than a value.
 * fnGetGMTTime fetches the offset as text. fnGetGMT checks that text and builds a DATEADD over
 * GETUTCDATE(), shaped by the wGMT value the caller picks.
 */
using System;
using System.Data.SqlClient;

namespace CommonFunction
{
    /// <summary>
    /// The company's local time: its offset from GMT in minutes (MST_COMPANY.GMT_OFFSET_MIN) and the
    /// T-SQL expressions for its "now" that callers put into their SQL unquoted.
    /// </summary>
    public class GreenwichMeanTime
    {
        public enum wGMT { GMT0, Date, Date1, date_time, THHMM, THHMMSS }

        public string fnGetGMTTime(string strCompanyId, string strConnString, string strMode)
        {
            using (SqlConnection Con = new SqlConnection(strConnString))
            {
                using (SqlCommand Cmd = new SqlCommand("SELECT GMT_OFFSET_MIN FROM MST_COMPANY WHERE COMPANY_ID = @COMPANY_ID", Con))
                {
                    Cmd.Parameters.AddWithValue("@COMPANY_ID", strCompanyId);
                    Con.Open();
                    // A missing company and a NULL offset both come back as "", which fnGetGMT
                    // then reports as not a number.
                    return Convert.ToString(Cmd.ExecuteScalar());
                }
            }
        }

        public string fnGetGMT(wGMT fnType, string strOffset, ref string Error)
        {
            int iOffset;
            if (!int.TryParse(strOffset, out iOffset))
            {
                Error = "GMT offset is not a number: " + strOffset;
                return "";
            }
            // An offset of 330 gives DATEADD(MINUTE, 330, GETUTCDATE()).
            string strNow = "DATEADD(MINUTE, " + iOffset + ", GETUTCDATE())";
            switch (fnType)
            {
                case wGMT.GMT0:
                case wGMT.Date1:
                    // Style 103 gives dd/mm/yyyy and style 111 gives yyyy/mm/dd.
                    return "CONVERT(VARCHAR, " + strNow + ", 103)";
                case wGMT.Date:
                    return "CONVERT(VARCHAR, " + strNow + ", 111)";
                case wGMT.THHMM:
                    // Style 121 gives yyyy-mm-dd hh:mi:ss.mmm, so the five characters from
                    // position 12 are HH:MM and the eight are HH:MM:SS.
                    return "SUBSTRING(CONVERT(VARCHAR, " + strNow + ", 121), 12, 5)";
                case wGMT.THHMMSS:
                    return "SUBSTRING(CONVERT(VARCHAR, " + strNow + ", 121), 12, 8)";
                default:
                    return strNow;
            }
        }
    }
}
