/*
 * Exercises debit notes end to end through the controller. One case builds a company with a
 * debit-note numbering, registers a note, and reads it back through revision, edit, listing,
 * reports and pre-send validation. A second case signs the note, has the SRI authorize it, and
 * mails its XML and RIDE. Each xUnit fact only hands the name of a Casos method to
 * SitioAspNet.Correr, so all checks live in Casos. Empresa must run before Crear, because the note
 * takes its number from the sequence row Empresa adds, and EnvioSri uploads the signing
 * certificate before calling EnviarNDSri.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Xml.Linq;
using AgricolaData.Entities;
using Efacturity.Models.DocumentosElectronicosNotaDebito;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    /// <summary>
    /// Sharing the SRI collection with the invoice tests keeps xUnit from running these cases in
    /// parallel with them; both classes use the same database context, document folders and mail
    /// folder.
    /// </summary>
    [Collection("SRI")]
    public class NotaDebitoTests
    {
        [Fact]
        public void La_nota_de_debito_se_crea_con_su_numero_y_sus_totales_y_aparece_en_la_lista_y_en_su_revision()
            => SitioAspNet.Correr<Casos>(nameof(Casos.Crear));

        [Fact]
        public void La_nota_de_debito_se_firma_el_SRI_la_autoriza_y_el_correo_lleva_su_XML_y_su_RIDE()
            => SitioAspNet.Correr<Casos>(nameof(Casos.EnvioSri));

        public class Casos : SitioAspNet.EnSitio
        {
            /// <summary>
            /// Returns a NotaDebitoController acting for the given user id. The cases call it once
            /// per request and keep the instance whenever they must read its TempData or render its
            /// view.
            /// </summary>
            private static NotaDebitoController Controlador(long idUsuario) => ConfiguracionEmpresaTests.Casos.Controlador<NotaDebitoController>(idUsuario);

            /// <summary>Empresa con plan, cliente y numeración de notas de débito (tipo de documento 4, código SRI "05").</summary>
            private static (PuntoVenta PuntoVenta, Persona Cliente) Empresa(long idUsuario, string ruc)
            {
                // Reuses the invoice helper with invoice sequence 1, which already supplies the
                // plan, the client and the 15 % product; only the client and point of sale are
                // passed on.
                var e = OrdenFacturacionTests.Casos.Empresa(idUsuario, ruc, 1);
                using (var db = BaseDatos.Contexto())
                {
                    // SecuenciaDocumento 7 with CantidadCaracteres 9 is why the first note comes
                    // out as 001-001-000000007 in Crear.
                    db.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = e.PuntoVenta.IdEmpresa.Value, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdTipoDocumento = 4, SecuenciaDocumento = 7, CantidadCaracteres = 9 });
                    db.SaveChanges();
                }
                return (e.PuntoVenta, e.Cliente);
            }

            /// <summary>
            /// Posts a complete note of 10 on IdImpuesto 4 and returns the new note's id from the
            /// redirect to RevisionDocumento; a rejected model returns a view instead, and the cast
            /// throws.
            /// </summary>
            private static long Crear(long idUsuario, (PuntoVenta PuntoVenta, Persona Cliente) e)
            {
                // DocumentoModificaSecuencial is the number of the document being modified; it is
                // checked later in the edit form and as numDocModificado in the authorized XML.
                var modelo = new NotaDebitoModel
                {
                    IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdImpuesto = 4,
                    FechaEmision = DateTime.Now, Descripcion = "Intereses por mora", ValorMotivo = 10m, DocumentoModificaSecuencial = "001-001-000000009", DocumentoModificaFechaAutorizacion = DateTime.Today.AddDays(-3)
                };
                var resultado = (RedirectToRouteResult)Controlador(idUsuario).RegistrarNotaDebito(modelo);
                Assert.Equal("RevisionDocumento", resultado.RouteValues["action"]);
                return (long)resultado.RouteValues["id"];
            }

            public void Crear()
            {
                var e = Empresa(980, "0990000980001");
                var vacia = Controlador(980);
                // A note without description or value must come back as the form (ViewResult) and,
                // as the next check shows, leave no header saved for the company.
                Assert.IsType<ViewResult>(vacia.RegistrarNotaDebito(new NotaDebitoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, FechaEmision = DateTime.Now }));
                using (var db = BaseDatos.Contexto())
                    Assert.False(db.NotaDebitoCabeceras.Any(c => c.IdEmpresa == e.PuntoVenta.IdEmpresa));

                var formulario = Controlador(980);
                // Rendering the empty GET form must produce an input named ValorMotivo.
                Assert.Contains("name=\"ValorMotivo\"", MaestrosTests.Casos.Html(formulario, formulario.RegistrarNotaDebito(), "RegistrarNotaDebito"));
                long id = Crear(980, e);
                var revision = Controlador(980);
                var vista = (ViewResult)revision.RevisionDocumento(id);
                Assert.Contains("Intereses por mora", MaestrosTests.Casos.Html(revision, vista, "RevisionDocumento"));
                var nota = (NotaDebitoModel)vista.Model;
                // Value 10 at 15 % gives subtotal and taxed subtotal 10, VAT 1.5 and total 11.5.
                // The last 17 characters of Secuencial hold establishment, point and number, and
                // the two characters after the first eight of the access key must be 05.
                Assert.Equal(("001-001-000000007", 10m, 10m, 1.5m, 11.5m, "05"), (nota.Secuencial.Substring(nota.Secuencial.Length - 17), nota.ComprobantevSubtotal, nota.ComprobantevSubtotal12, nota.ComprobantevIvatotal, nota.ComprobantevTotal, nota.ClaveAccesoXML.Substring(8, 2)));

                // Raising the value to 20 and saving through EditarDocumentoElectronico redirects
                // back to the edit action; the list below then shows the recomputed total 23 (20
                // plus 3 of VAT).
                nota.ValorMotivo = 20m;
                Assert.Equal("EditarDocumentoElectronico", ((RedirectToRouteResult)Controlador(980).EditarDocumentoElectronico(nota)).RouteValues["action"]);
                var edicion = Controlador(980);
                // The edit form must keep the modified document number and preselect the saved
                // client and tax 4 in their dropdowns.
                var formularioEdicion = MaestrosTests.Casos.Html(edicion, edicion.EditarDocumentoElectronico(id), "EditarDocumentoElectronico");
                Assert.Contains("001-001-000000009", formularioEdicion);
                Assert.Contains("<option selected=\"selected\" value=\"" + e.Cliente.IdPersona + "\">", formularioEdicion);
                Assert.Contains("<option selected=\"selected\" value=\"4\">", formularioEdicion);
                var listado = Controlador(980);
                // The fifth argument filters to notes not yet sent. The edited note must be the
                // only one listed, with total 23, and the pending count must be 1.
                var pagina = (ViewResult)listado.Index(null, null, null, null, "noenviados", null);
                Assert.Contains("Intereses por mora", MaestrosTests.Casos.Html(listado, pagina, "Index"));
                var lista = (ListarNotasDebitoViewModel)pagina.Model;
                Assert.Equal((id, 23m, 1), (lista.DocumentoElectronicos.Single().IdNotaDebitoCabecera, lista.DocumentoElectronicos.Single().ComprobantevTotal, lista.NumDocNoEnviados));

                // Both report formats must return content for a range covering today. For EXCEL
                // the bytes are opened as an .xlsx zip, and some entry must hold a cell value 23,
                // with or without zero decimals (23, 23.0, 23.00).
                foreach (var formato in new[] { "PDF", "EXCEL" })
                {
                    var archivo = (FileContentResult)Controlador(980).ReportDocumentosElectronicos(new ListarNotasDebitoViewModel { FechaDesde = DateTime.Today.AddDays(-1), FechaHasta = DateTime.Today, ExtensionDoc = formato });
                    Assert.True(archivo.FileContents.Length > 0);
                    if (formato == "EXCEL")
                        using (var libro = new System.IO.Compression.ZipArchive(new MemoryStream(archivo.FileContents)))
                            Assert.Contains(libro.Entries, h => System.Text.RegularExpressions.Regex.IsMatch(new StreamReader(h.Open()).ReadToEnd(), "<v>23(\\.0+)?</v>"));
                }

                // Marking the note as voided directly in the database makes the pre-send
                // validation refuse it with this exact message.
                using (var db = BaseDatos.Contexto()) { db.NotaDebitoCabeceras.Find(id).DocAnulado = true; db.SaveChanges(); }
                var anulada = new ZalviDex.Clases.ValidarDocumentosClass().ValidacionNotaDebitoAntesEnvio(id);
                Assert.Equal((false, "Error. La nota de débito  se encuentra anulada."), (anulada.Exitoso, anulada.Mensaje));
            }

            public void EnvioSri()
            {
                // This case uses a different user and RUC from Crear, so the two do not share
                // company rows; the RUC also names the folder of authorized notes read below.
                var e = Empresa(981, "0990000981001");
                using (var db = BaseDatos.Contexto())
                {
                    // Fills the buyer identification from its RUC and sets an address, and gives
                    // the company a trade name and address only where none is stored, before the
                    // note is signed.
                    var cliente = db.Personas.Find(e.Cliente.IdPersona);
                    cliente.Identificacion = cliente.Ruc; cliente.Direccion = "Av. 9 de Octubre";
                    var empresa = db.Empresas.Find(e.PuntoVenta.IdEmpresa);
                    empresa.NombreComercial = empresa.NombreComercial ?? "Comercial 981"; empresa.Direccion = empresa.Direccion ?? "Quito";
                    db.SaveChanges();
                }
                // Uploads the test .p12 with its password through the base controller. Wait blocks
                // until the upload finishes, because EnviarNDSri runs right after.
                ConfiguracionEmpresaTests.Casos.Controlador<BaseController>(981).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", File.ReadAllBytes(SriTests.P12))).Wait();
                long id = Crear(981, e);
                // A successful send redirects to Index; the database flags then confirm that the
                // note was both signed and authorized.
                Assert.Equal("Index", ((RedirectToRouteResult)Controlador(981).EnviarNDSri(id).Result).RouteValues["action"]);
                string clave;
                using (var db = BaseDatos.Contexto())
                {
                    var d = db.NotaDebitoCabeceras.Find(id);
                    Assert.Equal((true, true), (d.DocFirmado.Value, d.DocAutorizado.Value));
                    clave = d.ClaveAccesoXML;
                }
                // The authorized file holds the SRI response, and numeroAutorizacion must equal
                // the access key stored on the note.
                var autorizado = XDocument.Parse(File.ReadAllText(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\0990000981001\ND\documentosautorizados\" + clave + ".xml"))).Root;
                Assert.Equal(("AUTORIZADO", clave), (autorizado.Element("estado").Value, autorizado.Element("numeroAutorizacion").Value));
                // The comprobante element carries the signed note as text, so it is parsed a
                // second time.
                var nota = XDocument.Parse(autorizado.Element("comprobante").Value).Root;
                // Expected values trace from Crear: code 05, the modified number, the reason, base
                // 10.00, VAT 1.50 and total 11.50. First takes the first valor in document order.
                Assert.Equal(("notaDebito", "05", "001-001-000000009", "Intereses por mora", "10.00", "1.50", "11.50"), (nota.Name.LocalName, nota.Descendants("codDoc").Single().Value,
                    nota.Descendants("numDocModificado").Single().Value, nota.Descendants("razon").Single().Value, nota.Descendants("baseImponible").Single().Value, nota.Descendants("valor").First().Value, nota.Descendants("valorTotal").Single().Value));

                // The RIDE PDF is named after the access key, and its text shows PRUEBAS as a PDF
                // text operand.
                var ride = Controlador(981).GenerarRideNc(id, 981).Result;
                Assert.Equal(clave + ".pdf", ride.FileDownloadName);
                Assert.Contains("(PRUEBAS)Tj", MaestrosTests.Casos.TextoPdf(ride.FileContents));
                // EnvioCorreoAsync answers with JSON data that serializes to the string OK.
                Assert.Equal("\"OK\"", Newtonsoft.Json.JsonConvert.SerializeObject(Controlador(981).EnvioCorreoAsync(id, "cobranzas.nd981@ejemplo.ec").Result.Data));
                // Exactly one .eml must exist for each recipient: the client's stored address and
                // the extra one passed above. Each must carry the PDF and attach the XML named by
                // the key.
                foreach (var destino in new[] { "maria@ejemplo.ec", "cobranzas.nd981@ejemplo.ec" })
                {
                    var eml = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains(clave + ".pdf") && c.Contains("\r\nTo: " + destino + "\r\n"));
                    Assert.Contains("filename=" + clave + ".xml", eml);
                }
            }
        }
    }
}
