namespace CommonFunction
{
    /// <summary>
    /// Takes out of free text the characters and words used for SQL injection.
    /// </summary>
    public class SQLInjection
    {
        private static readonly string[] strInjection = { "'", ";", "--", "/*", "*/" };

        public string RemoveSQLInjectionChar(string strText, ref string errMsg)
        {
            if (strText == null)
                return strText;
            foreach (string str in strInjection)
            {
                if (strText.Contains(str))
                {
                    strText = strText.Replace(str, "");
                    errMsg = errMsg + (errMsg == "" ? "Removed " : ", ") + str;
                }
            }
            return strText;
        }
    }
}
