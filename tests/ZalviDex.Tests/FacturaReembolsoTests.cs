/*
 * Covers the reimbursement invoice through its controller inside the hosted site. It checks
 * creation with its expense vouchers and totals, review, editing and listing. It then checks
 * signing and sending to the SRI under both environment settings, the emailed RIDE and XML, and
 * the failure paths. The class belongs to the "SRI" xUnit collection, so it does not run in
 * parallel with other classes in that collection while it changes site settings such as
 * AmbienteSri and the reception address.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;
using AgricolaMVC.Controllers;
using Efacturity.Models;
using Xunit;
using ZalviDex.Models;

namespace ZalviDex.Tests
{
    [Collection("SRI")]
    public class FacturaReembolsoTests
    {
        [Fact]
        public void La_factura_de_reembolso_se_crea_con_sus_comprobantes_y_totales_se_revisa_se_edita_y_se_lista()
            => SitioAspNet.Correr<Casos>(nameof(Casos.Crear));

        [Fact]
        public void Sin_firma_el_envio_se_detiene_y_con_firma_el_SRI_autoriza_la_factura_de_reembolso_en_ambos_ambientes()
            => SitioAspNet.Correr<Casos>(nameof(Casos.EnvioSri));

        public class Casos : SitioAspNet.EnSitio
        {
            private static FacturaReembolsoController Controlador(long idUsuario) => SitioAspNet.Controlador<FacturaReembolsoController>(idUsuario);

            /// <summary>Dos líneas (20.00 al 15 % y 5.50 al 0 %) y un comprobante de gasto de 30.00 al 15 %.</summary>
            private static DocumentoElectronicoFacturadorModel Reembolso((AgricolaData.Entities.PuntoVenta PuntoVenta, AgricolaData.Entities.Persona Cliente, AgricolaData.Entities.Producto Iva15, AgricolaData.Entities.Producto Iva0) e)
            {
                // The two lines of 20.00 at 15 % and 5.50 at 0 % give VAT 3.00 and a total of
                // 28.50. The single voucher of 30.00 at 15 % carries a tax of 4.50.
                var modelo = new DocumentoElectronicoFacturadorModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 1, FechaEmision = DateTime.Now, DiasCredito = 0 };
                modelo.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 2, Precio = 10m });
                modelo.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 5.5m });
                modelo.Items2.Add(new ItemDocumentoDetalleRetencionModel
                {
                    IdTipoDocumentoObjetoRetencion = 2, IdTipoIdentificacion = 1, IdTipoTipoPersona = 2, IdentificacionProveedor = "0992222222001", NumComprobante = "001-002-000000123",
                    NumeroAutorizacion = "1012202601099222222200110010020000001231234567813", FechaEmision = DateTime.Today.AddDays(-5), IdCodigoRetencion = 4, BaseImponible = 30m
                });
                return modelo;
            }

            /// <summary>
            /// Registers the model, requires the redirect to its review page and returns the new
            /// header id from the route values.
            /// </summary>
            private static long Crear(long idUsuario, DocumentoElectronicoFacturadorModel modelo)
            {
                var resultado = (RedirectToRouteResult)Controlador(idUsuario).RegistrarDocumento(modelo);
                Assert.Equal("RevisionDocumento", resultado.RouteValues["action"]);
                return (long)resultado.RouteValues["id"];
            }

            public void Crear()
            {
                var e = OrdenFacturacionTests.Casos.Empresa(1000, "0990001000001", 8);
                // Both the new-document form and the list turn away user 1002, redirecting home
                // with the no-company notification.
                foreach (var abrir in new Func<FacturaReembolsoController, ActionResult>[] { c => c.RegistrarDocumento(), c => c.Index(null, null, null, null, null, null, null) })
                {
                    var sinEmpresa = Controlador(1002);
                    Assert.Equal("Home", ((RedirectToRouteResult)abrir(sinEmpresa)).RouteValues["controller"]);
                    Assert.Contains("El usuario no pertenece a una empresa.", (string)sinEmpresa.TempData["notification"]);
                }
                var formulario = Controlador(1000);
                Assert.Contains("Items2[0].IdTipoDocumentoObjetoRetencion", MaestrosTests.Casos.Html(formulario, formulario.RegistrarDocumento(), "RegistrarDocumento"));

                var sinComprobantes = Reembolso(e); sinComprobantes.Items2.Clear();
                var malNumero = Reembolso(e); malNumero.Items2[0].NumComprobante = "123";
                // A model with no vouchers and one whose voucher number is "123" both come back to
                // the form. For the bad number, the message is expected to show the
                // 001-001-000000001 pattern.
                foreach (var (modelo, mensaje) in new[] { (sinComprobantes, "Agregue al menos un comprobante de reembolso."), (malNumero, "001-001-000000001") })
                {
                    var rechazo = Controlador(1000);
                    Assert.IsType<ViewResult>(rechazo.RegistrarDocumento(modelo));
                    Assert.Contains(mensaje, (string)rechazo.TempData["notification"]);
                }

                // With 30 days of credit, the listed due date must be the emission date plus 30
                // days.
                var aCredito = Reembolso(e); aCredito.DiasCredito = 30;
                long id = Crear(1000, aCredito);
                var revision = Controlador(1000);
                var vista = (ViewResult)revision.RevisionDocumento(id);
                var paginaRevision = MaestrosTests.Casos.Html(revision, vista, "RevisionDocumento");
                Assert.Contains("001-002-000000123", paginaRevision);
                // Su envío es el de la factura de reembolso; el de la factura (OrdenFacturacion) no está en este controlador.
                Assert.DoesNotContain("/FacturaReembolso/EnviarDocumentoManualSri?", paginaRevision);
                var r = (DocumentoElectronicoFacturadorModel)vista.Model;
                // The number 001-001-000000008 matches the 8 passed to Empresa. VAT is 20 × 15 % =
                // 3.00 and the total is 20 + 5.50 + 3.00 = 28.50. The voucher's tax is 30 × 15 % =
                // 4.50.
                Assert.Equal(("001-001-000000008", 20m, 5.5m, 3m, 28.5m), (r.Secuencial, r.ComprobantevSubtotal12.Value, r.ComprobantevSubtotal0, r.ComprobantevIvatotal, r.ComprobantevTotal));
                Assert.Equal((30m, 4.5m, "0992222222001"), (r.Items2.Sum(c => c.BaseImponible), r.Items2.Sum(c => c.ValorImpuesto), r.Items2.Single().IdentificacionProveedor));

                var edicion = Controlador(1000);
                var paginaEdicion = (ViewResult)edicion.EditarDocumentoElectronico(id);
                Assert.Contains("1012202601099222222200110010020000001231234567813", MaestrosTests.Casos.Html(edicion, paginaEdicion, "EditarDocumentoElectronico"));
                var cargado = (DocumentoElectronicoFacturadorModel)paginaEdicion.Model;
                // Edit traced: the 0 % line goes to 3 × 5.50 = 16.50, so the listed total becomes
                // 20 + 16.50 + 3.00 = 39.50. The voucher base rises to 40.
                cargado.Items[1].Cantidad = 3;
                cargado.Items2[0].BaseImponible = 40m;
                var editado = (RedirectToRouteResult)Controlador(1000).EditarDocumentoElectronico(cargado);
                Assert.Equal(("RevisionDocumento", id), ((string)editado.RouteValues["action"], (long)editado.RouteValues["id"]));

                // Creates an ordinary invoice for the same company through OrdenFacturacion. The
                // reimbursement list below must still show only the reimbursement, with one
                // document not sent.
                OrdenFacturacionTests.Casos.Controlador(1000).RegistrarDocumento(new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 1, Items = { new ItemDocumentCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 1m } } });
                var listado = Controlador(1000);
                var pagina = (ViewResult)listado.Index(null, null, null, null, "noenviados", null, null);
                Assert.Contains("Enviar al SRI", MaestrosTests.Casos.Html(listado, pagina, "Index"));
                var lista = (ListarDocumentosElectronicosViewModel)pagina.Model;
                Assert.Equal((id, 39.5m, 1), (lista.DocumentoElectronicos.Single().IdDocumentoCabecera, lista.DocumentoElectronicos.Single().ComprobantevTotal, lista.NumDocNoEnviados));
                Assert.Equal(lista.DocumentoElectronicos.Single().FechaEmision.AddDays(30), lista.DocumentoElectronicos.Single().FechaVencimiento);
                // Among the document-code options starting with 001, only the reimbursement's
                // number may appear.
                Assert.Equal(new[] { "001-001-000000008" }, ((SelectList)listado.ViewBag.IdCodDocumento).Select(c => c.Value).Where(c => c.StartsWith("001")));
            }

            public void EnvioSri()
            {
                var e = OrdenFacturacionTests.Casos.Empresa(1001, "0990001001001", 1);
                var sinFirma = Controlador(1001);
                long incompleta = Crear(1001, Reembolso(e));
                // The controller is built before the document exists. Sending without a loaded
                // signature returns to review and stores neither an access key nor the signed
                // flag.
                var rechazo = (RedirectToRouteResult)sinFirma.EnviarDocumentoManualSri_FacturaReembolso(incompleta).Result;
                Assert.Equal(("RevisionDocumento", incompleta), ((string)rechazo.RouteValues["action"], (long)rechazo.RouteValues["id"]));
                Assert.Contains("Error. No se ha cargado la firma electrónica.", (string)sinFirma.TempData["notification"]);
                using (var db = BaseDatos.Contexto())
                    Assert.Equal((null, null), (db.DocumentoFacturaReembolsoCabeceras.Find(incompleta).ClaveAccesoXML, db.DocumentoFacturaReembolsoCabeceras.Find(incompleta).DocFirmado));

                // Registers the PKCS#12 file with its password as the company's signature.
                ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.BaseController>(1001).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", File.ReadAllBytes(SriTests.P12))).Wait();
                // Kept so the reception address can be restored after the loop and after the
                // unreachable-address step.
                string recepcionPruebas = System.Configuration.ConfigurationManager.AppSettings["SriRecepcionPruebas"];
                foreach (var ambiente in new[] { "1", "2" })
                {
                    long id = Crear(1001, Reembolso(e));
                    var envio = Controlador(1001);
                    SitioAspNet.Ajuste("AmbienteSri", ambiente);
                    // En producción (2) la recepción es la de producción: la de pruebas no responde.
                    SriPendientesTests.Casos.Ajuste("SriRecepcionPruebas", ambiente == "2" ? "http://127.0.0.1:9/" : recepcionPruebas);
                    // In each environment, a send that the SRI authorizes ends on the list page.
                    Assert.Equal("Index", ((RedirectToRouteResult)envio.EnviarDocumentoManualSri_FacturaReembolso(id).Result).RouteValues["action"]);
                    string clave;
                    using (var db = BaseDatos.Contexto())
                    {
                        var d = db.DocumentoFacturaReembolsoCabeceras.Find(id);
                        clave = d.ClaveAccesoXML;
                        // The access key's character at index 23 must equal the environment
                        // setting and characters 8 and 9 must be "01". The document must be
                        // signed, authorized and marked for sending, with today's authorization
                        // date.
                        Assert.Equal((true, true, true, ambiente, "01", DateTime.Today), (d.DocFirmado.Value, d.DocAutorizado.Value, d.DocEnviar.Value, clave.Substring(23, 1), clave.Substring(8, 2), d.FechaAutorizacion.Value.Date));
                    }
                    var autorizado = XDocument.Parse(File.ReadAllText(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\documentosautorizados\" + clave + ".xml"))).Root;
                    // The authorized file holds the signed voucher as text inside its comprobante
                    // element. Whitespace is preserved on load because any change would alter the
                    // signed bytes and make CheckSignature fail.
                    var firmado = new XmlDocument { PreserveWhitespace = true };
                    firmado.LoadXml(autorizado.Element("comprobante").Value);
                    var firma = new SignedXml(firmado);
                    firma.LoadXml((XmlElement)firmado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                    Assert.True(firma.CheckSignature());
                    var f = XDocument.Parse(autorizado.Element("comprobante").Value).Root;
                    string Valor(string nombre) => f.Descendants(nombre).First().Value;
                    // totalComprobantesReembolso 34.50 is the voucher base of 30.00 plus its 4.50
                    // tax. importeTotal 28.50 is the invoice's own total, and
                    // secuencialDocReembolso is the last part of 001-002-000000123.
                    Assert.Equal(("41", "34.50", "30.00", "4.50", "28.50", "0992222222001", "02", "000000123"), (Valor("codDocReembolso"), Valor("totalComprobantesReembolso"), Valor("totalBaseImponibleReembolso"),
                        Valor("totalImpuestoReembolso"), Valor("importeTotal"), Valor("identificacionProveedorReembolso"), Valor("tipoProveedorReembolso"), Valor("secuencialDocReembolso")));

                    var ride = (FileContentResult)Controlador(1001).DownloadFile(id).Result;
                    // The RIDE names the environment: PRUEBAS for 1, PRODUCCION for 2.
                    Assert.Contains(ambiente == "1" ? "(PRUEBAS)Tj" : "(PRODUCCION)Tj", MaestrosTests.Casos.TextoPdf(ride.FileContents));
                    var eml = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains(clave + ".pdf"));
                    Assert.Contains("\r\nTo: maria@ejemplo.ec\r\n", eml);
                    Assert.Contains(clave + ".xml\"", eml);
                    var otraVez = Controlador(1001);
                    // A second send of an authorized document is refused and returns to review.
                    Assert.Equal("RevisionDocumento", ((RedirectToRouteResult)otraVez.EnviarDocumentoManualSri_FacturaReembolso(id).Result).RouteValues["action"]);
                    Assert.Contains("El documento se encuentra autorizado.", (string)otraVez.TempData["notification"]);
                }
                // Restores the settings so the steps below, and later tests, run against
                // environment 1 and the saved reception address.
                SitioAspNet.Ajuste("AmbienteSri", "1");
                SriPendientesTests.Casos.Ajuste("SriRecepcionPruebas", recepcionPruebas);

                // Firmada pero no recibida (el SRI no respondió), se edita y la firma falla: no se envía el XML firmado antes de editarla.
                long pendiente = Crear(1001, Reembolso(e));
                // The unreachable address means the first send signs the document without the SRI
                // receiving it. The address is restored before the edit.
                SriPendientesTests.Casos.Ajuste("SriRecepcionPruebas", "http://127.0.0.1:9/");
                Controlador(1001).EnviarDocumentoManualSri_FacturaReembolso(pendiente).Wait();
                SriPendientesTests.Casos.Ajuste("SriRecepcionPruebas", recepcionPruebas);
                var editado = (DocumentoElectronicoFacturadorModel)((ViewResult)Controlador(1001).EditarDocumentoElectronico(pendiente)).Model;
                editado.Items[0].Cantidad = 3;
                Controlador(1001).EditarDocumentoElectronico(editado);
                using (var db = BaseDatos.Contexto())
                {
                    // Changing the stored certificate password makes the next signing fail.
                    db.Tbdatosfacturacionelectronicas.Single(c => c.Activo && c.FkEmpresa == e.PuntoVenta.IdEmpresa).Dfecontrasena = "otra";
                    db.SaveChanges();
                }
                var fallida = Controlador(1001);
                fallida.EnviarDocumentoManualSri_FacturaReembolso(pendiente).Wait();
                Assert.Contains("no se envio al SRI", (string)fallida.TempData["notification"]);
                using (var db = BaseDatos.Contexto())
                    Assert.Equal((false, (bool?)null), (db.DocumentoFacturaReembolsoCabeceras.Find(pendiente).DocFirmado.Value, db.DocumentoFacturaReembolsoCabeceras.Find(pendiente).DocAutorizado));

                // Un cliente sin correo: la factura llega al correo que se escribe.
                using (var db = BaseDatos.Contexto()) { db.Personas.Find(e.Cliente.IdPersona).Correo = ""; db.SaveChanges(); }
                Assert.True(new ZalviDex.Clases.EnvioCorreoClass().EnviarCorreoReembolsoAsync(incompleta, "contabilidad@reembolso.ec").Result);
                Assert.Single(Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText), c => c.Contains("\r\nTo: contabilidad@reembolso.ec\r\n"));

                long sinLineas = Crear(1001, Reembolso(e));
                // Deactivates all detail lines of this document, so its send must stop at the
                // empty-items validation.
                using (var db = BaseDatos.Contexto()) { db.DocumentoFacturaReembolsoDetalles.Where(c => c.IdDocumentoFacturaReembolsoCabecera == sinLineas).ToList().ForEach(c => c.Activo = false); db.SaveChanges(); }
                var vacia = Controlador(1001);
                Assert.Equal("RevisionDocumento", ((RedirectToRouteResult)vacia.EnviarDocumentoManualSri_FacturaReembolso(sinLineas).Result).RouteValues["action"]);
                Assert.Contains("Error. Número de articulos de la factura no puede ser vacío.", (string)vacia.TempData["notification"]);
            }
        }
    }
}
