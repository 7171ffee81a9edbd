/*
 * Builds SQL statement text by concatenation and reads typed values out of DataRows. Insert_Data
 * and Update_Data take a Hashtable mapping column names to values. A key starting with "#" marks a
 * value written unquoted; other values are wrapped in single quotes, with embedded quotes doubled
 * by ReplaceQuote. Column order follows Hashtable enumeration, which is not insertion order.
 * selectQuery and deleteQuery splice the table and condition in verbatim, and the row helpers
 * substitute "", 0 or DateTime.MinValue for DBNull.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections;

using System.Data;
using System.Web;


namespace CommonMPCls.DAL
{
    /// <summary>
    /// This class helps to build the basic table add , table update
    /// </summary>
    public class Util
    {

        /// <summary>
        /// The first entry starts both lists without a leading comma; later entries prepend ",".
        /// For example, {"#AGE": 5, "NAME": "O'Neil"} on table T gives INSERT INTO T(AGE,NAME)
        /// VALUES (5,'O''Neil'), with the columns in whichever order the Hashtable yields. An empty
        /// Hashtable gives INSERT INTO T() VALUES ().
        /// </summary>
        public static String Insert_Data(String strTableName,
            Hashtable hTable)
        {
            String strColumnName = "";
            String strValue = "";
            String strColType = "";
            String strQry1 = "";
            String strQry2 = "";
            String strReturn = "";

            System.Text.StringBuilder strQry = new System.Text.StringBuilder();

            foreach (DictionaryEntry entry in hTable)
            {
                strColumnName = entry.Key.ToString();
                if (entry.Value != null)
                {
                    strValue = entry.Value.ToString();
                }
                else
                {
                    strValue = null;
                }
                // The first character decides quoting. An empty key makes Substring throw
                // ArgumentOutOfRangeException.
                strColType = strColumnName.Substring(0, 1);
                // Replace removes every "#" in the key, not only the leading marker, so a column
                // name cannot keep one.
                strColumnName = strColumnName.Replace("#", "");

                // An empty column list marks the first entry, so no comma is written.
                if (strQry2.Trim() == "")
                {
                    if (strColType.Trim() == "#")
                    {
                        // For "#" columns, both null and "" become NULL, since an unquoted empty
                        // value would leave an empty slot in the VALUES list.
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            strQry2 = strColumnName;
                            if (strValue == ("")) //Please dont modify this place
                                strValue = "";
                            strQry1 = strValue;
                        }
                        else
                        {
                            strQry2 = strColumnName;
                            strQry1 = "NULL";
                        }
                    }
                    else
                    {
                        // For quoted columns only null becomes NULL; "" is written as '' so an
                        // empty string is stored.
                        if (strValue != null)
                        {
                            strQry2 = strColumnName;
                            if (strValue == ("")) //Please dont modify this place
                                strValue = "";
                            strQry1 = "'" + ReplaceQuote(strValue) + "'";
                        }
                        else
                        {
                            strQry2 = strColumnName;
                            strQry1 = "NULL";
                        }

                    }
                }
                else
                {
                    if (strColType.Trim() == "#")
                    {
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            strQry2 = strQry2 + "," + strColumnName;
                            if (strValue == ("")) //Please dont modify this place
                                strValue = "";
                            // The value is spliced in raw, so it must already be valid SQL, such
                            // as 5 or GETDATE().
                            strQry1 = strQry1 + "," + strValue;
                        }
                        else
                        {
                            strQry2 = strQry2 + "," + strColumnName;
                            if (strValue == ("")) //Please dont modify this place
                                strValue = "";
                            strQry1 += ",NULL";
                        }
                    }
                    else
                    {
                        if (strValue != null)
                        {
                            strQry2 = strQry2 + "," + strColumnName;
                            if (strValue == ("")) //Please dont modify this place
                                strValue = "";
                            strQry1 = strQry1 + ",'" + ReplaceQuote(strValue) + "'";
                        }
                        else
                        {
                            strQry2 = strQry2 + "," + strColumnName;
                            if (strValue == ("")) //Please dont modify this place
                                strValue = "";
                            strQry1 += ",NULL";
                        }

                    }
                }

            }

            strQry.Append("INSERT INTO ");
            strQry.Append(strTableName);
            strQry.Append("(");
            strQry.Append(strQry2);
            strQry.Append(")");
            strQry.Append(" VALUES ");
            strQry.Append("(");
            strQry.Append(strQry1);
            strQry.Append(")");

            strReturn = strQry.ToString();

            return (strReturn);
        }

        /// <summary>
        /// Doubles each single quote so the text stays inside its SQL literal: it's becomes it''s.
        /// A null argument throws NullReferenceException; the callers here pass only non-null
        /// values.
        /// </summary>
        public static String ReplaceQuote(String strData)
        {
            return strData.Replace("'", "''");
        }


        /// <summary>
        /// Applies the same "#", quoting and null rules as Insert_Data to build the SET list, with
        /// the first entry detected by an empty list. For {"#QTY": 3, "NOTE": null} with condition
        /// ID=7 on table T, it yields UPDATE T SET QTY=3,NOTE= NULL WHERE ID=7, with column order
        /// possibly varying. The condition is appended verbatim. An empty condition leaves a bare
        /// WHERE that SQL Server rejects, and so does an empty Hashtable, which leaves an empty SET
        /// list.
        /// </summary>
        public static String Update_Data(String strTableName,
            Hashtable hTable,
            String strWhereCond)
        {


            String strColumnName = "";
            String strValue = "";
            String strColType = "";
            String strQry1 = "";
            String strQry2 = "";
            String strReturn = "";

            System.Text.StringBuilder strQry = new System.Text.StringBuilder();

            foreach (DictionaryEntry entry in hTable)
            {
                strColumnName = entry.Key.ToString();
                if (entry.Value != null)
                {
                    strValue = entry.Value.ToString();
                }
                else
                {
                    strValue = null;
                }
                strColType = strColumnName.Substring(0, 1);
                strColumnName = strColumnName.Replace("#", "");

                if (strQry1.Trim() == "")
                {
                    if (strColType.Trim() == "#")
                    {
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            strQry1 = strColumnName + "=" + strValue;
                        }
                        else
                        {
                            strQry1 = strColumnName + "=NULL";
                        }
                    }
                    else
                    {
                        if (strValue != null)
                        {
                            strQry1 = strColumnName + "= '" + ReplaceQuote(strValue) + "'";
                        }
                        else
                        {
                            strQry1 = strColumnName + "= NULL";
                        }

                    }
                }
                else
                {
                    if (strColType.Trim() == "#")
                    {
                        strQry2 = strQry2 + "," + strColumnName;
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            strQry1 = strQry1 + "," + strColumnName + "=" + strValue;
                        }
                        else
                        {
                            strQry1 = strQry1 + "," + strColumnName + "=NULL";
                        }
                    }
                    else
                    {
                        strQry2 = strQry2 + "," + strColumnName;
                        if (strValue != null)
                        {
                            strQry1 = strQry1 + "," + strColumnName + "= '" + ReplaceQuote(strValue) + "'";
                        }
                        else
                        {
                            strQry1 = strQry1 + "," + strColumnName + "= NULL";
                        }

                    }
                }

            }

            strQry.Append("UPDATE ");
            strQry.Append(strTableName);
            strQry.Append(" SET ");
            strQry.Append(strQry1);
            strQry.Append(" WHERE ");
            strQry.Append(strWhereCond);

            strReturn = strQry.ToString();

            return (strReturn);
        }
        /// <summary>
        /// To generate stars being red 
        /// </summary>
        /// <returns></returns>
        public static string Ast()
        {
            // Returns HTML for a red asterisk, coloured through a font tag.
            return "<span><font color=red>*</font></span>";
        }
        /// <summary>
        /// The table name and condition are concatenated unchanged, so the condition must be
        /// complete SQL such as ID=7.
        /// </summary>
        public static string selectQuery(string tblNM, string strWhere)
        {
            string query = "Select * from " + tblNM + " Where " + strWhere;


            return query;
        }

        /// <summary>
        /// Uses the same verbatim splicing as selectQuery, producing a DELETE for every row the
        /// condition matches.
        /// </summary>
        public static string deleteQuery(string tblNM, string strWhere)
        {
            string query = "DELETE FROM " + tblNM + " WHERE " + strWhere;
            return query;
        }

        public static string GetValue(DataRow row, string fieldName)
        {
            // DBNull gives "". Any other value is cast directly, so a non-string column such as an
            // int throws InvalidCastException.
            if (!DBNull.Value.Equals(row[fieldName])) return (string)row[fieldName]; else return "";
        }



        public static int GetDecValue(DataRow row, string fieldName)
        {
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4. DBNull gives 0.
            if (!DBNull.Value.Equals(row[fieldName])) return Convert.ToInt32(row[fieldName]); else return 0;
        }

        public static DateTime GetDateValue(DataRow row, string fieldName)
        {
            // DBNull gives DateTime.MinValue, so callers compare against that value to detect a
            // missing date.
            if (!DBNull.Value.Equals(row[fieldName])) return Convert.ToDateTime(row[fieldName]); else return DateTime.MinValue;
        }

        public static string getformatteddate(string str)
        {
            string strreturn;
            DateTime datetimevalue;
            datetimevalue = new DateTime();
            // Parses with the current culture's rules, so the same text can read differently under
            // another culture. Unparseable text throws FormatException.
            datetimevalue = Convert.ToDateTime(str);
            // In a custom format, "/" is the culture's date separator, so the output may show a
            // different separator under some cultures.
            strreturn = datetimevalue.ToString("MM/dd/yyyy");
            return strreturn;
        }


    }
}
