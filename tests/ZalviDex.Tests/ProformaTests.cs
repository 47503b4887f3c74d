/*
 * End-to-end tests of the proforma workflow, driven through the MVC controllers: creating,
 * revising, editing, listing, exporting, printing to PDF, emailing, and turning a proforma into an
 * invoice. Each fact passes the name of a method on the nested Casos class to SitioAspNet.Correr.
 * Every case seeds its own company under a distinct user id through Empresa, which also registers
 * the proforma numbering. Most cases then save the standard two-line proforma through Proforma.
 * Results are read by casting action results to their models, redirects or files, and compared
 * with totals worked out by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using AgricolaData.Entities;
using AgricolaMVC.Controllers;
using Efacturity.Models;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    public class ProformaTests
    {
        [Fact]
        public void La_proforma_de_dos_lineas_se_numera_guarda_sus_totales_se_edita_y_se_lista_y_exporta()
            => SitioAspNet.Correr<Casos>(nameof(Casos.CrearEditarListar));

        [Fact]
        public void Imprimir_la_proforma_escribe_su_PDF_los_correos_del_cliente_y_la_empresa_lo_llevan_una_vez_y_se_imprime_otra_vez()
            => SitioAspNet.Correr<Casos>(nameof(Casos.ImprimirYCorreo));

        [Fact]
        public void La_proforma_con_un_producto_no_objeto_de_IVA_sin_unidad_da_su_subtotal_se_imprime_y_su_edicion_invalida_queda_en_el_formulario()
            => SitioAspNet.Correr<Casos>(nameof(Casos.NoObjetoSinUnidad));

        [Fact]
        public void La_factura_hecha_desde_la_proforma_lleva_su_cliente_y_sus_lineas()
            => SitioAspNet.Correr<Casos>(nameof(Casos.FacturaDesdeProforma));

        /// <summary>
        /// Each public method here is one scenario that the facts above reach by name. The user ids
        /// 920 to 924 keep each scenario's company, sequences and client apart.
        /// </summary>
        public class Casos : SitioAspNet.EnSitio
        {
            /// <summary>
            /// Each call builds a new controller bound to the given user, so no controller state
            /// carries over between actions.
            /// </summary>
            private static ProformaController Controlador(long idUsuario) => SitioAspNet.Controlador<ProformaController>(idUsuario);

            /// <summary>Empresa con plan, secuencia "Proforma" de la empresa (dada en Numeración de documentos) y de facturas, un cliente y dos productos: IVA 15 % y 0 %.</summary>
            private static (PuntoVenta PuntoVenta, Persona Cliente, Producto Iva15, Producto Iva0) Empresa(long idUsuario, string ruc, long secuencia)
            {
                // The point of sale comes first: its company, establishment and point ids feed
                // every row added below.
                var puntoVenta = BaseDatos.Empresa(idUsuario);
                using (var db = BaseDatos.Contexto())
                {
                    var empresa = db.Empresas.Find(puntoVenta.IdEmpresa);
                    empresa.Ruc = ruc; empresa.IdUsuario = idUsuario;
                    // The active plan runs from one day ago to one year ahead, so it covers the
                    // moment the test runs.
                    db.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, IdTipoPlan = 3, FechaInicialPlan = DateTime.Now.AddDays(-1), FechaFinalPlan = DateTime.Now.AddYears(1) });
                    // This is the sequence row with document type 2, starting at 1 with 9
                    // characters. FacturaDesdeProforma expects it to number the invoice as
                    // 001-001-000000001.
                    db.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = puntoVenta.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 2, SecuenciaDocumento = 1, CantidadCaracteres = 9 });
                    var cliente = db.Personas.Add(new Persona { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "0912345678", RazonSocial = "María Pérez", Direccion = "Urdesa Central", Correo = "cliente" + idUsuario + "@ejemplo.ec" });
                    var iva15 = db.Productos.Add(new Producto { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoArticulo = 1, IdImpuesto = 4, IdUnidadMedida = 1, Codigo = "P1", Nombre = "Abono 15", Precio = 10m });
                    var iva0 = db.Productos.Add(new Producto { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoArticulo = 1, IdImpuesto = 2, IdUnidadMedida = 1, Codigo = "P2", Nombre = "Semilla 0", Precio = 5.5m });
                    // Saving fills in the generated keys on the client and product entities, which
                    // the returned tuple and later calls depend on.
                    db.SaveChanges();
                    // El tipo "Proforma" de la lista de Numeración de documentos, sin establecimiento ni punto de venta.
                    var numeracion = SitioAspNet.Controlador<NumeracionDocumentosController>(idUsuario);
                    numeracion.Registrar();
                    // The GET action fills ViewBag.IdTipoDocumento. The option whose trimmed text
                    // is "Proforma" supplies the type id, so the test does not hard-code it.
                    var proforma = ((SelectList)numeracion.ViewBag.IdTipoDocumento).Single(t => t.Text.Trim() == "Proforma").Value;
                    // The POST goes to a new controller and sets the starting number for that
                    // type. In CrearEditarListar, 7 becomes the secuencial 000000007.
                    SitioAspNet.Controlador<NumeracionDocumentosController>(idUsuario).Registrar(new AgricolaData.ViewModel.ItemNumeracionDocumentoVIewModel { IdTipoDocumento = long.Parse(proforma), Secuencia = secuencia });
                    return (puntoVenta, cliente, iva15, iva0);
                }
            }

            /// <summary>Abre el formulario y guarda una proforma: 2 × 10 con 10 % de descuento (IVA 15 %) y 1 × 5,50 (IVA 0 %).</summary>
            private static long Proforma(long idUsuario, (PuntoVenta PuntoVenta, Persona Cliente, Producto Iva15, Producto Iva0) e)
            {
                // The GET form supplies a model whose Items list is ready to receive lines.
                var modelo = (CotizacionModel)((ViewResult)Controlador(idUsuario).Registrar()).Model;
                modelo.IdPersona = e.Cliente.IdPersona;
                modelo.Descripcion = "Cotización de marzo";
                modelo.Items.Add(new ItemCotizacionCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 2, Precio = 10m, Descuento = 10m });
                modelo.Items.Add(new ItemCotizacionCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 5.5m });
                // A successful save redirects to Revision. The new proforma's id comes back in the
                // route values.
                var redirige = (RedirectToRouteResult)Controlador(idUsuario).Registrar(modelo);
                Assert.Equal("Revision", redirige.RouteValues["action"]);
                return (long)redirige.RouteValues["id"];
            }

            public void CrearEditarListar()
            {
                var e = Empresa(920, "0990000920001", 7);
                var id = Proforma(920, e);

                // Expected totals: 2 × 10 = 20, minus 10 % gives 18 and a discount of 2. IVA on 18
                // at 15 % is 2.7. Adding 5.5 at 0 % gives 18 + 5.5 + 2.7 = 26.2.
                var revision = (CotizacionModel)((ViewResult)Controlador(920).Revision(id)).Model;
                Assert.Equal(("000000007", 18m, 5.5m, 2.7m, 2m, 26.2m), (revision.Secuencial, revision.ComprobantevSubtotal12.Value, revision.ComprobantevSubtotal0, revision.ComprobantevIvatotal, revision.TotalDescuento, revision.ComprobantevTotal));
                var lineas = (System.Collections.Generic.List<ItemCotizacionCabeceraModel>)((PartialViewResult)Controlador(920).DetalleProforma(id)).Model;
                // The 15 % line totals 18 + 2.7 = 20.7. The expected order assumes the 15 %
                // product received the lower id.
                Assert.Equal(new[] { 20.7m, 5.5m }, lineas.OrderBy(c => c.IdProducto).Select(c => c.Total));

                var edicion = (CotizacionModel)((ViewResult)Controlador(920).EditarDocumentoElectronico(id)).Model;
                // Doubling the 0 % line raises its subtotal from 5.5 to 11. The total becomes 18 +
                // 11 + 2.7 = 31.7.
                edicion.Items.Single(c => c.IdProducto == e.Iva0.IdProducto).Cantidad = 2;
                var guardada = (RedirectToRouteResult)Controlador(920).EditarDocumentoElectronico(edicion);
                // User 921 does not own this proforma. The edit request is answered with a
                // redirect to Proforma/Revision instead of the form.
                var ajena = (RedirectToRouteResult)Controlador(921).EditarDocumentoElectronico(id);

                Assert.Equal(("EditarDocumentoElectronico", id), ((string)guardada.RouteValues["action"], (long)guardada.RouteValues["id"]));
                Assert.Equal(("Revision", "Proforma"), ((string)ajena.RouteValues["action"], (string)ajena.RouteValues["controller"]));
                // The list is filtered only by client, so exactly one proforma is expected.
                var lista = (ZalviDex.Models.ListarProformasViewModel)((ViewResult)Controlador(920).Index(null, null, e.Cliente.IdPersona, null, null)).Model;
                var editada = Assert.Single(lista.DocumentoElectronicos);
                Assert.Equal(("000000007", 11m, 31.7m), (editada.Secuencial, editada.ComprobantevSubtotal0, editada.ComprobantevTotal));
                using (var db = BaseDatos.Contexto())
                {
                    // Editing must leave both lines active rather than adding new ones.
                    Assert.Equal(2, db.ProformaDetalles.Count(c => c.Activo && c.IdProformaCabecera == id));
                    // After one proforma saved from 7, the company's type-1 sequence row must read
                    // 8.
                    Assert.Equal(8, db.SecuenciaDocumentos.Single(c => c.IdEmpresa == e.PuntoVenta.IdEmpresa && c.IdTipoDocumento == 1).SecuenciaDocumento);
                }
                // The export covers today's date range. "%PDF" is the header every PDF file starts
                // with.
                var exportado = (FileContentResult)Controlador(920).ReportDocumentosElectronicos(new ZalviDex.Models.ListarDocumentosElectronicosViewModel { FechaDesde = DateTime.Today, FechaHasta = DateTime.Today, ExtensionDoc = "PDF" });
                Assert.Equal(("Documentos Electronicos.pdf", "%PDF"), (exportado.FileDownloadName, Encoding.ASCII.GetString(exportado.FileContents, 0, 4)));
            }

            public void ImprimirYCorreo()
            {
                var e = Empresa(922, "0990000922001", 1);
                var id = Proforma(922, e);

                // Calling .Result blocks until the asynchronous print action finishes.
                var pdf = (FileContentResult)Controlador(922).ReportProformaAsync(id).Result;

                Assert.Equal(("Proforma_000000001.pdf", "%PDF"), (pdf.FileDownloadName, Encoding.ASCII.GetString(pdf.FileContents, 0, 4)));
                // The second argument is a rooted path, so Path.Combine returns it unchanged.
                var escrito = Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\Proforma\0990000922001\Proforma_000000001.pdf");
                Assert.Equal(pdf.FileContents, File.ReadAllBytes(escrito));
                // Every captured message is read as raw MIME text, so headers are matched with
                // their CRLF line breaks.
                var correos = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).ToList();
                var cliente = correos.Single(c => c.Contains("\r\nTo: cliente922@ejemplo.ec\r\n"));
                Assert.Contains("\r\nSubject: Se ha generado una nueva proforma\r\n", cliente);
                // Exactly one attachment part is allowed, even if the PDF was attached on more
                // than one path.
                Assert.Single(Regex.Matches(cliente, "content-disposition: attachment", RegexOptions.IgnoreCase).Cast<Match>());
                Assert.Contains("Proforma_000000001.pdf\"", cliente);
                // Line breaks are removed because base64 bodies are wrapped across lines. The
                // first 60 base64 characters identify the attached PDF.
                Assert.Contains(Convert.ToBase64String(pdf.FileContents).Substring(0, 60), cliente.Replace("\r\n", ""));
                Assert.Contains(correos, c => c.Contains("\r\nTo: empresa@ejemplo.ec\r\n") && c.Contains("Proforma_000000001.pdf\""));

                // Tras los correos (los de la impresión y "Enviar correo") el PDF ya no queda abierto: imprimirla otra vez lo reescribe entero.
                Assert.Equal("OK", Controlador(922).EnvioCorreoAsync(id, "otro922@ejemplo.ec").Result.Data);
                // Opening the file for writing throws if another handle still holds it open. So
                // this line passes only once the emails have released the PDF.
                File.Open(escrito, FileMode.Open, FileAccess.Write).Dispose();
                var otra = (FileContentResult)Controlador(922).ReportProformaAsync(id).Result;
                Assert.Equal("%PDF", Encoding.ASCII.GetString(otra.FileContents, 0, 4));
                Assert.Equal(otra.FileContents, File.ReadAllBytes(escrito));
            }

            public void NoObjetoSinUnidad()
            {
                var e = Empresa(924, "0990000924001", 1);
                // This product has no unit of measure and a different tax id. The totals below
                // show it adds no IVA.
                var flete = new Producto { Activo = true, IdEmpresa = e.Iva15.IdEmpresa, IdTipoArticulo = 2, IdImpuesto = 6, Codigo = "P3", Nombre = "Flete", Precio = 4m };
                using (var db = BaseDatos.Contexto())
                {
                    db.Productos.Add(flete);
                    db.SaveChanges();
                }
                var modelo = (CotizacionModel)((ViewResult)Controlador(924).Registrar()).Model;
                modelo.IdPersona = e.Cliente.IdPersona;
                modelo.Items.Add(new ItemCotizacionCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 2, Precio = 10m, Descuento = 10m });
                modelo.Items.Add(new ItemCotizacionCabeceraModel { IdProducto = flete.IdProducto, Cantidad = 1, Precio = 4m });
                var id = (long)((RedirectToRouteResult)Controlador(924).Registrar(modelo)).RouteValues["id"];

                var revision = (CotizacionModel)((ViewResult)Controlador(924).Revision(id)).Model;
                var pdf = (FileContentResult)Controlador(924).ReportProformaAsync(id).Result;
                var invalida = Controlador(924);
                // Adding a model error by hand forces the invalid-model path of the edit POST.
                invalida.ModelState.AddModelError("FechaEmision", "The FechaEmision field is required.");
                revision.Descripcion = "Con flete";
                var formulario = Assert.IsType<ViewResult>(invalida.EditarDocumentoElectronico(revision));

                // Subtotal: 18 + 4 = 22. Only the 15 % line is taxed, so the total is 22 + 2.7 =
                // 24.7.
                Assert.Equal((22m, 24.7m), (revision.ComprobantevSubtotal, revision.ComprobantevTotal));
                Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf.FileContents, 0, 4));
                // The invalid form is shown again with the user's edited description kept.
                Assert.Equal("Con flete", ((CotizacionModel)formulario.Model).Descripcion);
            }

            public void FacturaDesdeProforma()
            {
                var e = Empresa(923, "0990000923001", 3);
                var id = Proforma(923, e);

                // Passing the proforma id to the invoice form pre-fills it with the proforma's
                // client, description and lines.
                var formulario = (DocumentoElectronicoModel)((ViewResult)SitioAspNet.Controlador<OrdenFacturacionController>(923).RegistrarDocumento((long?)id)).Model;
                // The establishment, point of sale and payment form are not taken from the
                // proforma, so they are set before posting.
                formulario.IdEstablecimiento = e.PuntoVenta.IdEstablecimiento; formulario.IdPuntoVenta = e.PuntoVenta.IdPuntoVenta; formulario.IdFormaPago = 1;
                var redirige = (RedirectToRouteResult)SitioAspNet.Controlador<OrdenFacturacionController>(923).RegistrarDocumento(formulario);
                var factura = (DocumentoElectronicoModel)((ViewResult)SitioAspNet.Controlador<OrdenFacturacionController>(923).RevisionDocumento((long)redirige.RouteValues["id"])).Model;

                Assert.Equal(("Cotización de marzo", e.Cliente.IdPersona, 26.2m), (formulario.Descripcion, formulario.IdPersona, formulario.ComprobantevTotal));
                // The invoice keeps the proforma's totals (18 + 5.5 + 2.7 = 26.2) and takes its
                // client name from the proforma's client.
                Assert.Equal(("001-001-000000001", "María Pérez", 18m, 5.5m, 26.2m), (factura.Secuencial, factura.NombrePersona, factura.ComprobantevSubtotal12.Value, factura.ComprobantevSubtotal0, factura.ComprobantevTotal));
                // Each line keeps its quantity, price and discount. Only the 15 % line differs
                // from its base amount, at 20.7.
                Assert.Equal(new[] { ("Abono 15", 2m, 10m, 10m, 20.7m), ("Semilla 0", 1m, 5.5m, 0m, 5.5m) },
                    factura.Items.OrderBy(c => c.IdProducto).Select(c => (c.NombreProducto, c.Cantidad, c.Precio, c.Descuento, c.Total)));
            }
        }
    }
}
