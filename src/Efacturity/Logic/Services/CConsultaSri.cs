using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Efacturity.Logic.Services
{
    /// <summary>La consulta de un RUC en el catastro del SRI (servicio en el ajuste SriConsultaRuc, con el RUC en ?ruc=).</summary>
    public class CConsultaSri
    {
        /// <summary>
        /// Errors go to the "AppDomainLog" logger.
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        public DatosPersonaSri GetRucSri(string ruc)
        {
            var url = ConfigurationManager.AppSettings["SriConsultaRuc"];
            // A missing setting is returned in Error instead of thrown, so callers check Error in
            // every case.
            if (string.IsNullOrEmpty(url)) return new DatosPersonaSri { Error = "La consulta de RUC del SRI no está configurada." };
            try
            {
                // UTF-8 keeps the accented characters in names and addresses intact.
                using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // The RUC is URL-escaped. Fields the JSON leaves out keep the defaults set in
                    // DatosPersonaSri.
                    return new JavaScriptSerializer().Deserialize<DatosPersonaSri>(cliente.DownloadString(url + "?ruc=" + Uri.EscapeDataString(ruc)));
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound && ex.Response.ContentType.Contains("json"))
            {
                // Un RUC que el SRI no tiene: su respuesta (JSON) trae el mensaje en Error; otro "no encontrado" es un error de la consulta.
                using (var lector = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer().Deserialize<DatosPersonaSri>(lector.ReadToEnd());
            }
            catch (Exception ex)
            {
                // Only the log keeps the exception message. The caller gets a fixed text.
                _logger.Error("CONSULTA RUC SRI: " + ex.Message);
                return new DatosPersonaSri { Error = "No se pudo consultar el RUC en el SRI." };
            }
        }
    }

    /// <summary>Un contribuyente según el SRI; los datos que el SRI no da quedan vacíos.</summary>
    public class DatosPersonaSri
    {
        /// <summary>
        /// Text fields start as "" so that a field absent from the response is not null.
        /// </summary>
        public string numeroRuc { get; set; } = "";
        public string razonSocial { get; set; } = "";
        public string nombreComercial { get; set; } = "";
        public string estadoPersonaNatural { get; set; } = "";
        public string estadoSociedad { get; set; } = "";
        public string claseContribuyente { get; set; } = "";
        public string obligado { get; set; } = "";
        public string actividadContribuyente { get; set; } = "";
        public string personaSociedad { get; set; } = "";
        public string subtipoContribuyente { get; set; } = "";
        /// <summary>
        /// Null on success. It is set when the setting is missing, the consultation fails, or the
        /// SRI reports the RUC in its JSON.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Starts empty, so a response without establishments still gives a list.
        /// </summary>
        public List<EstablecimientoSri> personaEstablecimientos { get; set; } = new List<EstablecimientoSri>();
    }

    public class EstablecimientoSri
    {
        public string tipoEstablecimiento { get; set; }
        public string direccionCompleta { get; set; }
    }

    /// <summary>Lo que la pantalla recibe de la consulta de un RUC: el contribuyente y la dirección de su matriz.</summary>
    public class DatosPersonaSriEfacturity
    {
        public string numeroRuc { get; set; }
        public string razonSocial { get; set; }
        public string nombreComercial { get; set; }
        public string estadoPersonaNatural { get; set; }
        public string estadoSociedad { get; set; }
        public string claseContribuyente { get; set; }
        public string obligado { get; set; }
        public string actividadContribuyente { get; set; }
        public string personaSociedad { get; set; }
        public string subtipoContribuyente { get; set; }
        public string tipoEstablecimiento { get; set; }
        public string direccionCompleta { get; set; }
    }
}
