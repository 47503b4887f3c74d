/*
 * Exercises the electronic-document list controller inside the hosted site. Each fact hands one
 * method of the nested Casos class to SitioAspNet.Correr, which runs it there. The cases seed a
 * company through OrdenFacturacionTests.Casos.Empresa, create invoices through the invoicing
 * screen and set their states directly in the database. They then drive the list, detail, edit,
 * cancel, collect, download, export and email actions, checking both the returned models and the
 * rendered HTML. A fresh controller is built for each action, so each TempData notification read
 * belongs to that action alone.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using AgricolaData.Entities;
using Efacturity.Logic.General;
using Efacturity.Models;
using Xunit;
using ZalviDex.Controllers;
using ZalviDex.Models;

namespace ZalviDex.Tests
{
    public class DocumentosElectronicosTests
    {
        [Fact]
        public void La_lista_cuenta_los_documentos_por_estado_y_los_filtros_la_acotan()
            => SitioAspNet.Correr<Casos>(nameof(Casos.ContadoresYFiltros));

        [Fact]
        public void Un_documento_se_anula_y_solo_se_edita_el_que_no_esta_autorizado()
            => SitioAspNet.Correr<Casos>(nameof(Casos.AnularYEditar));

        [Fact]
        public void La_factura_autorizada_da_su_RIDE_A4_y_POS_su_XML_la_lista_se_exporta_y_se_envia_por_correo()
            => SitioAspNet.Correr<Casos>(nameof(Casos.DescargasYCorreo));

        [Fact]
        public void Las_facturas_creadas_a_la_vez_en_un_punto_de_venta_llevan_numeros_distintos()
            => SitioAspNet.Correr<Casos>(nameof(Casos.FacturasALaVez));

        public class Casos : SitioAspNet.EnSitio
        {
            /// <summary>
            /// Builds the controller signed in as the given user id. In these cases the user id
            /// matches the number passed to Empresa for the company.
            /// </summary>
            private static DocumentosElectronicosController Controlador(long idUsuario) => SitioAspNet.Controlador<DocumentosElectronicosController>(idUsuario);

            /// <summary>Facturas de la empresa, hechas por la pantalla de facturas (una línea de 15 % y otra de 0 %), con la forma de pago dada.</summary>
            private static long[] Facturas(long idUsuario, (PuntoVenta PuntoVenta, Persona Cliente, Producto Iva15, Producto Iva0) e, params long[] formasPago)
                => formasPago.Select(formaPago =>
                {
                    // Creates one invoice per payment method in formasPago. Each has 2 × 10.00 on
                    // the 15 % product and 1 × 5.50 on the 0 % product, so each totals 20.00 +
                    // 5.50 + 3.00 VAT = 28.50.
                    var factura = new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = formaPago, FechaEmision = DateTime.Now, FechaVencimiento = DateTime.Now };
                    factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 2, Precio = 10m });
                    factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 5.5m });
                    // The new header id is read from the route values of the redirect. Any other
                    // kind of result would fail here with an invalid cast.
                    return (long)((RedirectToRouteResult)OrdenFacturacionTests.Casos.Controlador(idUsuario).RegistrarDocumento(factura)).RouteValues["id"];
                }).ToArray();

            /// <summary>
            /// Loads one header by key, applies the change and saves it in its own context. This
            /// sets states such as signed, authorized or SRI error without going through the
            /// controllers.
            /// </summary>
            private static void Cambiar(long id, Action<DocumentoCabecera> cambio)
            {
                using (var db = BaseDatos.Contexto())
                {
                    cambio(db.DocumentoCabecera.Find(id));
                    db.SaveChanges();
                }
            }

            /// <summary>
            /// Calls Index with only the state tab, document code and payment-method filters set,
            /// and returns the list model.
            /// </summary>
            private static ListarDocumentosElectronicosViewModel Lista(long idUsuario, string estado = null, string codigo = null, long? formaPago = null)
                => (ListarDocumentosElectronicosViewModel)((ViewResult)Controlador(idUsuario).Index(null, null, null, null, estado, codigo, formaPago)).Model;

            public void FacturasALaVez()
            {
                var e = OrdenFacturacionTests.Casos.Empresa(907, "0990000907001", 1);
                // The barrier releases the six tasks only after all have arrived, so the six
                // invoices are registered at the same moment. LongRunning gives each task its own
                // thread, so tasks that are waiting don't hold back those still to start.
                var inicio = new System.Threading.Barrier(6);
                var ids = Enumerable.Range(0, 6).Select(_ => System.Threading.Tasks.Task.Factory.StartNew(() => { inicio.SignalAndWait(); return Facturas(907, e, 1).Single(); },
                    System.Threading.Tasks.TaskCreationOptions.LongRunning)).ToArray().Select(h => h.Result).ToList();
                using (var db = BaseDatos.Contexto())
                    Assert.Equal(6, db.DocumentoCabecera.Where(c => ids.Contains(c.IdDocumentoCabecera)).Select(c => c.Secuencial).Distinct().Count());
            }

            public void ContadoresYFiltros()
            {
                var e = OrdenFacturacionTests.Casos.Empresa(900, "0990000900001", 1);
                // Payment methods 1, 1, 6, 6, 1 in that order, so the later filter by method 6
                // expects exactly ids[2] and ids[3].
                var ids = Facturas(900, e, 1, 1, 6, 6, 1);
                // Dos autorizadas (una se cobra), una anulada, una que el SRI devolvió y una sin enviar.
                Cambiar(ids[0], d => { d.DocFirmado = true; d.DocAutorizado = true; });
                Cambiar(ids[1], d => { d.DocFirmado = true; d.DocAutorizado = true; });
                Cambiar(ids[3], d => { d.DocFirmado = true; d.MensajeErrorDocAutorizado = "DEVUELTA: CLAVE ACCESO REGISTRADA"; });
                // Collects the same authorized invoice twice. The first call succeeds and the
                // second must be refused.
                var cobro = (ModeloBaseRespuesta)Controlador(900).CobrarDocumentoElectronico(ids[1]).Data;
                var otroCobro = (ModeloBaseRespuesta)Controlador(900).CobrarDocumentoElectronico(ids[1]).Data;
                var anulacion = (ModeloBaseRespuesta)Controlador(900).AnularDocumentos(new[] { ids[2] }).Data;
                // Otra empresa: sus documentos no se ven.
                Facturas(901, OrdenFacturacionTests.Casos.Empresa(901, "0990000901001", 1), 1);

                var lista = Controlador(900);
                // Renders the Index view to HTML, so the error badge text and the fifth invoice's
                // number are checked in the markup.
                var pagina = MaestrosTests.Casos.Html(lista, lista.Index(null, null, null, null, null, null, null), "Index");
                var todos = Lista(900);

                Assert.True(cobro.Exitoso);
                Assert.False(otroCobro.Exitoso);
                Assert.True(anulacion.Exitoso);
                // Tuple order is total, emitted, sent, not sent, cancelled, collected, with
                // errors. The cancelled one is ids[2], the collected one ids[1] and the one with
                // errors ids[3].
                Assert.Equal((5, 4, 2, 2, 1, 1, 1), (todos.NumDocTotales, todos.NumDocEmitidos, todos.NumDocEnviados, todos.NumDocNoEnviados, todos.NumDocAnulados, todos.NumDocCobrados, todos.NumDocumentosError));
                // Exactly these five ids, in any order, so the invoice of company 901 is not
                // listed.
                Assert.Equal(ids.OrderBy(c => c), todos.DocumentoElectronicos.Select(c => c.IdDocumentoCabecera).OrderBy(c => c));
                Assert.Contains("Con errores (1)", pagina);
                Assert.Contains("001-001-000000005", pagina);
                Assert.Equal(new[] { ids[2] }, Lista(900, "anulados").DocumentoElectronicos.Select(c => c.IdDocumentoCabecera));
                Assert.Equal(new[] { ids[1] }, Lista(900, "cobrados").DocumentoElectronicos.Select(c => c.IdDocumentoCabecera));
                Assert.Equal(new[] { ids[3] }, Lista(900, "errores").DocumentoElectronicos.Select(c => c.IdDocumentoCabecera));
                Assert.Equal(new[] { ids[0], ids[1] }, Lista(900, "autorizados").DocumentoElectronicos.Select(c => c.IdDocumentoCabecera).OrderBy(c => c));
                Assert.Equal(new[] { ids[2], ids[3] }, Lista(900, formaPago: 6).DocumentoElectronicos.Select(c => c.IdDocumentoCabecera).OrderBy(c => c));
                // Invoices are numbered in creation order, so the fifth one created carries
                // 001-001-000000005.
                Assert.Equal(new[] { ids[4] }, Lista(900, codigo: "001-001-000000005").DocumentoElectronicos.Select(c => c.IdDocumentoCabecera));

                // El detalle y los errores de un documento se abren aunque esté autorizado.
                var detalle = Controlador(900);
                Assert.Contains("Abono 15", MaestrosTests.Casos.Html(detalle, detalle.DetalleDocumento(ids[0]), "_DetalleDocumento"));
                var errores = Controlador(900);
                Assert.Contains("DEVUELTA: CLAVE ACCESO REGISTRADA", MaestrosTests.Casos.Html(errores, errores.ErroresDocumentos(ids[3]), "_ErroresDocumento"));
            }

            public void AnularYEditar()
            {
                var e = OrdenFacturacionTests.Casos.Empresa(902, "0990000902001", 1);
                var ids = Facturas(902, e, 1, 1, 1);
                Cambiar(ids[0], d => { d.DocFirmado = true; d.DocAutorizado = true; });

                // La autorizada no se edita: el formulario lleva a la revisión y lo que se envía se rechaza.
                var formulario = Controlador(902);
                var aRevision = (RedirectToRouteResult)formulario.EditarDocumentoElectronico(ids[0]);
                var envio = Controlador(902);
                var autorizada = new DocumentoElectronicoModel { IdDocumentoCabecera = ids[0], IdPersona = e.Cliente.IdPersona, IdFormaPago = 1 };
                autorizada.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 100, Precio = 1m });
                // The posted model would replace the lines with 100 × 1.00 at 0 %. The checks at
                // the end show the authorized header still totals 28.50 with its two original
                // lines.
                envio.EditarDocumentoElectronico(autorizada);
                Assert.Equal(("RevisionDocumento", "OrdenFacturacion"), (aRevision.RouteValues["action"], aRevision.RouteValues["controller"]));
                Assert.Contains("No se puede editar documentos ya autorizados.", (string)formulario.TempData["notification"]);
                Assert.Contains("No se puede editar documentos ya autorizados.", (string)envio.TempData["notification"]);

                // La no autorizada: se cambia la cantidad de una línea, se agrega otra y se quita la de 0 %.
                var edicion = Controlador(902);
                var resultado = edicion.EditarDocumentoElectronico(ids[1]);
                var formularioEdicion = MaestrosTests.Casos.Html(edicion, resultado, "EditarDocumentoElectronico");
                Assert.Contains("name=\"Items[0].Cantidad\"", formularioEdicion);
                Assert.Contains("<option selected=\"selected\" value=\"" + e.Cliente.IdPersona + "\">", formularioEdicion);
                // The model behind the edit form carries the stored lines with their
                // IdDocumentoDetalle, which EliminarItem needs later.
                var modelo = (DocumentoElectronicoModel)((ViewResult)resultado).Model;
                var linea15 = modelo.Items.Single(c => c.IdProducto == e.Iva15.IdProducto);
                // Traced totals: the 15 % line goes to 3 × 10.00 = 30.00, and a new 1 × 4.00 line
                // brings the 15 % subtotal to 34.00. Removing the 5.50 line leaves 0 at 0 %, so
                // VAT is 5.10 and the total 39.10, with two active lines.
                linea15.Cantidad = 3;
                modelo.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 1, Precio = 4m });
                var guardado = Controlador(902);
                var vuelta = (RedirectToRouteResult)guardado.EditarDocumentoElectronico(modelo);
                // Removal is a separate action keyed by detail id, done after the save. Its effect
                // shows up as the active line count checked below.
                var quitar = (ModeloBaseRespuesta)Controlador(902).EliminarItem(modelo.Items.Single(c => c.IdProducto == e.Iva0.IdProducto).IdDocumentoDetalle).Data;
                Assert.Equal(ids[1], vuelta.RouteValues["id"]);
                Assert.Contains("Cambios guardados exitosamente", (string)guardado.TempData["notification"]);
                Assert.True(quitar.Exitoso);

                // Se anula otra; la anulada ya no se edita.
                var anulacion = (ModeloBaseRespuesta)Controlador(902).AnularDocumentos(new[] { ids[2] }).Data;
                var editarAnulada = Controlador(902);
                // Editing the cancelled document must be refused with its own message.
                editarAnulada.EditarDocumentoElectronico(new DocumentoElectronicoModel { IdDocumentoCabecera = ids[2], IdPersona = e.Cliente.IdPersona, IdFormaPago = 1 });
                Assert.True(anulacion.Exitoso);
                Assert.Contains("No se puede editar un documento anulado.", (string)editarAnulada.TempData["notification"]);
                Assert.Equal(new[] { ids[2] }, Lista(902, "anulados").DocumentoElectronicos.Select(c => c.IdDocumentoCabecera));
                long idEditada = ids[1], idAutorizada = ids[0];
                using (var db = BaseDatos.Contexto())
                {
                    var editada = db.DocumentoCabecera.Find(idEditada);
                    Assert.Equal((34m, 0m, 34m, 5.1m, 39.1m), (editada.ComprobantevSubtotal12.Value, editada.ComprobantevSubtotal0, editada.ComprobantevSubtotal, editada.ComprobantevIvatotal, editada.ComprobantevTotal));
                    Assert.Equal(2, db.DocumentoDetalles.Count(c => c.Activo && c.IdDocumentoCabecera == idEditada));
                    var intacta = db.DocumentoCabecera.Find(idAutorizada);
                    Assert.Equal((28.5m, 2), (intacta.ComprobantevTotal, db.DocumentoDetalles.Count(c => c.Activo && c.IdDocumentoCabecera == idAutorizada)));
                    Assert.Equal(true, db.DocumentoCabecera.Find(ids[2]).DocAnulado);
                }
            }

            public void DescargasYCorreo()
            {
                var e = OrdenFacturacionTests.Casos.Empresa(903, "0990000903001", 1);
                var id = Facturas(903, e, 6).Single();
                // Registers the PKCS#12 file with its password as the company's signature. It then
                // sends the invoice through OrdenFacturacion, so it gets an access key, an
                // authorized XML and a RIDE on disk.
                ConfiguracionEmpresaTests.Casos.Controlador<BaseController>(903).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", System.IO.File.ReadAllBytes(SriTests.P12))).Wait();
                OrdenFacturacionTests.Casos.Controlador(903).EnviarDocumentoManualSri(id).Wait();
                string clave;
                using (var db = BaseDatos.Contexto())
                    clave = db.DocumentoCabecera.Find(id).ClaveAccesoXML;
                // Decodes a file result's bytes as UTF-8 text for the XML and PDF checks.
                string Texto(ActionResult r) => System.Text.Encoding.UTF8.GetString(((FileContentResult)r).FileContents);

                var a4 = Controlador(903).DownloadFile(id, "pdf", "A4");
                var pos = Controlador(903).DownloadFile(id, "pdf", "POS");
                var xml = Controlador(903).DownloadFile(id, "xml", null);
                // Both exports cover today's authorized invoices. The Excel one is opened below as
                // a zip archive of xl/ entries, even though its download name ends in .xls.
                var pdf = Controlador(903).ReportDocumentosElectronicos(new ListarDocumentosElectronicosViewModel { FechaDesde = DateTime.Today, FechaHasta = DateTime.Today, TipoSeleccionTab = "autorizados", ExtensionDoc = "PDF" });
                var excel = (FileContentResult)Controlador(903).ReportDocumentosElectronicos(new ListarDocumentosElectronicosViewModel { FechaDesde = DateTime.Today, FechaHasta = DateTime.Today, TipoSeleccionTab = "autorizados", ExtensionDoc = "EXCEL" });
                var correo = Controlador(903).EnvioCorreoAsync(id, "contabilidad@cliente.ec").Result;

                // El A4 es el RIDE que escribió el envío; el POS se genera al pedirlo.
                Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\pdf\" + clave + ".pdf")), ((FileContentResult)a4).FileContents);
                // Tj is the PDF operator that shows a string, so this finds the word PRUEBAS drawn
                // in both layouts.
                Assert.Contains("(PRUEBAS)Tj", MaestrosTests.Casos.TextoPdf(((FileContentResult)a4).FileContents));
                Assert.Contains("(PRUEBAS)Tj", MaestrosTests.Casos.TextoPdf(((FileContentResult)pos).FileContents));
                // The POS layout is written to its own folder when requested, named after the
                // access key.
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\POS\\" + clave + ".pdf")));
                Assert.Contains("<estado>AUTORIZADO</estado>", Texto(xml));
                Assert.Contains(clave, Texto(xml));
                Assert.StartsWith("%PDF", Texto(pdf));
                using (var libro = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(excel.FileContents)))
                    Assert.Contains(libro.Entries, h => h.FullName.StartsWith("xl/") && new System.IO.StreamReader(h.Open()).ReadToEnd().Contains("001-001-000000001"));
                Assert.Equal("Facturas_autorizados.xls", excel.FileDownloadName);
                Assert.Equal("OK", correo.Data);
                // Single requires exactly one message sent to the typed address, and that message
                // carries both the PDF and the XML named by the access key.
                var eml = System.IO.Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(System.IO.File.ReadAllText).Single(c => c.Contains("\r\nTo: contabilidad@cliente.ec\r\n"));
                Assert.Contains(clave + ".pdf", eml);
                Assert.Contains(clave + ".xml", eml);
            }
        }
    }
}
