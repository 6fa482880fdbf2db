/*
 * Runs the SQL text held in Sentencia against SQL Server, either as a scalar that returns an int
 * or as a query that fills a DataSet. The parameterless SQLExecute and GetData(ref) look up a
 * connection string in configuration by the DataBase name, open their own connection, switch to
 * that database and close it again. The overloads that take a connection use the caller's
 * connection and optional transaction and leave opening, closing and disposing to the caller.
 * Every method reads Sentencia and DataBase when it is called, so callers set both first.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

namespace FH_wsWMS
{
    public class ClsDataAccess
    {
        /// <summary>
        /// Overwritten on every self-contained call, so it only holds the string from the last
        /// lookup.
        /// </summary>
        private string connectionString = "";
        private string m_Sentencia = "";
        /// <summary>
        /// Serves as both the configuration connection-string key and the database name passed to
        /// ChangeDatabase.
        /// </summary>
        private string m_DataBase = "FH_ADS";
        /// <summary>
        /// Read only by GetData(ref), where it swaps in the "Docufy" connection string.
        /// </summary>
        private bool lbo_EsDocufy = false;

        public ClsDataAccess()
		{
		}

        /// <summary>
        /// ExecuteScalar returns the first column of the first row; when the batch returns no rows
        /// the result is null, and Convert.ToInt32 turns that into 0.
        /// </summary>
        public int SQLExecute(SqlConnection osqlCon, SqlTransaction oTran)
        {
            object result = null;
            using (System.Data.SqlClient.SqlCommand osqlCmd = new System.Data.SqlClient.SqlCommand(this.Sentencia, osqlCon, oTran))
            {
                osqlCmd.CommandTimeout = 61000;
                osqlCmd.CommandType = CommandType.Text;
                result = osqlCmd.ExecuteScalar();
            }
            return Convert.ToInt32(result);
        }
        
        /// <summary>
        /// The using block disposes the connection even when ExecuteScalar throws, so the explicit
        /// Close only runs on success.
        /// </summary>
        public int SQLExecute()
        {
            connectionString = ConfigurationManager.ConnectionStrings[DataBase].ConnectionString;
            object result =null;
            using (System.Data.SqlClient.SqlConnection osqlCon = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                osqlCon.Open();
                // Makes the statement run in DataBase whatever initial catalog the connection
                // string names.
                osqlCon.ChangeDatabase(DataBase);
                using (System.Data.SqlClient.SqlCommand osqlCmd = new System.Data.SqlClient.SqlCommand(this.Sentencia, osqlCon))
                {
                    osqlCmd.CommandTimeout = 61000;
                    osqlCmd.CommandType = CommandType.Text;
                    result = osqlCmd.ExecuteScalar();
                }
                osqlCon.Close();
            }
            return Convert.ToInt32(result);
        }
        
        /// <summary>
        /// Info is assigned only after Fill succeeds, so on an exception the caller's DataSet is
        /// left as it was; each result set becomes one table.
        /// </summary>
        public void GetData(ref DataSet Info)
        {
            connectionString = ConfigurationManager.ConnectionStrings[DataBase].ConnectionString;
            DataSet oDataSet = new DataSet();

            // The DataBase lookup above still runs first, so a missing DataBase key fails with a
            // null reference even when EsDocufy is true, and ChangeDatabase below still switches
            // to DataBase on the Docufy server.
            if(EsDocufy)
                connectionString = ConfigurationManager.ConnectionStrings["Docufy"].ConnectionString;

            using (System.Data.SqlClient.SqlConnection osqlCon = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                using (System.Data.SqlClient.SqlCommand osqlCmd = new System.Data.SqlClient.SqlCommand(this.Sentencia, osqlCon))
                {
                    osqlCon.Open();
                    osqlCon.ChangeDatabase(DataBase);
                    osqlCmd.CommandTimeout = 61000;
                    System.Data.SqlClient.SqlDataAdapter osqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter();
                    osqlCmd.CommandType = CommandType.Text;
                    osqlCmd.CommandText = this.Sentencia;
                    osqlDataAdapter.SelectCommand = osqlCmd;
                    osqlDataAdapter.Fill(oDataSet);
                }
                osqlCon.Close();
            }
            Info = oDataSet;
        }

        /// <summary>
        /// Fill opens a closed connection and closes it afterwards, but leaves an already open one
        /// open, which is how this overload joins an open transaction.
        /// </summary>
        public DataSet GetData(IDbConnection osqlCon, IDbTransaction oTran)
        {
            IDbCommand osqlCmd = new System.Data.SqlClient.SqlCommand();
            osqlCmd.CommandText = this.Sentencia;
            // The timeout is in seconds, so 7200 allows two hours.
            osqlCmd.CommandTimeout = 7200;
            osqlCmd.Connection = osqlCon;
            osqlCmd.Transaction = oTran;
            IDbDataAdapter osqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter();
            osqlDataAdapter.SelectCommand = osqlCmd;
            DataSet oDataSet = new DataSet();
            osqlDataAdapter.Fill(oDataSet);
            return oDataSet;
        }
        /// <summary>
        /// Same as the transactional overload but the command carries no transaction.
        /// </summary>
        public DataSet GetData(IDbConnection osqlCon)
        {
            IDbCommand osqlCmd = new System.Data.SqlClient.SqlCommand();
            osqlCmd.CommandText = this.Sentencia;
            osqlCmd.CommandTimeout = 7200;
            osqlCmd.Connection = osqlCon;
            IDbDataAdapter osqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter();
            osqlDataAdapter.SelectCommand = osqlCmd;
            DataSet oDataSet = new DataSet();
            osqlDataAdapter.Fill(oDataSet);
            return oDataSet;
        }

        public bool EsDocufy
        {
            get { return lbo_EsDocufy; }
            set { lbo_EsDocufy = value; }
        }

        public string Sentencia
        {
            get { return m_Sentencia; }
            set { m_Sentencia = value; }
        }

        public string DataBase
        {
            get { return m_DataBase; }
            set { m_DataBase = value; }
        }
        public static string urlInicioSesion = "";
    }
}
