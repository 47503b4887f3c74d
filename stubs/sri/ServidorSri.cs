// Reemplaza los servicios web del SRI (celcer.sri.gob.ec / cel.sri.gob.ec y la consulta de contribuyentes), que aquí
// no se pueden alcanzar. Un servidor HTTP pequeño en 127.0.0.1:<puerto> que responde:
//   - en SOAP 1.1, como los servicios offline del SRI: recepción (validarComprobante) y autorización
//     (autorizacionComprobante), en /comprobantes-electronicos-ws/RecepcionComprobantesOffline y .../AutorizacionComprobantesOffline;
//   - en JSON: la consulta de un RUC (/consulta-ruc?ruc=) desde contribuyentes.json, y los comprobantes recibidos por un
//     comprador en un mes (/comprobantes-recibidos?ruc=&anio=&mes=).
// Guarda lo recibido en memoria, mientras corre. Uso: mono SriLocal.exe <puerto>. Registra cada petición en stderr.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace SriLocal
{
    public static class ServidorSri
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Recepcion = "http://ec.gob.sri.ws.recepcion";
        private static readonly XNamespace Autorizacion = "http://ec.gob.sri.ws.autorizacion";
        private const string Servicios = "/comprobantes-electronicos-ws/";

        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private static Dictionary<string, object>[] contribuyentes;
        /// <summary>Lo recibido, por clave de acceso: el último envío que pasó la estructura de la clave.</summary>
        private static readonly Dictionary<string, Comprobante> recibidos = new Dictionary<string, Comprobante>();

        private class Comprobante
        {
            public string Xml;
            public XmlDocument Documento;
            public XElement[] Mensajes;
            public DateTimeOffset Fecha;
            public bool Autorizado => Mensajes.Length == 0;
        }

        public static void Main(string[] args)
        {
            var puerto = int.Parse(args[0]);
            var catastro = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "contribuyentes.json")));
            contribuyentes = ((object[])catastro["contribuyentes"]).Cast<Dictionary<string, object>>().ToArray();
            var oyente = new HttpListener();
            oyente.Prefixes.Add($"http://127.0.0.1:{puerto}/");
            oyente.Prefixes.Add($"http://localhost:{puerto}/");
            oyente.Start();
            Console.Error.WriteLine($"SRI local en http://127.0.0.1:{puerto}/ ({contribuyentes.Length} contribuyentes)");
            while (true)
            {
                var contexto = oyente.GetContext();
                try { Atender(contexto.Request, contexto.Response); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                finally { contexto.Response.Close(); }
            }
        }

        private static void Atender(HttpListenerRequest peticion, HttpListenerResponse respuesta)
        {
            var ruta = peticion.Url.AbsolutePath;
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {peticion.HttpMethod} {peticion.Url.PathAndQuery}");
            if (ruta == Servicios + "RecepcionComprobantesOffline" || ruta == Servicios + "AutorizacionComprobantesOffline")
            {
                var recepcion = ruta.EndsWith("RecepcionComprobantesOffline");
                var servicio = recepcion ? Recepcion : Autorizacion;
                XElement operacion = null;
                try { operacion = XDocument.Load(peticion.InputStream).Root.Element(Soap + "Body")?.Elements().FirstOrDefault(); }
                catch (XmlException) { }
                // Any request other than a POST with the expected operation gets this SOAP fault,
                // including a GET for ?wsdl, whereas the SRI endpoints answer ?wsdl with their
                // service description.
                if (peticion.HttpMethod != "POST" || operacion?.Name != servicio + (recepcion ? "validarComprobante" : "autorizacionComprobante"))
                    Responder(respuesta, 500, "text/xml", Sobre(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"),
                        new XElement("faultstring", "Se espera un sobre SOAP 1.1 con la operación " + (recepcion ? "validarComprobante" : "autorizacionComprobante") + " de " + servicio))));
                else
                    Responder(respuesta, 200, "text/xml", Sobre(new XElement(operacion.Name + "Response", new XAttribute(XNamespace.Xmlns + "ns2", servicio),
                        recepcion ? Recibir((string)operacion.Element("xml")) : Autorizar(((string)operacion.Element("claveAccesoComprobante") ?? "").Trim()))));
            }
            else if (ruta == "/consulta-ruc")
            {
                var contribuyente = contribuyentes.FirstOrDefault(c => (string)c["numeroRuc"] == peticion.QueryString["ruc"]);
                Responder(respuesta, contribuyente == null ? 404 : 200, "application/json",
                    json.Serialize(contribuyente ?? new Dictionary<string, object> { ["Error"] = " No existe contribuyente con ese Ruc" }));
            }
            else if (ruta == "/comprobantes-recibidos")
            {
                var correcta = int.TryParse(peticion.QueryString["anio"], out var anio) & int.TryParse(peticion.QueryString["mes"], out var mes);
                Responder(respuesta, correcta ? 200 : 400, "application/json", json.Serialize(correcta ? Recibidos(peticion.QueryString["ruc"], anio, mes)
                    : (object)new Dictionary<string, object> { ["Error"] = "Se esperan ruc, anio y mes" }));
            }
            else
                Responder(respuesta, 404, "text/plain", "No existe " + ruta);
        }

        /// <summary>validarComprobante: RECIBIDA, o DEVUELTA con el primer motivo hallado.</summary>
        private static XElement Recibir(string base64)
        {
            var documento = new XmlDocument { PreserveWhitespace = true };
            string xml;
            try
            {
                using (var lector = new StreamReader(new MemoryStream(Convert.FromBase64String(base64 ?? "")), Encoding.UTF8))
                    xml = lector.ReadToEnd();
                documento.LoadXml(xml);
            }
            catch (Exception e) when (e is FormatException || e is XmlException)
            {
                return Respuesta("", Mensaje("35", "ARCHIVO NO CUMPLE ESTRUCTURA XML", e.Message));
            }
            var clave = documento.SelectSingleNode("/*/infoTributaria/claveAcceso")?.InnerText.Trim() ?? "";
            if (!ClaveValida(clave))
                return Respuesta(clave, Mensaje("80", "ERROR EN LA ESTRUCTURA DE CLAVE DE ACCESO",
                    "La clave de acceso (infoTributaria/claveAcceso) debe tener 49 dígitos, ambiente 1 o 2 y su dígito verificador módulo 11"));
            if (recibidos.TryGetValue(clave, out var anterior) && anterior.Autorizado)
                return Respuesta(clave, Mensaje("43", "CLAVE ACCESO REGISTRADA", "Ya se recibió un comprobante con la clave de acceso " + clave));
            // After the key and duplicate checks, only the signature decides the result. The SRI
            // also validates the document against its XSD schemas and content rules, which this
            // server does not, so any well-signed XML whose key passes is received and can be
            // authorized at once.
            var error = ErrorDeFirma(documento);
            var mensajes = error == null ? new XElement[0] : new[] { Mensaje("39", "FIRMA INVALIDA", error) };
            recibidos[clave] = new Comprobante { Xml = xml, Documento = documento, Mensajes = mensajes, Fecha = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-5)) };
            return Respuesta(clave, mensajes);
        }

        private static XElement Respuesta(string clave, params XElement[] mensajes)
        {
            Console.Error.WriteLine($"  recepción {clave}: " + (mensajes.Length == 0 ? "RECIBIDA" : "DEVUELTA " + mensajes[0].Element("mensaje").Value));
            return new XElement("RespuestaRecepcionComprobante", new XElement("estado", mensajes.Length == 0 ? "RECIBIDA" : "DEVUELTA"),
                new XElement("comprobantes", mensajes.Length == 0 ? null :
                    new XElement("comprobante", new XElement("claveAcceso", clave), new XElement("mensajes", mensajes))));
        }

        private static XElement Mensaje(string identificador, string mensaje, string informacionAdicional) =>
            new XElement("mensaje", new XElement("identificador", identificador), new XElement("mensaje", mensaje),
                new XElement("informacionAdicional", informacionAdicional), new XElement("tipo", "ERROR"));

        /// <summary>49 dígitos, ambiente 1 o 2, y el último el módulo 11 de los 48 primeros (pesos 2 a 7 desde la derecha).</summary>
        private static bool ClaveValida(string clave)
        {
            if (clave.Length != 49 || clave.Any(c => c < '0' || c > '9') || (clave[23] != '1' && clave[23] != '2'))
                return false;
            var suma = 0;
            for (var i = 0; i < 48; i++)
                suma += (clave[47 - i] - '0') * (2 + i % 6);
            var digito = 11 - suma % 11;
            return clave[48] - '0' == (digito == 11 ? 0 : digito == 10 ? 1 : digito);
        }

        /// <summary>Null si la firma enveloped del elemento raíz referencia #comprobante y verifica con el certificado de su KeyInfo.</summary>
        private static string ErrorDeFirma(XmlDocument documento)
        {
            var raiz = documento.DocumentElement;
            var firmas = raiz.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl).ToList();
            if (firmas.Count != 1)
                return "El comprobante debe llevar una firma XML (ds:Signature) dentro de su elemento raíz";
            if (raiz.GetAttribute("id") != "comprobante")
                return "El elemento raíz debe tener id=\"comprobante\"";
            try
            {
                var firma = new SignedXml(documento);
                firma.LoadXml(firmas[0]);
                if (!firma.SignedInfo.References.Cast<Reference>().Any(r => r.Uri == "#comprobante"
                        && Enumerable.Range(0, r.TransformChain.Count).Any(i => r.TransformChain[i] is XmlDsigEnvelopedSignatureTransform)))
                    return "La firma no referencia al comprobante (#comprobante) con la transformación enveloped-signature";
                var certificado = firma.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate>()).FirstOrDefault();
                if (certificado == null)
                    return "La firma no lleva el certificado del firmante (KeyInfo/X509Data)";
                // With true, only the signature value is checked against the certificate's key.
                // The certificate's validity period, chain and issuer are not checked, and no
                // XAdES-BES properties are required, whereas the SRI expects a XAdES-BES signature
                // made with a certificate from an accredited issuer.
                return firma.CheckSignature(new X509Certificate2(certificado), true) ? null
                    : "La firma no verifica con el certificado del firmante: el comprobante o la firma fueron alterados";
            }
            catch (CryptographicException e)
            {
                return "La firma no se puede verificar: " + e.Message;
            }
        }

        /// <summary>autorizacionComprobante: AUTORIZADO, NO AUTORIZADO (la firma falló), o ninguna autorización si la clave no se recibió.</summary>
        private static XElement Autorizar(string clave)
        {
            recibidos.TryGetValue(clave, out var c);
            Console.Error.WriteLine($"  autorización {clave}: " + (c == null ? "no recibida" : c.Autorizado ? "AUTORIZADO" : "NO AUTORIZADO"));
            return new XElement("RespuestaAutorizacionComprobante", new XElement("claveAccesoConsultada", clave),
                new XElement("numeroComprobantes", c == null ? 0 : 1),
                new XElement("autorizaciones", c == null ? null : new XElement("autorizacion",
                    new XElement("estado", c.Autorizado ? "AUTORIZADO" : "NO AUTORIZADO"),
                    c.Autorizado ? new XElement("numeroAutorizacion", clave) : null,
                    new XElement("fechaAutorizacion", c.Fecha.ToString("yyyy-MM-dd'T'HH:mm:sszzz")),
                    new XElement("ambiente", clave[23] == '2' ? "PRODUCCIÓN" : "PRUEBAS"),
                    new XElement("comprobante", new XCData(c.Xml)),
                    new XElement("mensajes", c.Mensajes))));
        }

        /// <summary>Los comprobantes autorizados cuyo comprador (identificacionComprador) es el RUC, emitidos en el mes dado.</summary>
        private static object[] Recibidos(string ruc, int anio, int mes) =>
            recibidos.Where(r => r.Value.Autorizado && r.Key.Substring(2, 6) == $"{mes:D2}{anio:D4}"
                    && r.Value.Documento.SelectSingleNode("/*/*/identificacionComprador")?.InnerText.Trim() == ruc)
                .OrderBy(r => r.Value.Fecha)
                .Select(r => new Dictionary<string, string>
                {
                    ["claveAcceso"] = r.Key,
                    ["numeroAutorizacion"] = r.Key,
                    ["fechaAutorizacion"] = r.Value.Fecha.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                    ["codDoc"] = r.Key.Substring(8, 2),
                    ["serie"] = $"{r.Key.Substring(24, 3)}-{r.Key.Substring(27, 3)}-{r.Key.Substring(30, 9)}",
                    ["rucEmisor"] = r.Key.Substring(10, 13),
                    ["razonSocialEmisor"] = r.Value.Documento.SelectSingleNode("/*/infoTributaria/razonSocial")?.InnerText ?? "",
                    ["fechaEmision"] = $"{r.Key.Substring(0, 2)}/{r.Key.Substring(2, 2)}/{r.Key.Substring(4, 4)}",
                    ["importeTotal"] = r.Value.Documento.SelectSingleNode("/*/*/importeTotal")?.InnerText ?? "",
                }).ToArray<object>();

        private static XElement Sobre(XElement contenido) =>
            new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", contenido));

        private static void Responder(HttpListenerResponse respuesta, int estado, string tipo, object cuerpo)
        {
            var bytes = new UTF8Encoding(false).GetBytes(cuerpo is XElement xml ? xml.ToString(SaveOptions.DisableFormatting) : cuerpo.ToString());
            respuesta.StatusCode = estado;
            respuesta.ContentType = tipo + "; charset=utf-8";
            respuesta.ContentLength64 = bytes.Length;
            respuesta.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
