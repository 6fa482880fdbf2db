/*
 * Base for classes that run one statement at a time and keep the outcome in Resultado and
 * MensajeDeResultado. GeneraSet passes Sentencia and BaseDeDatos to a ClsDataAccess helper, using
 * the shared oConexion and oTran when a transaction is marked as started and a fresh connection
 * per call otherwise. The expected order for transactional work is BeginTransaction, one or more
 * GeneraSet or ExecConResultadoStd calls, then Commit or Rollback, then ConnectionClose. Errors go
 * through generaResultado, which replaces Resultado with a single Error/ErrorDesc row and throws
 * only when lanzarExcepciones is set.
 */
using System;
using System.Data;
using System.Configuration;

namespace FH_wsWMS
{
    public class clsMELVIFEN_ClaseBase
    {
        /// <summary>
        /// One helper serves every call; its Sentencia and DataBase are overwritten before each
        /// use.
        /// </summary>
        ClsDataAccess oDataAccess = new ClsDataAccess();

        /// <summary>
        /// oTran and oConexion are public; BeginTransaction only opens a new pair when both are
        /// null.
        /// </summary>
        public IDbTransaction oTran;

        private string _BaseDeDatos;
        public string BaseDeDatos
        {
            get { return this._BaseDeDatos; }
            set { this._BaseDeDatos = value; }
        }

        public IDbConnection oConexion;

        private string _Sentencia;
        public string Sentencia
        {
            get { return this._Sentencia; }
            set { this._Sentencia = value; }
        }

        private string _MensajeDeResultado;
        public string MensajeDeResultado
        {
            get { return this._MensajeDeResultado; }
            set { this._MensajeDeResultado = value; }
        }

        private DataSet _Resultado;
        public DataSet Resultado
        {
            get { return this._Resultado; }
            set { this._Resultado = value; }
        }

        /// <summary>
        /// All three of transaccionIniciada, oTran and oConexion are needed for the transactional
        /// path; otherwise the statement runs on its own connection outside any transaction. Either
        /// way the set is stored in Resultado as well as returned.
        /// </summary>
        protected DataSet GeneraSet()
        {
            DataSet oDataSet = new DataSet();
            
            if (transaccionIniciada && oTran != null && oConexion != null)
            {
                oDataAccess.Sentencia = Sentencia;
                oDataAccess.DataBase = BaseDeDatos;
                oDataSet = oDataAccess.GetData(oConexion, oTran);
            }
            else
            {
                oDataAccess.Sentencia = Sentencia;
                oDataAccess.DataBase = BaseDeDatos;
                oDataAccess.GetData(ref oDataSet);
            }
            Resultado = oDataSet;
            return oDataSet;
        }

        private bool _lanzarExcepciones;
        public bool lanzarExcepciones
        {
            get { return this._lanzarExcepciones; }
            set { this._lanzarExcepciones = value; }
        }

        private bool _transaccionIniciada;
        public bool transaccionIniciada
        {
            get { return this._transaccionIniciada; }
            set { this._transaccionIniciada = value; }
        }

        /// <summary>
        /// oConexion is closed but not set to null, so a later BeginTransaction on the same object
        /// returns false until oConexion is cleared.
        /// </summary>
        protected bool ConnectionClose()
        {
            bool lbo_Datos = false;
            if (oConexion != null && oConexion.State == ConnectionState.Open)
            {
                try
                {
                    oConexion.Close();
                }
                catch (Exception ex)
                {
                    generaResultado(1, ex.Message);
                    lbo_Datos = false;
                }
                lbo_Datos = true;
            }
            else
            {
                // A connection that is missing or not open records an error row and returns false.
                generaResultado(1, "La conexción no está abierta.");
                lbo_Datos = false;
            }
            return lbo_Datos;
        }

        protected bool Commit()
        {
            return EndTran(true);
        }

        protected bool Rollback()
        {
            return EndTran(false);
        }

        /// <summary>
        /// oTran is disposed and cleared but oConexion stays open and transaccionIniciada stays
        /// true, so later GeneraSet calls fall back to separate connections until ConnectionClose.
        /// </summary>
        private bool EndTran(bool isCommit)
        {
            bool lbo_Datos = false;
            if (transaccionIniciada && oTran != null && oConexion != null)
            {
                try
                {
                    if (isCommit)
                    {
                        oTran.Commit();
                    }
                    else
                    {
                        oTran.Rollback();
                    }
                    oTran.Dispose();
                    oTran = null;
                    lbo_Datos = true;
                }
                catch (Exception ex)
                {
                    generaResultado(1, ex.Message);
                }
            }
            else
            {
                generaResultado(1, "No se encontró ninguna transacción iniciada.");
                lbo_Datos = false;
            }
            return lbo_Datos;
        }

        /// <summary>
        /// When a connection or transaction already exists nothing is opened, no error is recorded,
        /// and transaccionIniciada is set to false, which stops GeneraSet and EndTran from using
        /// the existing transaction.
        /// </summary>
        protected bool BeginTransaction()
        {
            bool lbo_Datos = false;
            if (oTran == null && oConexion == null)
            {
                try
                {
                    // BaseDeDatos is the configuration key; there is no ChangeDatabase here, so
                    // the statements run in the connection string's default database.
                    oConexion = new System.Data.SqlClient.SqlConnection(ConfigurationManager.ConnectionStrings[BaseDeDatos].ConnectionString);
                    oConexion.Open();
                    oTran = oConexion.BeginTransaction();
                    lbo_Datos = true;
                }
                catch (Exception ex)
                {
                    generaResultado(1, ex.Message);
                    lbo_Datos = false;
                }
            }
            transaccionIniciada = lbo_Datos;
            return lbo_Datos;
        }

        /// <summary>
        /// Expects the last result table's first row to carry Error and ErrorDesc columns; for
        /// example Error 0 with ErrorDesc "OK " gives true and the message "OK". An empty result or
        /// a missing column throws, and the exception text is appended to the current message and
        /// recorded as an error row.
        /// </summary>
        protected bool ExecConResultadoStd()
        {
            bool lbo_Datos = false;
            try
            {
                GeneraSet();
                lbo_Datos = (!(Resultado == null) && (Resultado.Tables.Count > 0) && (Resultado.Tables[Resultado.Tables.Count - 1].Rows.Count > 0) && (Resultado.Tables[Resultado.Tables.Count - 1].Rows[0]["Error"].ToString()     == "0"));
                MensajeDeResultado = Resultado.Tables[Resultado.Tables.Count - 1].Rows[0]["ErrorDesc"].ToString().Trim();
            }
            catch (Exception ex)
            {
                MensajeDeResultado += ex.Message;
                generaResultado(1, MensajeDeResultado);
            }
            return lbo_Datos;
        }


        /// <summary>
        /// Replaces whatever Resultado held with a one-row table, so the data from the last query
        /// is lost once an error is recorded.
        /// </summary>
        protected void generaResultado(int Error, string ErrorDesc)
        {
            DataTable oTable = new DataTable();
            oTable.Columns.Add("Error", System.Type.GetType("System.Int32"));
            oTable.Columns.Add("ErrorDesc", System.Type.GetType("System.String"));
            DataRow oRow = oTable.NewRow();
            oRow["Error"] = Error;
            oRow["ErrorDesc"] = ErrorDesc;
            MensajeDeResultado = ErrorDesc;
            oTable.Rows.Add(oRow);
            DataSet oSet = new DataSet();
            oSet.Tables.Add(oTable);
            Resultado = oSet;
            if (Error > 0 && lanzarExcepciones) { throw new Exception(ErrorDesc); }
        }
    }
}
