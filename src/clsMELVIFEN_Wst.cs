/*
 * Implements the web service operations on top of the base class. IniciaSesion checks the user and
 * password through a stored procedure and, when any row comes back, records a new GUID as the
 * session and returns it, or returns a message. InsertaDocumento and ActualizaParametros build an
 * EXEC of sp_MELVIFEN_Wst with operation 31 or 32 and four quoted arguments, run it through
 * GeneraSet and return the first row's ErrorDesc. The ds and resultado fields are shared by every
 * call on the same instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;

namespace FH_wsWMS
{
    public class clsMELVIFEN_Wst: clsMELVIFEN_ClaseBase
    {
        private string sUsuario{get;set;}
        private string sPassword { get; set; }
        private int ID_PersonaUsuario { get; set; }
        DataSet ds = new DataSet();
        ClsDataAccess oData = new ClsDataAccess();
        string resultado = "";

        /// <summary>
        /// Doubles each single quote so the value stays inside one T-SQL string literal, e.g. ab'c
        /// becomes ab''c; a null stays null and concatenates as an empty literal.
        /// </summary>
        private static string EscapaLiteral(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Returns the GUID on success or a message text; the session procedure's result set is not
        /// inspected, so only an exception changes the reply.
        /// </summary>
        public string IniciaSesion(string usuario, string password)
        {
            string lsUUID = "";
            
            sUsuario = usuario;
            sPassword = password;
            // validamos que exista el usuario
            if(ValidaUsuario())
            {
                lsUUID = System.Guid.NewGuid().ToString();
                try 
                {
                    // iniciamos sesion
                    oData.DataBase = "FH_ADS";
                    // The person parameter is added only when the ID is above zero; an ID of 15
                    // appends ",@ID_PersonaUsuario = 15".
                    oData.Sentencia = "EXEC sp_MELVIFEN_WsSesion @Wss_UUID = '" + lsUUID + "'" + (ID_PersonaUsuario>0? ",@ID_PersonaUsuario = " + ID_PersonaUsuario.ToString():"");
                    oData.GetData(ref ds);
                }
                catch (Exception)
                {
                    lsUUID = "No se pudo registrar el inicio de sesion";
                }

            }
            else
                lsUUID = "Usuario no registrado";

            return lsUUID;
        }

        /// <summary>
        /// Any returned row counts as a valid user; a missing or non-numeric ID_Persona is ignored
        /// and login still proceeds. GetData exceptions are not caught here and leave IniciaSesion
        /// before its try block.
        /// </summary>
        private bool ValidaUsuario()
        {
            bool lbo_Datos = false;

            oData.DataBase = "FH_ADS";
            oData.Sentencia = "EXEC sp_MELVIFEN_InicioSesionUsuario 0,'" + EscapaLiteral(sUsuario) + "','" + EscapaLiteral(sPassword) + "'";
            oData.GetData(ref ds);

            if (ds.Tables[0].Rows.Count>0)
            {
                try { ID_PersonaUsuario = int.Parse(ds.Tables[0].Rows[0]["ID_Persona"].ToString()); }
                catch { }
                lbo_Datos = true;

            }
            else
                lbo_Datos = false;

            return lbo_Datos;
        }


        public string InsertaDocumento(string GUID, string ID_Documento, string documento, string entidad)
        {
            BaseDeDatos = "FH_ADS";

            // Trim runs before the try, so a null argument throws out of the method rather than
            // becoming the reply text.
            Sentencia = "EXEC sp_MELVIFEN_Wst  @Wst = 31 , @Parametro_1 = '" + 
                EscapaLiteral(GUID.Trim()) + "', @Parametro_2 = '" + EscapaLiteral(ID_Documento.Trim()) + 
                "', @Parametro_3 = '"+ EscapaLiteral(documento.Trim()) + "', @Parametro_4 = '"+ 
                EscapaLiteral(entidad.Trim()) + "'";



            try
            {
                // Unless a transaction was begun on this object, this runs on its own connection.
                ds = GeneraSet();

                // Reads the first result table, unlike ExecConResultadoStd, which reads the last;
                // no result set at all throws and is reported through the catch.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    resultado = ds.Tables[0].Rows[0]["ErrorDesc"].ToString().Trim();
                }
                else 
                {
                    resultado = "Error al insertar documento";
                }
            }
            catch (Exception ex)
            {
                // The reply then holds the exception's type, message and stack trace rather than
                // an ErrorDesc.
                resultado = ex.ToString().Trim();
            }

            return resultado;
        }


        /// <summary>
        /// Follows the same build, run and reply steps as InsertaDocumento, with operation 32 and
        /// its own fixed message when no rows come back.
        /// </summary>
        public string ActualizaParametros(string GUID, string usuario, string password, string URL)
        {
            BaseDeDatos = "FH_ADS";

            Sentencia = "EXEC sp_MELVIFEN_Wst  @Wst = 32  , @Parametro_1 = '" + 
                EscapaLiteral(GUID.Trim()) + "', @Parametro_2 = '" + EscapaLiteral(usuario.Trim()) + 
                "', @Parametro_3 = '" + EscapaLiteral(password.Trim()) + "', @Parametro_4 = '" + 
                EscapaLiteral(URL.Trim()) + "'";



            try
            {
                ds = GeneraSet();

                if (ds.Tables[0].Rows.Count > 0)
                {
                    resultado = ds.Tables[0].Rows[0]["ErrorDesc"].ToString().Trim();
                }
                else
                {
                    resultado = "Error al actualizar usuario";
                }
            }
            catch (Exception ex)
            {
                resultado = ex.ToString().Trim();
            }

            return resultado;
        }
    }
}
