using System.Web;
using System.Web.Services;

namespace FH_wsWMS
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class FH_wsWMS : System.Web.Services.WebService
    {
        clsMELVIFEN_Wst Wst = new clsMELVIFEN_Wst();

        [WebMethod]
        public string InicioSesion(string Usuario, string password)
        {
            string lsGUID = "";
            lsGUID = Wst.IniciaSesion(Usuario, password);

            return lsGUID;
        }

        //alta de documento
        [WebMethod]
        public string Wst_31(string GUID, string ID_Documento, string documento, string entidad)
        {
            string Resultado = "";

            Resultado = Wst.InsertaDocumento(GUID, ID_Documento, documento, entidad);
            return Resultado;
        }

        //actualizacion de datos de usuario
        [WebMethod]
        public string Wst_32(string GUID, string usuario, string password, string URL)
        {
            string Resultado = "";

            Resultado = Wst.ActualizaParametros(GUID, usuario, password, URL);

            return Resultado;
        }
    }
}
