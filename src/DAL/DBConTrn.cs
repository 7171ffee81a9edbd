/*
 * Groups several SQL statements into one unit of work over a single connection, transaction and
 * shared SqlCommand held in public fields. OpenConnection must run first: it opens the connection,
 * begins a ReadCommitted transaction and attaches both to cmd. After that, every query method only
 * sets cmd's text and executes it, so all work joins that transaction. CloseConnection(true)
 * commits and CloseConnection(false) rolls back; either way the transaction, command and
 * connection are then disposed. Only the two image methods clear cmd.Parameters, so parameters
 * they add stay attached for later calls on the same instance.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;


namespace CommonMPCls.DAL
{
    public class DBConTrn
    {

        // To access the DB
        public SqlConnection con;
        public SqlTransaction SqlTrans;
        /// <summary>
        /// One command per instance, reused by every method, so its text and parameters carry over
        /// from one call to the next.
        /// </summary>
        public SqlCommand cmd = new SqlCommand();
        public string Constr = "";

        /// <summary>
        /// Leaves Constr empty, so it must be assigned before OpenConnection is called.
        /// </summary>
        public DBConTrn()
        { }
        public DBConTrn(string ConnString)
        {
            this.Constr = ConnString;
        }


        public SqlConnection OpenConnection()
        {


            // Only a missing, closed or broken connection is replaced. If one is already open, it
            // is returned without starting a new transaction, so repeated calls join the current
            // unit of work.
            if (con == null || con.State == ConnectionState.Closed || con.State == ConnectionState.Broken)
            {
                try
                {
                    con = new SqlConnection(Constr);
                    con.Open();
                    SqlTrans = con.BeginTransaction(IsolationLevel.ReadCommitted);
                    cmd.Connection = con;
                    cmd.Transaction = SqlTrans;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            return con;
        }

        /// <summary>
        /// Does nothing if OpenConnection was never called. The flag chooses commit (true) or
        /// rollback (false).
        /// </summary>
        public void CloseConnection(bool flag)
        {
            if (con != null)
            {
                if (flag)
                    SqlTrans.Commit();
                else
                    SqlTrans.Rollback();
                SqlTrans.Dispose();
                cmd.Dispose();
                con.Close();

            }

        }

            

        public string ExecProcedurebyte(string Query, string strSiteId, string v_student_id, string MaxId, Byte[] studImg)
        {


            string result = "";
            try
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = Query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@SITE_ID", strSiteId);
                cmd.Parameters.AddWithValue("@STUDENT_ID", v_student_id);
                cmd.Parameters.AddWithValue("@IMG_SNO", MaxId);
                // A null image is sent as DBNull.Value and the type is fixed to Image, so the
                // column receives SQL NULL rather than a type inferred from the value.
                cmd.Parameters.AddWithValue("@STUDENT_IMG", studImg != null ? studImg : (object)DBNull.Value).SqlDbType = SqlDbType.Image;
                result = Convert.ToString(cmd.ExecuteNonQuery());

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
                
            }
            finally
            {
                cmd.CommandType = CommandType.Text;
            }
            return result;
        }

        public string UpdateProcedurebyte(string Query, string Compid, string GuestID, Byte[] studImg, int id)
        {


            string result = "";
            try
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = Query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@COMPANY_ID", Compid);
                cmd.Parameters.AddWithValue("@GUEST_ID", GuestID);
                if (id == 1)
                {
                    cmd.Parameters.AddWithValue("@DD_IND", studImg != null ? studImg : (object)DBNull.Value).SqlDbType = SqlDbType.Image;
                }
                else if (id == 2)
                {
                    cmd.Parameters.AddWithValue("@EE_IND", studImg != null ? studImg : (object)DBNull.Value).SqlDbType = SqlDbType.Image;

                }
                result = Convert.ToString(cmd.ExecuteNonQuery());

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);

            }
            finally
            {
                cmd.CommandType = CommandType.Text;
            }
            return result;
        }


        /// <summary>
        /// SQL NULL gives 0, and an empty result also gives 0, since Convert.ToDecimal(null) is 0.
        /// </summary>
        public decimal GetDecVal(string query)
        {
            try
            {
                decimal sri = 0;
                cmd.CommandText = query;
                if (cmd.ExecuteScalar() != DBNull.Value) sri = Convert.ToDecimal(cmd.ExecuteScalar());

                return sri;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally { }
        }
        /// <summary>
        /// Same NULL and empty-result handling as GetDecVal. A value outside the Int32 range makes
        /// Convert.ToInt32 throw OverflowException, which is rewrapped.
        /// </summary>
        public int GetIntVal(string query)
        {
            try
            {
                int Result = 0;
                cmd.CommandText = query;
                if (cmd.ExecuteScalar() != DBNull.Value) Result = Convert.ToInt32(cmd.ExecuteScalar());

                return Result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally { }
        }
        /// <summary>
        /// The adapter uses cmd and so runs inside its transaction. Each result set the query
        /// returns becomes one DataTable in the DataSet.
        /// </summary>
        public DataSet GetDataSet(string query)
        {
            try
            {

                cmd.CommandText = query;

                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally { }
        }
        /// <summary>
        /// Returns the first row, or null when there are no rows. A multi-row result is read fully,
        /// but only its first row is returned.
        /// </summary>
        public DataRow GetDataRow(string query)
        {
            try
            {


                cmd.CommandText = query;

                SqlDataReader dr = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(dr);
                // The reader must be closed before returning. Without multiple active result sets,
                // a SqlConnection allows only one open reader, and the next call reuses this
                // connection.
                dr.Dispose();

                if (dt.Rows.Count != 0)
                {

                    return dt.Rows[0];
                }
                else
                {


                    return null;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);


            }
            finally { }
        }
        public DataTable GetDataTable(string query)
        {
            try
            {
                cmd.CommandText = query;
                SqlDataReader dr = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(dr);
                dr.Dispose();

                return dt;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally { }
        }
        /// <summary>
        /// On failure the query text is appended straight after the message with no separator, so
        /// the error shows which statement failed.
        /// </summary>
        public string ExecuteQry(string query)
        {
            try
            {
                cmd.CommandText = query;
                return Convert.ToString(cmd.ExecuteNonQuery());
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + query);
            }
            finally { }
        }

        public string GetStringVal(string query)
        {
            try
            {
                string Result = "";
                cmd.CommandText = query;
                if (cmd.ExecuteScalar() != DBNull.Value) Result = Convert.ToString(cmd.ExecuteScalar());

                return Result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally { }
        }

        /// <summary>
        /// The scalar goes through a string first. NULL or no rows give "" and so 0, and "42" gives
        /// 42. Non-integer text such as "4.5" makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public int ExecuteScalar(string query)
        {
            try
            {

                cmd.CommandText = query;
                string res = Convert.ToString(cmd.ExecuteScalar());
                int result = res != "" ? Convert.ToInt32(res) : 0;
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally { }
        }

    }
}
