/*
 * These tests sign invoice XML with Signer using a .p12 that openssl creates once per run, check
 * the signature with SignedXml, and post SOAP requests to the reception and authorization services
 * on PuertoSri. A valid invoice is received and authorized, and a second reception of the same
 * invoice is answered with identifier 43. An invoice changed after signing is returned with 39
 * FIRMA INVALIDA and not authorized. A wrong check digit gives identifier 80 and no receipts, and
 * a wrong .p12 password makes signing throw. All files go to an "sri" folder under
 * BaseDatos.Carpeta, and SriPendientesTests reuses the same .p12.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using WebApiRest.Services.PassStoreKS;
using Xunit;

namespace ZalviDex.Tests
{
    /// <summary>Facturas firmadas con el Signer (XAdES-BES) y enviadas por SOAP al stand-in del SRI (stubs/sri).</summary>
    public class SriTests
    {
        /// <summary>
        /// The folder is created on first use. Every later file in this class goes there.
        /// </summary>
        private static readonly Lazy<string> carpeta = new Lazy<string>(() => Directory.CreateDirectory(Path.Combine(BaseDatos.Carpeta, "sri")).FullName);
        /// <summary>
        /// The .p12 is built once, on first use of P12 or p12.
        /// </summary>
        private static readonly Lazy<string> p12 = new Lazy<string>(CrearP12);

        /// <summary>El .p12 de las pruebas; su clave es "clave-p12".</summary>
        public static string P12 => p12.Value;

        [Fact]
        public void La_factura_firmada_verifica_y_el_SRI_la_recibe_y_la_autoriza_una_sola_vez()
        {
            var clave = Clave("000000101");
            var firmada = Firmar(clave);
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.Load(firmada);
            var firma = new SignedXml(documento);
            // The signature is the last child of the root element.
            firma.LoadXml((XmlElement)documento.DocumentElement.LastChild);
            Assert.True(firma.CheckSignature());
            // The first reference points at the signed properties; the other two have no Type.
            Assert.Equal(new[] { "http://uri.etsi.org/01903#SignedProperties", null, null }, firma.SignedInfo.References.Cast<Reference>().Select(r => r.Type));

            Assert.Equal("RECIBIDA", Recepcion(firmada).Element("estado").Value);
            var autorizacion = Autorizacion(clave).Descendants("autorizacion").Single();
            Assert.Equal("AUTORIZADO", autorizacion.Element("estado").Value);
            Assert.Equal(clave, autorizacion.Element("numeroAutorizacion").Value);
            Assert.Equal("PRUEBAS", autorizacion.Element("ambiente").Value);
            // The authorization returns the signed file's text unchanged.
            Assert.Equal(File.ReadAllText(firmada), autorizacion.Element("comprobante").Value);

            // A second reception of the same invoice is answered with identifier 43.
            Assert.Equal("43", Mensaje(Recepcion(firmada)).Element("identificador").Value);
        }

        [Fact]
        public void La_factura_alterada_despues_de_firmar_se_devuelve_por_la_firma_y_no_se_autoriza()
        {
            var clave = Clave("000000102");
            var firmada = Firmar(clave);
            // The total in the signed file goes from 11.50 to 99.50, so the digest breaks.
            File.WriteAllText(firmada, File.ReadAllText(firmada).Replace("<importeTotal>11.50<", "<importeTotal>99.50<"));

            var respuesta = Recepcion(firmada);
            Assert.Equal("DEVUELTA", respuesta.Element("estado").Value);
            Assert.Equal("39 FIRMA INVALIDA", Mensaje(respuesta).Element("identificador").Value + " " + Mensaje(respuesta).Element("mensaje").Value);
            // The returned invoice is reported as not authorized.
            Assert.Equal("NO AUTORIZADO", Autorizacion(clave).Descendants("estado").Single().Value);
        }

        [Fact]
        public void Una_clave_de_acceso_con_digito_verificador_errado_se_devuelve()
        {
            var clave = Clave("000000103");
            // Index 48 is the check digit, the 49th character. A 9 becomes 0 and any other digit
            // goes up by one, so the new digit always differs.
            clave = clave.Substring(0, 48) + (clave[48] == '9' ? '0' : (char)(clave[48] + 1));

            var respuesta = Recepcion(Firmar(clave));
            Assert.Equal("DEVUELTA", respuesta.Element("estado").Value);
            Assert.Equal("80", Mensaje(respuesta).Element("identificador").Value);
            // The service holds no receipt for the bad key.
            Assert.Equal("0", Autorizacion(clave).Element("numeroComprobantes").Value);
        }

        [Fact]
        public void Firmar_con_una_clave_del_p12_equivocada_falla()
        {
            var xml = Path.Combine(carpeta.Value, "sin-firma.xml");
            File.WriteAllText(xml, "<factura id=\"comprobante\"/>");
            // ThrowsAny is used because Wait wraps the failure, for example in an
            // AggregateException.
            Assert.ThrowsAny<Exception>(() => new Signer().Sign(xml, xml + ".firmado", p12.Value, "otra").Wait());
        }

        /// <summary>Una clave de acceso de factura (01) en pruebas (1), con su dígito verificador módulo 11.</summary>
        private static string Clave(string secuencial)
        {
            // The parts are the date (8), document type 01 (2), RUC (13), environment 1 (1),
            // establishment and point 001001 (6), sequence (9), numeric code (8) and emission type
            // 1 (1), which gives 48 digits before the check digit.
            var clave = "10122026" + "01" + "0991234567001" + "1" + "001001" + secuencial + "12345678" + "1";
            // Digits are weighted 2 to 7 from the right, repeating (2,3,4,5,6,7,2,...), and the
            // result is 11 minus the sum mod 11. For example, a sum with remainder 0 gives 11, and
            // a remainder of 1 gives 10.
            var digito = 11 - clave.Reverse().Select((c, i) => (c - '0') * (2 + i % 6)).Sum() % 11;
            // A result of 11 becomes 0 and 10 becomes 1, so the check digit is always a single
            // digit.
            return clave + (digito == 11 ? 0 : digito == 10 ? 1 : digito);
        }

        private static string Firmar(string clave)
        {
            var xml = Path.Combine(carpeta.Value, clave + ".xml");
            File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<factura id=\"comprobante\" version=\"1.1.0\">\n" +
                "<infoTributaria><ambiente>1</ambiente><tipoEmision>1</tipoEmision><razonSocial>COMERCIAL ANDINA S.A.</razonSocial><ruc>0991234567001</ruc>" +
                $"<claveAcceso>{clave}</claveAcceso><codDoc>01</codDoc><estab>001</estab><ptoEmi>001</ptoEmi><secuencial>{clave.Substring(30, 9)}</secuencial>" +
                "<dirMatriz>Av. 9 de Octubre 100, Guayaquil</dirMatriz></infoTributaria>\n<infoFactura><fechaEmision>10/12/2026</fechaEmision>" +
                "<identificacionComprador>0912345678001</identificacionComprador><importeTotal>11.50</importeTotal></infoFactura>\n</factura>");
            // The password matches the one set by CrearP12.
            new Signer().Sign(xml, xml + ".firmado", p12.Value, "clave-p12").Wait();
            return xml + ".firmado";
        }

        /// <summary>Un certificado propio con su clave en un .p12, hecho con openssl (3DES y MAC SHA1: los que lee Mono).</summary>
        private static string CrearP12()
        {
            var archivo = Path.Combine(carpeta.Value, "firma");
            Openssl($"req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"/CN=COMERCIAL ANDINA S.A./O=ZalviDex\" -keyout {archivo}.key -out {archivo}.pem");
            Openssl($"pkcs12 -export -inkey {archivo}.key -in {archivo}.pem -out {archivo}.p12 -passout pass:clave-p12 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return archivo + ".p12";
        }

        private static void Openssl(string argumentos)
        {
            using (var openssl = Process.Start(new ProcessStartInfo("openssl", argumentos) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // stderr is read to the end before WaitForExit, so a full pipe cannot block the
                // process.
                var error = openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                // On failure, the assertion message is openssl's stderr.
                Assert.True(openssl.ExitCode == 0, error);
            }
        }

        /// <summary>
        /// Single requires exactly one message in the response.
        /// </summary>
        private static XElement Mensaje(XElement respuesta) => respuesta.Descendants("mensajes").Elements("mensaje").Single();

        /// <summary>
        /// The signed file's bytes go Base64-encoded inside the xml element.
        /// </summary>
        private static XElement Recepcion(string firmada) =>
            Soap("Recepcion", "validarComprobante", "<xml>" + Convert.ToBase64String(File.ReadAllBytes(firmada)) + "</xml>").Descendants("RespuestaRecepcionComprobante").Single();

        private static XElement Autorizacion(string clave) =>
            Soap("Autorizacion", "autorizacionComprobante", $"<claveAccesoComprobante>{clave}</claveAccesoComprobante>").Descendants("RespuestaAutorizacionComprobante").Single();

        /// <summary>Un POST SOAP 1.1 al servicio offline del SRI de ese nombre, como lo hace un cliente.</summary>
        private static XDocument Soap(string servicio, string operacion, string contenido)
        {
            using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                cliente.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                // Both the URL and the SOAP namespace are built from the service name, using its
                // lower-case form for the namespace.
                return XDocument.Parse(cliente.UploadString($"http://localhost:{SitioAspNet.PuertoSri}/comprobantes-electronicos-ws/{servicio}ComprobantesOffline",
                    "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"http://ec.gob.sri.ws." + servicio.ToLower() + "\">" +
                    $"<soapenv:Body><ec:{operacion}>{contenido}</ec:{operacion}></soapenv:Body></soapenv:Envelope>"));
            }
        }
    }
}
