/*
 * Calls the SRI reception and authorization services and turns their replies into the classes
 * below. The four shortcuts look up an address in appSettings, while SendDocument takes the
 * address directly and also remembers the access key. Each call hands its operation element to
 * Enviar, which wraps, posts and parses. Leer then finds the response element and deserializes it.
 * ClaveAccesoEnviada is the only instance state.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WebApiRest.Services
{
    /// <summary>
    /// Los servicios web offline del SRI por SOAP 1.1: recepción (validarComprobante) y autorización (autorizacionComprobante),
    /// en pruebas o en producción según el método (Web.config: SriRecepcionPruebas, SriAutorizacionPruebas, SriRecepcionProduccion, SriAutorizacionProduccion).
    /// </summary>
    public class CSriws
    {
        /// <summary>
        /// Only the envelope and the operation element are namespaced. Child elements such as xml
        /// and claveAccesoComprobante are created with no namespace.
        /// </summary>
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Recepcion = "http://ec.gob.sri.ws.recepcion";
        private static readonly XNamespace Autorizacion = "http://ec.gob.sri.ws.autorizacion";

        /// <summary>
        /// Each shortcut differs only in its appSettings key. If the key is missing, the address is
        /// null and WebRequest.Create throws before anything is sent.
        /// </summary>
        public CRespuestaRecepcion RecepcionComprobantePrueba(string base64) => Recibir("SriRecepcionPruebas", base64);
        public CRespuestaRecepcion RecepcionComprobanteooffline(string base64) => Recibir("SriRecepcionProduccion", base64);
        public CRespuestaAutorizacion AutorizacionComprobantePrueba(string claveAcceso) => Autorizar("SriAutorizacionPruebas", claveAcceso);
        public CRespuestaAutorizacion AutorizacionComprobanteoffline(string claveAcceso) => Autorizar("SriAutorizacionProduccion", claveAcceso);

        /// <summary>La clave de acceso del último comprobante enviado con SendDocument.</summary>
        public string ClaveAccesoEnviada { get; private set; }

        /// <summary>Envía un comprobante firmado a la recepción de la dirección dada y recuerda su clave de acceso.</summary>
        public CRespuestaRecepcion SendDocument(byte[] xml, string direccion)
        {
            // Takes the first claveAcceso element anywhere in the document, by unqualified name.
            // If there is none, the property becomes null but the send still goes ahead. Bytes
            // that are not XML throw here, before any request is made.
            ClaveAccesoEnviada = XDocument.Load(new MemoryStream(xml)).Descendants("claveAcceso").Select(c => c.Value).FirstOrDefault();
            return RecibirEn(direccion, System.Convert.ToBase64String(xml));
        }

        private static CRespuestaRecepcion Recibir(string clave, string base64) => RecibirEn(ConfigurationManager.AppSettings[clave], base64);

        /// <summary>
        /// The signed comprobante travels as base64 text inside the xml child, and the reply is
        /// read from RespuestaRecepcionComprobante.
        /// </summary>
        private static CRespuestaRecepcion RecibirEn(string direccion, string base64) =>
            Leer<CRespuestaRecepcion>(Enviar(direccion, new XElement(Recepcion + "validarComprobante", new XElement("xml", base64))), "RespuestaRecepcionComprobante");

        private static CRespuestaAutorizacion Autorizar(string clave, string claveAcceso) =>
            Leer<CRespuestaAutorizacion>(Enviar(ConfigurationManager.AppSettings[clave], new XElement(Autorizacion + "autorizacionComprobante", new XElement("claveAccesoComprobante", claveAcceso))), "RespuestaAutorizacionComprobante");

        /// <summary>
        /// Synchronous: blocks until the whole reply is read. An HTTP error status makes
        /// GetResponse throw WebException, so a SOAP fault sent with status 500 reaches the caller
        /// as an exception, not as a null result.
        /// </summary>
        private static XDocument Enviar(string direccion, XElement operacion)
        {
            var sobre = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap), new XElement(Soap + "Body", operacion));
            var peticion = (HttpWebRequest)WebRequest.Create(direccion);
            peticion.Method = "POST";
            peticion.ContentType = "text/xml;charset=\"utf-8\"";
            peticion.Accept = "text/xml";
            var cuerpo = Encoding.UTF8.GetBytes(sobre.ToString(SaveOptions.DisableFormatting));
            using (var flujo = peticion.GetRequestStream()) flujo.Write(cuerpo, 0, cuerpo.Length);
            using (var respuesta = (HttpWebResponse)peticion.GetResponse())
            using (var lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                return XDocument.Parse(lector.ReadToEnd());
        }

        /// <summary>La respuesta del SRI viene sin espacio de nombres dentro del elemento de la operación.</summary>
        private static T Leer<T>(XDocument respuesta, string elemento) where T : class
        {
            // Matching on LocalName finds the element whatever namespace or prefix the reply gives
            // it. The first match in document order wins.
            var nodo = respuesta.Descendants().FirstOrDefault(e => e.Name.LocalName == elemento);
            // A reply without this element returns null instead of throwing, so callers must check
            // for null.
            if (nodo == null) return null;
            // Renaming the copy to the plain string strips its namespace, so the unqualified
            // XmlRootAttribute of the same name matches it. Child elements are then read by the
            // unqualified names in the XmlElement and XmlArray attributes.
            nodo = new XElement(nodo) { Name = elemento };
            using (var lector = nodo.CreateReader())
                return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(elemento)).Deserialize(lector);
        }
    }

    /// <summary>RespuestaRecepcionComprobante: estado RECIBIDA o DEVUELTA, con los mensajes de cada comprobante devuelto.</summary>
    public class CRespuestaRecepcion
    {
        [XmlElement("estado")] public string Estado { get; set; }
        /// <summary>
        /// Starts empty, so a reply without comprobantes leaves an empty list rather than null.
        /// </summary>
        [XmlArray("comprobantes"), XmlArrayItem("comprobante")] public List<ComprobanteRecepcion> Comprobantes { get; set; } = new List<ComprobanteRecepcion>();
    }

    public class ComprobanteRecepcion
    {
        [XmlElement("claveAcceso")] public string ClaveAcceso { get; set; }
        [XmlArray("mensajes"), XmlArrayItem("mensaje")] public List<MensajeSri> Mensajes { get; set; } = new List<MensajeSri>();
    }

    /// <summary>RespuestaAutorizacionComprobante del SRI.</summary>
    [XmlRoot("RespuestaAutorizacionComprobante")]
    public class CRespuestaAutorizacion
    {
        [XmlElement("claveAccesoConsultada")] public string ClaveAccesoConsultada { get; set; }
        [XmlElement("numeroComprobantes")] public string NumeroComprobantes { get; set; }
        [XmlArray("autorizaciones"), XmlArrayItem("autorizacion")] public List<Autorizacion> Comprobantes { get; set; } = new List<Autorizacion>();
    }

    public class Autorizacion
    {
        [XmlElement("estado")] public string Estado { get; set; }
        [XmlElement("numeroAutorizacion")] public string NumeroAutorizacion { get; set; }
        [XmlElement("fechaAutorizacion")] public string FechaAutorizacion { get; set; }
        [XmlElement("ambiente")] public string Ambiente { get; set; }
        [XmlElement("comprobante")] public string Comprobante { get; set; }
        [XmlArray("mensajes"), XmlArrayItem("mensaje")] public List<MensajeSri> Mensajes { get; set; } = new List<MensajeSri>();
        /// <summary>ServicioDocElectronicosClass lo lee; el SRI no lo manda (queda null).</summary>
        [XmlElement("comprobanteRetencion")] public string comprobanteRetencion { get; set; }
    }

    public class MensajeSri
    {
        [XmlElement("identificador")] public string Identificador { get; set; }
        [XmlElement("mensaje")] public string mensajes { get; set; }
        [XmlElement("informacionAdicional")] public string InformacionAdicional { get; set; }
        [XmlElement("tipo")] public string Tipo { get; set; }
    }
}
