/*
 * Runs the web service end to end and checks results both over SOAP and in the database. Each test
 * first puts a user with a unique name straight into the FH_ADS PostgreSQL database. It then calls
 * service methods with Call and checks both the returned text and, through Query, the rows the
 * call left behind. The service and the database must already be running, at the defaults below
 * unless FH_WSWMS_URL or FH_ADS_PG say otherwise.
 */
using System.Text;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace FH_wsWMS.Tests
{
    // Calls the service started by start.sh as its users do, SOAP over HTTP; the users it needs go into FH_ADS here.
    public class ServiceTests
    {
        static readonly string Url = Environment.GetEnvironmentVariable("FH_WSWMS_URL") ?? "http://127.0.0.1:8080/WebService1.asmx";
        static readonly string Database = Environment.GetEnvironmentVariable("FH_ADS_PG") ?? "Host=localhost;Database=FH_ADS;Username=fh_wswms;Password=fh_wswms";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Tns = "http://tempuri.org/";
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Builds the envelope with the method and each argument in the Tns namespace, posts it
        /// synchronously with the quoted SOAPAction header, and returns the text of the single
        /// methodResult element. Single throws if the reply holds none, as a SOAP fault would, or
        /// holds more than one.
        /// </summary>
        static string Call(string method, params (string Name, string Value)[] args)
        {
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Tns + method, args.Select(a => new XElement(Tns + a.Name, a.Value)))));
            var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml") };
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + method + "\"");
            var response = XDocument.Parse(Http.Send(request).Content.ReadAsStringAsync().Result);
            return response.Descendants(Tns + method + "Result").Single().Value;
        }

        /// <summary>
        /// Opens a fresh connection for each call and binds the values in order to $1, $2 and so
        /// on. It returns the first column of the first row, and count(*) arrives as a long, hence
        /// 1L and 0L in the asserts.
        /// </summary>
        static object Query(string sql, params object[] values)
        {
            using var connection = new NpgsqlConnection(Database);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
            return command.ExecuteScalar();
        }

        static string NewUser(string password)
        {
            // The "N" format gives 32 hex digits without dashes, so each test run works on users
            // no other run has touched.
            string user = "test_" + Guid.NewGuid().ToString("N");
            Query("INSERT INTO usuarios (usuario, password) VALUES ($1, $2)", user, password);
            return user;
        }

        static string Login(string user, string password) => Call("InicioSesion", ("Usuario", user), ("password", password));

        [Fact]
        public void InicioSesion_GivesTheGuidOfARecordedSession_OnlyForTheRightPassword()
        {
            string user = NewUser("clave");
            string guid = Login(user, "clave");
            Assert.True(Guid.TryParse(guid, out _), guid);
            // The join proves that the returned GUID was stored as a session of this very user,
            // not merely that some GUID came back.
            Assert.Equal(1L, Query("SELECT count(*) FROM ws_sesiones s JOIN usuarios u ON u.id_persona = s.id_personausuario WHERE s.wss_uuid = $1 AND u.usuario = $2", guid, user));
            Assert.Equal("Usuario no registrado", Login(user, "otra"));
        }

        [Fact]
        public void Wst_31_StoresTheDocumentForTheSessionUser_WithItsApostrophes()
        {
            string user = NewUser("clave");
            string id = Guid.NewGuid().ToString("N");
            Assert.Equal("Documento registrado", Call("Wst_31", ("GUID", Login(user, "clave")), ("ID_Documento", id), ("documento", "Factura d'Oro"), ("entidad", "O'Neill")));
            // The apostrophes must survive the whole path from SOAP to the stored row. Reading
            // user, document and entity joined with '|' checks all three in one scalar.
            Assert.Equal(user + "|Factura d'Oro|O'Neill", Query("SELECT u.usuario || '|' || d.documento || '|' || d.entidad FROM documentos d JOIN usuarios u USING (id_persona) WHERE d.id_documento = $1", id));
        }

        [Fact]
        public void Wst_31_WithAGuidThatNoSessionHolds_AnswersTheErrorAndStoresNothing()
        {
            string id = Guid.NewGuid().ToString("N");
            // A freshly generated GUID cannot belong to any session. The count afterwards shows
            // the rejected call wrote nothing under the new document id.
            Assert.Equal("Sesion no valida", Call("Wst_31", ("GUID", Guid.NewGuid().ToString()), ("ID_Documento", id), ("documento", "d"), ("entidad", "e")));
            Assert.Equal(0L, Query("SELECT count(*) FROM documentos WHERE id_documento = $1", id));
        }

        [Fact]
        public void Wst_32_ChangesTheUser_SoThatOnlyTheNewPasswordLogsIn()
        {
            // The new name is the old one plus "_2", so it stays unique. The checks below show
            // that login follows both the new name and the new password.
            string user = NewUser("vieja"), renamed = user + "_2";
            Assert.Equal("Usuario actualizado", Call("Wst_32", ("GUID", Login(user, "vieja")), ("usuario", renamed), ("password", "nueva"), ("URL", "http://127.0.0.1/fh")));
            Assert.True(Guid.TryParse(Login(renamed, "nueva"), out _));
            Assert.Equal("Usuario no registrado", Login(renamed, "vieja"));
            Assert.Equal("http://127.0.0.1/fh", Query("SELECT url FROM usuarios WHERE usuario = $1", renamed));
        }
    }
}
