using System.Xml.Linq;

namespace ZalviDex.SRI
{
    /// <summary>Los sobres SOAP 1.1 de los servicios offline del SRI.</summary>
    public class CSoapXMLSRI
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Autorizacion = "http://ec.gob.sri.ws.autorizacion";

        /// <summary>La consulta de autorización (autorizacionComprobante) de una clave de acceso.</summary>
        public string AutorizacionComprobanteSoap(string claveAcceso) =>
            new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap), new XAttribute(XNamespace.Xmlns + "ec", Autorizacion),
                new XElement(Soap + "Header"),
                new XElement(Soap + "Body", new XElement(Autorizacion + "autorizacionComprobante", new XElement("claveAccesoComprobante", claveAcceso))))
            .ToString(SaveOptions.DisableFormatting);
    }
}
