/*
 * Exposes three SOAP operations that each pass their string arguments straight to one
 * clsMELVIFEN_Wst held by the service object and return its string reply unchanged, so success and
 * failure can only be told apart by the text.
 */
using System.Web;
using System.Web.Services;

namespace FH_wsWMS
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class FH_wsWMS : System.Web.Services.WebService
    {
        /// <summary>
        /// Per service instance; its fields such as the cached DataSet live only as long as this
        /// object.
        /// </summary>
        clsMELVIFEN_Wst Wst = new clsMELVIFEN_Wst();

        [WebMethod]
        public string InicioSesion(string Usuario, string password)
        {
            return Wst.IniciaSesion(Usuario, password);
        }

        //alta de documento
        [WebMethod]
        public string Wst_31(string GUID, string ID_Documento, string documento, string entidad)
        {
            return Wst.InsertaDocumento(GUID, ID_Documento, documento, entidad);
        }

        //actualizacion de datos de usuario
        [WebMethod]
        public string Wst_32(string GUID, string usuario, string password, string URL)
        {
            return Wst.ActualizaParametros(GUID, usuario, password, URL);
        }
    }
}
