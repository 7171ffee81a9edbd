/*
 * Runs caller-supplied SQL text against SQL Server. Each call opens a fresh SqlConnection from the
 * stored connection string and closes it before returning, so no connection state is kept between
 * calls and they may come in any order. Read methods return the first column of the first row as
 * bytes, text or a decimal, or the whole result set as a DataTable. Write methods run one
 * ExecuteNonQuery inside a local transaction that commits on success and rolls back on failure.
 * They return the affected-row count as a string.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections;



namespace CommonMPCls.DAL
{
    public class DBCon
    {

        /// <summary>
        /// Set only by the constructor and never changed, so every call connects to the same
        /// database.
        /// </summary>
        string Connstr = string.Empty;
        public DBCon(string Connstring)
        {
            Connstr = Connstring;
        }
        /// <summary>
        /// Returns the first column of the first row as a byte array. SQL NULL maps to null. An
        /// empty result also maps to null, because ExecuteScalar then returns a null reference and
        /// casting that to byte[] gives null. A non-binary value makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public byte[] GetBytevalue(string Query)
        {
            byte[] Result;
            using (SqlConnection Con = new SqlConnection(Connstr))
            {

                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    Cmd.CommandText = Query;
                    object objResult = Cmd.ExecuteScalar();
                    Result = objResult == DBNull.Value ? null : (byte[])objResult;
                    Cmd.Dispose();
                    Con.Close();
                }
            }
            return Result;
        }
        /// <summary>
        /// Convert.ToString turns both SQL NULL and an empty result into "", so callers cannot tell
        /// these apart from an empty string column.
        /// </summary>
        public string Getstringvalue(string Query)
        {
            string Result = "";
            using (SqlConnection Con = new SqlConnection(Connstr))
            {

                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    Cmd.CommandText = Query;
                    Result = Convert.ToString(Cmd.ExecuteScalar());
                    Cmd.Dispose();
                    Con.Close();
                }
            }
            return Result;
        }

        /// <summary>
        /// Load consumes the whole reader. A query with no rows still yields a table with its
        /// columns defined and Rows.Count of 0.
        /// </summary>
        public DataTable GetDatatable(string Query)
        {
            DataTable Result = new DataTable();
            using (SqlConnection Con = new SqlConnection(Connstr))
            {

                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    Cmd.CommandText = Query;
                    SqlDataReader dr = Cmd.ExecuteReader();
                    Result.Load(dr);
                    Cmd.Dispose();
                    Con.Close();
                }

            }
            return Result;
        }
        /// <summary>
        /// SQL NULL leaves the result at 0. An empty result also gives 0, because ExecuteScalar
        /// returns null and Convert.ToDecimal(null) is 0.
        /// </summary>
        public decimal GetDecVal(string query)
        {
            try
            {
                decimal sri = 0;

                using (SqlConnection Con = new SqlConnection(Connstr))
                {

                    using (SqlCommand Cmd = new SqlCommand())
                    {
                        Con.Open();
                        Cmd.Connection = Con;
                        Cmd.CommandText = query;
                        if (Cmd.ExecuteScalar() != DBNull.Value) sri = Convert.ToDecimal(Cmd.ExecuteScalar());
                        Cmd.Dispose();
                        Con.Close();

                        return sri;
                    }

                }

            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception carrying only the original message, so they
                // cannot catch SqlException from this method.
                throw new Exception(ex.Message);
            }

        }
        /// <summary>
        /// Runs any non-query statement, not only inserts. On success the row count comes back as
        /// text, such as "3". On failure the transaction is rolled back and the exception's full
        /// text is returned instead of thrown, so callers must inspect the string to know which
        /// happened.
        /// </summary>
        public string InsertValue(String Query) // Execute Query
        {
            int result = 0;
             using (SqlConnection Con = new SqlConnection(Connstr))
            {
                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    SqlTransaction tran = Con.BeginTransaction();
                    Cmd.Transaction = tran;
                    try
                    {
                        Cmd.CommandText = Query;
                        result = Cmd.ExecuteNonQuery();
                        tran.Commit();
                        Cmd.Dispose();
                        Con.Close();
                    }
                    catch (Exception error)
                    {
                        tran.Rollback();
                        Cmd.Dispose();
                        Con.Close();
                        return error.ToString();
                    }
                }

            }

            return Convert.ToString(result); ;
        }
        /// <summary>
        /// Same contract as InsertValue: the affected-row count as text on success, or a rollback
        /// and the exception text on failure.
        /// </summary>
        public string DeleteValue(String Query) // Execute Query
        {
            int result = 0;
            using (SqlConnection Con = new SqlConnection(Connstr))
            {
                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    SqlTransaction tran = Con.BeginTransaction();
                    Cmd.Transaction = tran;
                    try
                    {
                        Cmd.CommandText = Query;
                        result = Cmd.ExecuteNonQuery();
                        tran.Commit();
                        Cmd.Dispose();
                        Con.Close();
                    }
                    catch (Exception error)
                    {
                        tran.Rollback();
                        Cmd.Dispose();
                        Con.Close();
                        return error.ToString();
                    }
                }

            }

            return Convert.ToString(result); ;
        }

        /// <summary>
        /// The statement is built by Util.Update_Data inside the try, so a failure while building
        /// it, such as an empty column key, also leads to rollback. Unlike InsertValue and
        /// DeleteValue, errors are rethrown after rollback rather than returned as text.
        /// </summary>
        public string UpdateValue(String tableNm, Hashtable hstable, String where)
        {
            int result = 0;
            string sqlquat = "";
            using (SqlConnection Con = new SqlConnection(Connstr))
            {
                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    SqlTransaction tran = Con.BeginTransaction(); 
                    Cmd.Transaction = tran;
                    try
                    {
                        sqlquat = Util.Update_Data(tableNm, hstable, where);
                        Cmd.CommandText = sqlquat;
                        result = Cmd.ExecuteNonQuery();
                        tran.Commit();
                        Cmd.Dispose();
                        Con.Close();
                    }
                    catch (Exception error)
                    {
                        tran.Rollback();
                        Cmd.Dispose();
                        Con.Close();
                        throw error;
                    }
                }

            }
            return Convert.ToString(result); ;
        }

        /// <summary>
        /// Raw-SQL overload with the same commit, or rollback-and-rethrow, behaviour as the
        /// Hashtable overload.
        /// </summary>
        public string UpdateValue(String sqlQry)
        {
            int result = 0;
            using (SqlConnection Con = new SqlConnection(Connstr))
            {
                using (SqlCommand Cmd = new SqlCommand())
                {
                    Con.Open();
                    Cmd.Connection = Con;
                    SqlTransaction tran = Con.BeginTransaction();
                    Cmd.Transaction = tran;
                    try
                    {
                        Cmd.CommandText = sqlQry;
                        result = Cmd.ExecuteNonQuery();
                        tran.Commit();
                        Cmd.Dispose();
                        Con.Close();
                    }
                    catch (Exception error)
                    {
                        tran.Rollback();
                        Cmd.Dispose();
                        Con.Close();
                        throw error;
                    }
                }

            }
            return Convert.ToString(result); ;
        }

    }
}
