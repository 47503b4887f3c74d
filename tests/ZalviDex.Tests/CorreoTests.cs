/*
 * Checks invoice email end to end inside the hosted site. The nested EnvioEnSitio runs the send
 * and the XML download there. The test seeds an authorized invoice and writes its XML and PDF
 * where the sender reads them. It then parses the .eml dropped in the mail folder for the
 * recipient, the subject, the decoded HTML body and both attachments.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Xunit;
using ZalviDex.Clases;

namespace ZalviDex.Tests
{
    public class CorreoTests
    {
        /// <summary>Corre dentro del sitio hospedado: envía la factura como lo hace el programa en una petición.</summary>
        public class EnvioEnSitio : SitioAspNet.EnSitio
        {
            public bool EnviarFactura(long idFactura)
            {
                // Signs in user 1 before sending, and waits for the async send synchronously
                // through Result.
                SitioAspNet.Usuario(1);
                return new EnvioCorreoClass().EnviarCorreoAsync(idFactura).Result;
            }

            /// <summary>Lo que recibe el usuario que descarga el XML autorizado de la factura.</summary>
            public string DescargarXml(long idFactura)
            {
                var salida = new StringWriter();
                // Replaces the current context with one whose worker request writes to the
                // StringWriter, so the downloaded body can be read back as text. The Flush pushes
                // buffered output into the writer before it is read.
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", salida));
                Assert.True(new EnvioCorreoClass().DescargarXMLAsync(idFactura).Result);
                HttpContext.Current.Response.Flush();
                return salida.ToString();
            }
        }

        [Fact]
        public void La_factura_llega_por_correo_al_cliente_con_la_plantilla_y_sus_adjuntos()
        {
            var factura = BaseDatos.FacturaCompleta(f => { f.ClaveAccesoXML = "1012202601099123456700110010010000000011234567811"; f.DocAutorizado = true; });
            var sitio = SitioAspNet.Crear<EnvioEnSitio>();
            File.WriteAllText(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\documentosautorizados\" + factura.ClaveAccesoXML + ".xml"), "<factura id=\"comprobante\"/>");
            File.WriteAllText(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\pdf\" + factura.ClaveAccesoXML + ".pdf"), "%PDF-1.4 RIDE");

            Assert.True(sitio.EnviarFactura(factura.IdDocumentoCabecera));

            var eml = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains("\r\nTo: maria@ejemplo.ec\r\n") && c.Contains(factura.ClaveAccesoXML));
            Assert.Contains("\r\nTo: maria@ejemplo.ec\r\n", eml);
            Assert.Contains("\r\nSubject: Se ha generado una nueva factura\r\n", eml);
            // The first blank line after "base64" starts the HTML body, and 10 skips those 6
            // letters plus two CRLF pairs. The body ends at the next blank line, and its wrapped
            // base64 lines are joined before being decoded as UTF-8.
            var html = eml.Substring(eml.IndexOf("base64\r\n\r\n") + 10);
            html = Encoding.UTF8.GetString(Convert.FromBase64String(html.Substring(0, html.IndexOf("\r\n\r\n")).Replace("\r\n", "")));
            Assert.Contains("COMERCIAL ANDINA S.A. le informa que se ha generado la factura <strong>001-001-000000001</strong>", html);
            Assert.Contains(factura.ClaveAccesoXML + ".xml\"\r\ncontent-transfer-encoding: base64\r\ncontent-disposition: attachment", eml);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("<factura id=\"comprobante\"/>")), eml);
            Assert.Contains(factura.ClaveAccesoXML + ".pdf\"\r\ncontent-transfer-encoding: base64\r\ncontent-disposition: attachment", eml);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("%PDF-1.4 RIDE")), eml);

            Assert.Contains("<factura id=\"comprobante\"/>", sitio.DescargarXml(factura.IdDocumentoCabecera));
        }
    }
}
