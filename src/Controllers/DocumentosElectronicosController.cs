/*
 * An ASP.NET MVC controller for a company's electronic documents. It lists them for a date range
 * and filters, and shows each document's items and errors. Through the client it applies
 * collection, cancellation, item deletion and edits, and it emails a document. It serves the
 * stored XML or PDF of a document and renders a summary report as PDF or Excel. A PDF that is not
 * yet on disk is produced by one of two non-action report methods: these draw a Code128 barcode of
 * the access key, fill an RDLC template and write "<access key>.pdf" into the folder DownloadFile
 * then reads. Failures are logged and mostly turned into TempData notifications followed by a
 * redirect.
 */
using ZalviDex.Clases;
using ZalviDex.Models;
using ZalviDex.Services.Enum;
using AgricolaData.Entities;
using MelroraData;
using MelroraReportes;
using BarcodeLib;
using Efacturity.Logic;
using Efacturity.Logic.General;
using Efacturity.Models;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using System;
using System.Configuration;
using System.Data.Entity;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    /// <summary>
    /// Its collaborators are instance fields created together with the controller, so every action
    /// on one instance shares the same client, data context, combo builder and alert helper.
    /// </summary>
    public class DocumentosElectronicosController : Controller
    {
        /// <summary>
        /// Used for listing, counting, detail, edit, charge, cancel and report data. It is created
        /// in the constructor rather than inline like the other fields.
        /// </summary>
        private DocumentosElectronicosClient documentosElectronicosClient;
        EnvioCorreoClass dlCorreo = new EnvioCorreoClass();
        /// <summary>
        /// An Entity Framework context, as the DbFunctions calls on it show. This controller only
        /// reads from it: user-to-company assignments, companies and the dated IVA rate table.
        /// </summary>
        MelroraData.Context _context = new Context();
        ClassCombos classCombos = new ClassCombos();
        /// <summary>
        /// Errors from downloads, reports and edits are written to this logger, some with the stack
        /// trace appended to the message.
        /// </summary>
        Logger _logger = LogManager.GetLogger("AppDomainLog");
        WhatsAppMensajeClass WhatsAppMensaje = new WhatsAppMensajeClass();
        /// <summary>
        /// Used only to build notification objects stored in TempData["notification"]. TempData
        /// keeps them across the redirect that most actions return next.
        /// </summary>
        AlertController alertController = new AlertController();
        public DocumentosElectronicosController()
        {
            documentosElectronicosClient = new DocumentosElectronicosClient();
        }
        #region Modulo de Documentos/facturas/Electronicos
        /// <summary>
        /// Builds the document list view. Every filter is optional and is forwarded to the client.
        /// The page counters come partly from counting the returned list here and partly from
        /// GetConteoDocumentos.
        /// </summary>
        public ActionResult Index(DateTime? desde, DateTime? hasta, long? idTipoDoc, long? idPersona, string estado, string codigo, long? IdFormaPago)
        {

            // With no start date, the range starts on the first day of the current month at
            // midnight. A request on 15 March gives a start of 1 March.
            if (!desde.HasValue)
            {
                DateTime fechaactual = DateTime.Now;
                desde = new DateTime(fechaactual.Year, fechaactual.Month, 1);
            }
            if (!hasta.HasValue)
            {
                // The end defaults to one month after the start, minus one day. Start 1 March
                // gives 1 April minus 1 day, which is 31 March. If only a start of 10 February is
                // given, the end is 9 March.
                hasta = desde.Value.AddMonths(1).AddDays(-1);
            }

            var IdUsuario = User.Identity.GetUserId<long>();
            // Here the state filter goes in the third argument and the fourth is empty.
            // ReportDocumentosElectronicos does the reverse, passing an empty third argument and
            // the selected tab fourth.
            var data = documentosElectronicosClient.ListarDocumentosElectronicos(desde, hasta, estado, "", codigo, idTipoDoc, idPersona, IdFormaPago);
            // These totals are counted directly from the returned list by flag. The emitted,
            // unsent, cancelled, collected and error counts come from the client call that
            // follows.
            var numDocTotales = data.Count();
            var numDocEnviados = data.Count(x => x.DocAutorizado == true);
            var numDocFirmados = data.Count(x => x.DocFirmado == true);
            var numDocRecibidos = data.Count(x => x.DocFirmado == true);

            // The list is materialised with ToList before the client derives the per-state counts
            // from it.
            var conteos = documentosElectronicosClient.GetConteoDocumentos(data.ToList());
            // Only an active assignment counts. dataUser.IdEmpresa is read on the following lines
            // without a null check, so the signed-in user must have an active company assignment
            // for the page to load.
            var dataUser = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(idTipoDoc, dataUser.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(idPersona, dataUser.IdEmpresa);
            // The document-number combo offers only the non-empty Secuencial values from the
            // current result, with the requested codigo preselected.
            ViewBag.IdCodDocumento = classCombos.ListarNumDoc(data.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(), codigo);
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(IdFormaPago);
            var model = new ListarDocumentosElectronicosViewModel
            {
                DocumentoElectronicos = data.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdTipoDocumento = idTipoDoc ?? null,
                IdPersona = idPersona ?? null,
                NumDocEnviados = numDocEnviados,
                NumDocFirmados = numDocFirmados,
                NumDocRecibidos = numDocRecibidos,
                NumDocTotales = numDocTotales,
                NumDocEmitidos = conteos.NumDocsEmitidos,
                NumDocNoEnviados = conteos.NumDocsNoEnviados,
                NumDocAnulados = conteos.NumDocsAnulados,
                NumDocCobrados = conteos.NumDocsCobrados,
                TipoSeleccionTab = estado ?? "",
                NumDocumentosError = conteos.NumDocsErrores,
                ImpresionPos = dataUser?.Empresa?.ImpresionPos ?? false
            };
            model.FechaDesde = desde;
            model.FechaHasta = hasta;
            return View(model);


        }
        /// <summary>
        /// Returns the "_DetalleDocumento" partial with the item lines from the client's
        /// order-billing data for this document id.
        /// </summary>
        [HttpPost]
        public PartialViewResult DetalleDocumento(long id)
        {
            var detalleDocumentos = documentosElectronicosClient.GetDatosDocumentOrdenFacturacion(id);
            var items = detalleDocumentos.Items.ToList();
            return PartialView("_DetalleDocumento", items);
        }
        /// <summary>
        /// Uses the same client call as DetalleDocumento but passes the document's error list to
        /// the "_ErroresDocumento" partial.
        /// </summary>
        [HttpPost]
        public PartialViewResult ErroresDocumentos(long id)
        {
            var detalleDocumentos = documentosElectronicosClient.GetDatosDocumentOrdenFacturacion(id);
            var erroresDocumentos = detalleDocumentos.ErroresDocumentos.ToList();
            return PartialView("_ErroresDocumento", erroresDocumentos);
        }
        /// <summary>
        /// The client's response is returned to the caller as JSON unchanged. No notification is
        /// set here.
        /// </summary>
        [HttpPost]
        public JsonResult CobrarDocumentoElectronico(long id)
        {
            var respuesta = documentosElectronicosClient.AplicarCobro(id);
            return Json(respuesta);
        }

        /// <summary>
        /// All posted ids go to the client in a single call, and its response is returned as JSON.
        /// </summary>
        [HttpPost]
        public JsonResult AnularDocumentos(long[] idDocs)
        {
            var respuesta = documentosElectronicosClient.AnularDocumentosElectronicos(idDocs);
            return Json(respuesta);
        }


        /// <summary>
        /// Metodo que descarga el archivo del enviado
        /// para descargar el archivo XML o PDF
        /// </summary>
        /// <param name="IdDocumentoCabecera"></param>
        /// <returns></returns>
        public ActionResult DownloadFile(long IdDocumentoCabecera, string extension, string formato)
        {
            try
            {
                // The header is looked up by both id and the client's company id. An id from
                // another company gives a null cab, and the first cab access throws, which ends in
                // the catch: generic error notification and redirect to Index.
                long IdEmpresa = documentosElectronicosClient.GetIdEmpresa();
                var cab = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera && c.IdEmpresa == IdEmpresa);
                string CompleteName = "";
                string ruta = "";
                #region extension pdf

                // Only the exact lowercase "pdf" selects a PDF. Any other value, including null,
                // is served as XML.
                if (extension == "pdf")
                {
                    // The exact value "POS" selects the POS folder and template. Any other format
                    // uses the standard invoice template.
                    if (formato == "POS")
                    {
                        // The name is the access key plus ".pdf", the same name the report methods
                        // give the file they write. That is why the existence check finds a PDF
                        // generated on an earlier request.
                        CompleteName = $"{cab.ClaveAccesoXML}.pdf";
                        ruta = @"C:\PruebasFacturacion\POS\";
                        var existFile = ruta + "\\" + CompleteName;
                        if (!System.IO.File.Exists(existFile))
                        {
                            // The result is not used. The report method writes the PDF into ruta,
                            // and the ReadAllBytes below picks it up. Any exception it throws
                            // lands in this method's catch.
                            var generarPdf = ReportGenerarFacturaPosReport(IdDocumentoCabecera, ruta);

                        }

                    }
                    else
                    {
                        CompleteName = $"{cab.ClaveAccesoXML}.pdf";
                        ruta = @"C:\PruebasFacturacion\pdf";
                        var existFile = ruta + "\\" + CompleteName;
                        if (!System.IO.File.Exists(existFile))
                        {
                            // Same flow as the POS branch, using the standard invoice template.
                            var generarPdf = ReportGenerarFacturaReport(IdDocumentoCabecera, ruta);

                        }
                    }

                }
                else
                {
                    // XML is never generated here. "<access key>.xml" must already be in this
                    // folder, or ReadAllBytes throws and the catch redirects to Index.
                    CompleteName = $"{cab.ClaveAccesoXML}.xml";
                    ruta = @"C:\PruebasFacturacion\documentosautorizados";
                }
                #endregion

                // Creating a missing folder does not create the file, so for a missing XML the
                // read that follows still fails into the catch.
                if (!Directory.Exists(ruta))
                { Directory.CreateDirectory(ruta); }

                //***Se descarga en XMl el archivo documento
                var fileBytes = System.IO.File.ReadAllBytes(ruta + "\\" + CompleteName);

                // The MIME type comes from the file name's extension, for example application/pdf
                // for ".pdf".
                string mimeType = MimeMapping.GetMimeMapping(CompleteName);
                // Inline is true, so the header reads "inline" with the file name, and browsers
                // can display the PDF or XML instead of forcing a save.
                var cd = new System.Net.Mime.ContentDisposition
                {
                    FileName = CompleteName,
                    Inline = true,
                };
                Response.AppendHeader("Content-Disposition", cd.ToString());
                // No download name is passed, so the Content-Disposition header added above is the
                // only one sent.
                return File(fileBytes, mimeType);

            }
            catch (Exception ex)
            {
                // The generic error is set first, then replaced with a warning when the message
                // matches the regime text exactly.
                TempData["notification"] = alertController.Alerts("Generar Reporte", "Hubo un error al generar el reporte. Notificar al área de Soporte", NotificationType.error);
                _logger.Error("DocumentosElectronicos " + ex.Message);
                // This is an exact comparison on the exception message. Any change in that wording
                // makes the generic error show instead.
                if (ex.Message == "No tiene asignado un Regimen")
                {
                    TempData["notification"] = alertController.Alerts("Generar Reporte/Pdf", ex.Message + ". Ir a Configuraciones/Datos de mi empresa y seleccionar al regimen que pertenece para volver a generar el reporte", NotificationType.warning);
                }

                return RedirectToAction("Index");
            }
        }

        /// <summary>
        /// The result is JSON for a GET, so AllowGet is required, since MVC refuses JSON on GET by
        /// default. The TempData notification is not shown by this response and only appears on a
        /// later page render.
        /// </summary>
        [HttpGet]
        public async Task<JsonResult> EnvioCorreoAsync(long IdDocumentoCabecera, string correo)
        {
            var envioCorreos = await dlCorreo.EnviarCorreoAsync(IdDocumentoCabecera, correo);
            if (envioCorreos)
            {
                TempData["notification"] = alertController.Alerts("Envio correo", "Se ha enviado correo con éxito", NotificationType.success);
                return Json("OK", JsonRequestBehavior.AllowGet);
            }
            else
            {
                TempData["notification"] = alertController.Alerts("Envio correo", "No Se ha enviado correo, intente nuevamente", NotificationType.error);
                return Json("PROBLEMAS PARA ENVIAR CORREO", JsonRequestBehavior.AllowGet);

            }
        }

        /// <summary>
        /// Exports the filtered list as a report. It runs the list query again from the posted
        /// model, adds one dataset row per document and renders the rows with the format named in
        /// model.ExtensionDoc.
        /// </summary>
        [HttpPost]
        public ActionResult ReportDocumentosElectronicos(ListarDocumentosElectronicosViewModel model)
        {
            try
            {
                _logger.Info("Inicia el Reporte");
                LocalReport lr = new LocalReport();
                string path = "";
                var IdUsuario = User.Identity.GetUserId<long>();
                // The company header fields copied into every row come from this lookup, which
                // takes the first assignment for the user without checking Activo.
                var dataUser = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
                //Obtiene los datos de los documentos
                var data = documentosElectronicosClient
                           .ListarDocumentosElectronicos(model.FechaDesde, model.FechaHasta, "", model.TipoSeleccionTab,
                           model.CodigoOrdenFacturacion, model.IdTipoDocumento, model.IdPersona, null);
                var numDocTotales = data.Count();


                //Obtiene los datos de la Empresa del usuario que inició session.
                var Empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                //Instancia el dataset que pinta el reporte
                DsReporte ds = new DsReporte();
                foreach (var item in data)
                {
                    // One query per document. It takes the first active rate whose start date,
                    // with time removed, is on or before the emission date. With no match, or a
                    // null result, the rate is 0.
                    var iva = _context.ImpuestoByDates
                            .FirstOrDefault(x => x.Activo && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(item.FechaEmision))?.Impuesto.Tarifa;
                    decimal porcentajeIva = iva ?? 0;
                    var dr = ds.vwDetalleDocumento.NewvwDetalleDocumentoRow();

                    dr.Empresa = dataUser.Empresa.RazonSocial;
                    dr.RucEmpresa = dataUser.Empresa.Ruc;
                    dr.DireccionEmpresa = dataUser.Empresa.Direccion;
                    dr.TotalNoObjetoIva = 0;
                    item.PorcentajeIVA = porcentajeIva.ToString() + "%";
                    dr.Ruc = "";
                    // Every row is labelled "Emitido", and Ruc, TotalIce and TotalNoObjetoIva are
                    // fixed values, whatever the document holds.
                    dr.Estado = "Emitido";
                    dr.TotalIce = 0;
                    dr.Secuencia = item.Secuencial ?? "";
                    dr.Persona = item.NombrePersona ?? "";
                    // The emission date is stored as day/month/year text, for example
                    // "05/03/2024".
                    dr.FechaEmision = item.FechaEmision.ToString("dd/MM/yyyy");
                    dr.TipoDocumento = item.TipoDocumento ?? "";
                    dr.Descripcion = item.Descripcion ?? "";
                    dr.DiasCredito = item.DiasCredito.ToString() ?? "";
                    dr.TotalIva0 = item.ComprobantevSubtotal0;
                    dr.TotalIva12 = item.ComprobantevIvatotal;
                    dr.Total = item.ComprobantevTotal;
                    dr.TotalDescuento = item.TotalDescuento;
                    dr.SubTotal = item.ComprobantevSubtotal;
                    dr.SubTotal0 = item.ComprobantevSubtotal0;
                    dr.FormaPago = item.NombreFormaPago;
                    dr.TotalIva8 = item.RUC;
                    dr.TotalIva5 = item.ComprobantevIvatotal5;
                    dr.TotalIva82 = item.ComprobantevIvatotal8;
                    dr.Subtotal8 = item.ComprobantevSubtotal8;

                    dr.Subtotal5 = item.ComprobantevSubtotal5;
                    ds.vwDetalleDocumento.AddvwDetalleDocumentoRow(dr);
                }
                // The template is read from the Plantillas folder of the site. If it is missing,
                // the Index view is returned instead of a file.
                var pathConstr = Path.Combine(Server.MapPath("~/Plantillas"), "rptDocumentosElectronicos.rdlc");
                if (System.IO.File.Exists(pathConstr))
                {
                    lr.ReportPath = pathConstr;

                }
                else
                {
                    //Si no existe la ruta del rdlc
                    return View("Index");
                }

                //Se le agregan los datos al reporte
                ReportDataSource rd = new ReportDataSource("DsReporte", ds.vwDetalleDocumento.ToList());
                lr.DataSources.Add(rd);


                // ExtensionDoc goes to Render as the format name, so it must be a format
                // LocalReport accepts, such as "PDF" or "EXCEL".
                string reportType = model.ExtensionDoc;

                string mimeType = "";
                string encoding;
                string fileNameExtension = "";
                // The device info XML repeats the output format for the renderer.
                string deviceInfo =
                "<DeviceInfo>" +
                "  <OutputFormat>" + reportType + "</OutputFormat>" +
                "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;
                renderedBytes = lr.Render(
                    reportType,
                    deviceInfo,
                    out mimeType,
                    out encoding,
                    out fileNameExtension,
                    out streams,
                    out warnings);
                // Only exactly "EXCEL" gives ".xls". Anything else gives ".pdf", while the MIME
                // type comes from the renderer. An empty tab with PDF downloads as
                // "Facturas_.pdf".
                string extension = "";
                if (reportType == "EXCEL")
                {
                    extension = ".xls";
                }
                else
                {
                    extension = ".pdf";
                }

                return File(renderedBytes, mimeType, "Facturas_" + model.TipoSeleccionTab + extension);

            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Error", "Hubo un error al generar el reporte. Notificar al área de Soporte", NotificationType.error);
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                // The exception is rethrown after logging, so the request fails with an error
                // response. The notification set above only shows on a later page.
                throw;
            }
        }
        #endregion
        #region Editar documento electronico
        /// <summary>
        /// Shows the edit form. A null result from the client is reported as an already authorised
        /// document and sends the user to the OrdenFacturacion review page for the same id. A
        /// result that is not successful still opens the form, with a warning.
        /// </summary>
        [HttpGet]
        public ActionResult EditarDocumentoElectronico(long id)
        {
            try
            {
                var data = documentosElectronicosClient.GetDatosDocumentElectronico(id);
                if (data == null)
                {
                    TempData["notification"] = alertController.Alerts("Error", "No se puede editar documentos ya autorizados.", NotificationType.error);
                    return RedirectToAction("RevisionDocumento", "OrdenFacturacion", new { id = id });

                }
                if (!data.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Editar Factura", data.Mensaje, NotificationType.warning);
                }
                var IdUsuario = User.Identity.GetUserId<long>();
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
                if (data.TodosEstablecimientos == true)
                {
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(data.IdEstablecimiento, data.IdEmpresa, null);
                }
                else
                {
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(data.IdEstablecimiento, data.IdEmpresa, IdUsuario);
                }

                // With an establishment chosen, points of sale are listed for that establishment.
                // Otherwise they are listed for the whole company.
                if (data.IdEstablecimiento != null && data.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(data.IdPuntoVenta, data.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(data.IdPuntoVenta, data.IdEmpresa);
                }
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(data.IdFormaPago);
                // A person id of 0 is treated as no selection, so the combo has no preselected
                // person.
                if (data.IdPersona == 0)
                {
                    ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(null, data.IdEmpresaXUsuario);
                }
                else
                {
                    ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(data.IdPersona, data.IdEmpresaXUsuario);
                }
                return View(data);
            }
            catch (Exception e)
            {
                // Any failure while loading is logged, shown with its message, and sent to
                // Home/Index.
                _logger.Error("DocumentosElectronicos - EditarDocumentoElectronico" + e.Message);
                TempData["notification"] = alertController.Alerts("Error", "Hubo un error al editar el documento: " + e.Message + " Notificar al área de Soporte.", NotificationType.error);

                return RedirectToAction("Index", "Home", new { mensaje = "" });
            }
        }
        /// <summary>
        /// Saves an edited document. The company and decimal count come from the server, not the
        /// post: the company from the user's active assignment, and the decimal count from the
        /// company, with 2 when NumDecimales is null. These lookups run outside the try, so their
        /// failures are not caught here.
        /// </summary>
        [HttpPost]
        public ActionResult EditarDocumentoElectronico(DocumentoElectronicoModel modelo)
        {
            Persona _Persona = new Persona();
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);
            int numeroDecimales = 2;
            numeroDecimales = empresa.NumDecimales ?? 2;
            modelo.NumeroDecimales = numeroDecimales;
            modelo.IdEmpresa = empresa.IdEmpresa;
            try
            {
                // On success the browser is redirected to the GET edit page for the id the client
                // returns, so a refresh does not post again.
                var data = documentosElectronicosClient.EditarDocumento(modelo, IdUsuario);
                if (data.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Actualizar Documento", "Cambios guardados exitosamente", NotificationType.success);
                    return RedirectToAction("EditarDocumentoElectronico", new { id = data.IdDocumentoCabecera });
                }
                // On failure the client's message goes to TempData, and the user is redirected to
                // the GET edit page for the posted id. That page reloads the document and rebuilds
                // its own combos.
                TempData["notification"] = alertController.Alerts("Error", data.Mensaje, NotificationType.error);

                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa, null);
                modelo.NumeroDecimales = numeroDecimales;
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa);
                return RedirectToAction("EditarDocumentoElectronico", new { id = modelo.IdDocumentoCabecera });
            }
            catch (Exception e)
            {
                // The full exception text is both logged and put into the notification before
                // redirecting to this controller's Index.
                _logger.Error("DocumentosElectronicos - EditarDocumentoElectronico", e);
                _logger.Error(e);
                TempData["notification"] = alertController.Alerts("Registro Factura", "Hubo un error al registrar la factura notificar al área de soporte, " + e.ToString(), NotificationType.error);
                return RedirectToAction("Index", "DocumentosElectronicos", new { mensaje = "" });
            }
        }
        /// <summary>
        /// Deletes one item line by its id through the client and returns the client's response as
        /// JSON.
        /// </summary>
        [HttpPost]
        public JsonResult EliminarItem(long id)
        {
            var respuesta = documentosElectronicosClient.EliminarItemDocumento(id);
            return Json(respuesta);
        }

        /// <summary>
        /// Not routable. DownloadFile calls it when the standard PDF is missing. It fetches the
        /// document data, writes the barcode JPEG, fills rptFactura.rdlc, renders a PDF and writes
        /// "&lt;access key&gt;.pdf" into rutaArchivo. The returned FileContentResult is ignored by
        /// DownloadFile.
        /// </summary>
        [NonAction]
        public ActionResult ReportGenerarFacturaReport(long IdDocumentoCabecera, string rutaArchivo)
        {
            try
            {
                LocalReport lr = new LocalReport();
                //Se valida si la impresión es interna o masiva
                string pathRaizBarCode = ConfigurationManager.AppSettings["pathRaizBarCode"];
                lr.EnableExternalImages = true;

                string path = "";
                var IdUsuario = User.Identity.GetUserId<long>();
                ReporteDocumentoElectronico elecDoc = new ReporteDocumentoElectronico();
                // The report fields and detail lines are filled into elecDoc by reference, for
                // this document and user.
                documentosElectronicosClient.GetDatosReporteDocumentosElectronicos(ref elecDoc, IdDocumentoCabecera, IdUsuario);


                // Barcodes are stored under <root>\<trimmed company RUC>\BarCode\FAC, one JPEG per
                // access key.
                var pathRutaCarpetaBarCode = Path.Combine(pathRaizBarCode, elecDoc.Par_EmpresaRuc.Trim(), "BarCode", "FAC");
                if (!Directory.Exists(pathRutaCarpetaBarCode))
                    Directory.CreateDirectory(pathRutaCarpetaBarCode);

                BarcodeLib.Barcode barCode = new Barcode();
                barCode.IncludeLabel = true;
                // Encodes the full access key as Code128, black on white, 900×100 pixels, with the
                // text label under the bars.
                System.Drawing.Image imgCB = barCode.Encode(BarcodeLib.TYPE.CODE128, elecDoc.ClaveAccesoXML, System.Drawing.Color.Black, System.Drawing.Color.White, 900, 100);
                var rutaImgBarCode = Path.Combine(pathRutaCarpetaBarCode, elecDoc.ClaveAccesoXML + ".jpeg");
                // The image is saved as JPEG into memory, reloaded and written to disk. A file
                // with the same access-key name is replaced.
                using (MemoryStream m = new MemoryStream())
                {
                    imgCB.Save(m, ImageFormat.Jpeg);
                    System.Drawing.Image returnImage = System.Drawing.Image.FromStream(m);
                    returnImage.Save(rutaImgBarCode);
                }
                string _cadImgBarCode = string.Concat("file:///", rutaImgBarCode);


                DsReporte dsDetalle = new DsReporte();

                // One dataset row per detail line. Null codes become "" and a null description
                // becomes a single space.
                foreach (var detalledoc in elecDoc.DetalleDocumentoElectronico)
                {
                    DsReporte.vwDetalleFacturaRow dr = dsDetalle.vwDetalleFactura.NewvwDetalleFacturaRow();
                    dr.CodPrincipal = detalledoc.CodPrincipal ?? "";
                    dr.CodAuxiliar = detalledoc.CodAuxiliar ?? "";
                    dr.Descripcion = detalledoc.Descripcion ?? " ";
                    dr.Cantidad = detalledoc.Cantidad;
                    dr.PrecioUnitario = detalledoc.PrecioUnitario;
                    dr.Descuento = detalledoc.Descuento;
                    dr.PorcentajeDescuento = detalledoc.PorcentajeDescuento;
                    dr.ValorIva0 = detalledoc.ValorIva0;
                    dr.ValorIva12 = detalledoc.ValorIva12;
                    dr.Tota = detalledoc.Total;
                    dsDetalle.vwDetalleFactura.AddvwDetalleFacturaRow(dr);
                }

                // If this template is missing, the Index view is returned and no PDF is written.
                // DownloadFile's read then fails and its catch redirects.
                var pathConstr = Path.Combine(Server.MapPath("~/Plantillas"), "rptFactura.rdlc");
                if (System.IO.File.Exists(pathConstr))
                {
                    lr.ReportPath = pathConstr;
                }
                else
                {
                    //Si no existe la ruta del rdlc
                    return View("Index");
                }
                ReportDataSource rd = new ReportDataSource("DsReporte", dsDetalle.vwDetalleFactura.ToList());
                // rplist is filled at indexes 0 to 57 and is the array handed to SetParameters
                // below.
                ReportParameter[] rplist = new ReportParameter[58];
                ReportParameter[] rplistFijos = new ReportParameter[33];

                #region Campos del reporte
                // The environment text is derived from the access key, and the emission type is
                // always "NORMAL".
                string Par_Ambiente = FacturacionClass.Ambiente(elecDoc.ClaveAccesoXML);
                string Par_Emision = "NORMAL";
                rplist[0] = new ReportParameter("Par_EmpresaRuc", elecDoc.Par_EmpresaRuc);
                rplist[1] = new ReportParameter("Par_Secuencial", elecDoc.Par_Secuencial);
                rplist[2] = new ReportParameter("Par_NumAutorizacion", elecDoc.Par_NumAutorizacion);
                rplist[3] = new ReportParameter("Par_FechaHora", elecDoc.Par_FechaHora);
                rplist[4] = new ReportParameter("Par_Ambiente", Par_Ambiente);
                rplist[5] = new ReportParameter("Par_Emision", Par_Emision);
                rplist[6] = new ReportParameter("Par_EmpresaRazonSocial", elecDoc.Par_EmpresaRazonSocial);
                rplist[7] = new ReportParameter("Par_EmpresaNombreComercial", elecDoc.Par_EmpresaNombreComercial);
                rplist[8] = new ReportParameter("Par_EmpresaDireccion", elecDoc.Par_EmpresaDireccion);
                rplist[9] = new ReportParameter("Par_EmpresaEstablecimiento", elecDoc.Par_EmpresaEstablecimiento);
                rplist[10] = new ReportParameter("Par_EmpresaObligado", elecDoc.Par_EmpresaObligado);
                rplist[11] = new ReportParameter("Par_RazonSocialComprador", elecDoc.Par_RazonSocialComprador);
                rplist[12] = new ReportParameter("Par_IdentificacionComprador", elecDoc.Par_IdentificacionComprador);
                rplist[13] = new ReportParameter("Par_FechaEmision", elecDoc.Par_FechaEmision);
                rplist[14] = new ReportParameter("Par_DireccionComprador", elecDoc.Par_DireccionComprador);
                rplist[15] = new ReportParameter("Par_NumGuia", elecDoc.Par_NumGuia);

                rplistFijos[0] = new ReportParameter("Par_EmpresaRuc", elecDoc.Par_EmpresaRuc);
                rplistFijos[1] = new ReportParameter("Par_Secuencial", elecDoc.Par_Secuencial);
                rplistFijos[2] = new ReportParameter("Par_NumAutorizacion", elecDoc.Par_NumAutorizacion);
                rplistFijos[3] = new ReportParameter("Par_FechaHora", elecDoc.Par_FechaHora);
                rplistFijos[4] = new ReportParameter("Par_Ambiente", Par_Ambiente);
                rplistFijos[5] = new ReportParameter("Par_Emision", Par_Emision);
                rplistFijos[6] = new ReportParameter("Par_EmpresaRazonSocial", elecDoc.Par_EmpresaRazonSocial);
                rplistFijos[7] = new ReportParameter("Par_EmpresaNombreComercial", elecDoc.Par_EmpresaNombreComercial);
                rplistFijos[8] = new ReportParameter("Par_EmpresaDireccion", elecDoc.Par_EmpresaDireccion);
                rplistFijos[9] = new ReportParameter("Par_EmpresaEstablecimiento", elecDoc.Par_EmpresaEstablecimiento);
                rplistFijos[10] = new ReportParameter("Par_EmpresaObligado", elecDoc.Par_EmpresaObligado);
                rplistFijos[11] = new ReportParameter("Par_RazonSocialComprador", elecDoc.Par_RazonSocialComprador);
                rplistFijos[12] = new ReportParameter("Par_IdentificacionComprador", elecDoc.Par_IdentificacionComprador);
                rplistFijos[13] = new ReportParameter("Par_FechaEmision", elecDoc.Par_FechaEmision);
                rplistFijos[14] = new ReportParameter("Par_DireccionComprador", elecDoc.Par_DireccionComprador);
                rplistFijos[15] = new ReportParameter("Par_NumGuia", elecDoc.Par_NumGuia);





                rplist[16] = new ReportParameter("Subtotal12", elecDoc.Subtotal12);
                rplist[17] = new ReportParameter("Par_Subtotal0", elecDoc.Par_Subtotal0);
                rplist[18] = new ReportParameter("Par_SubTotalNoObjeto", elecDoc.Par_SubTotalNoObjeto);
                rplist[19] = new ReportParameter("Par_SubtotalExentoIva", elecDoc.Par_SubtotalExentoIva);
                rplist[20] = new ReportParameter("Par_SubtotalSinImpuesto", elecDoc.Par_SubtotalSinImpuesto);
                rplist[21] = new ReportParameter("Par_Descuento", elecDoc.Par_Descuento);
                rplist[22] = new ReportParameter("Par_Iva12", elecDoc.Par_Iva12);
                rplist[23] = new ReportParameter("Par_Total", elecDoc.Par_Total);

                rplistFijos[16] = new ReportParameter("Subtotal12", elecDoc.Subtotal12);
                rplistFijos[17] = new ReportParameter("Par_Subtotal0", elecDoc.Par_Subtotal0);
                rplistFijos[18] = new ReportParameter("Par_SubTotalNoObjeto", elecDoc.Par_SubTotalNoObjeto);
                rplistFijos[19] = new ReportParameter("Par_SubtotalExentoIva", elecDoc.Par_SubtotalExentoIva);
                rplistFijos[20] = new ReportParameter("Par_SubtotalSinImpuesto", elecDoc.Par_SubtotalSinImpuesto);
                rplistFijos[21] = new ReportParameter("Par_Descuento", elecDoc.Par_Descuento);
                rplistFijos[22] = new ReportParameter("Par_Iva12", elecDoc.Par_Iva12);
                rplistFijos[23] = new ReportParameter("Par_Total", elecDoc.Par_Total);
                rplistFijos[24] = new ReportParameter("Par_Notas", elecDoc.Par_Notas);
                rplistFijos[25] = new ReportParameter("Par_ImagenCodigoBarras", _cadImgBarCode);
                rplistFijos[26] = new ReportParameter("Par_ImagenEmpresa", elecDoc.Par_ImagenEmpresa);
                rplistFijos[27] = new ReportParameter("Par_Correo", elecDoc.Par_Correo);
                rplistFijos[28] = new ReportParameter("Par_Regimen", elecDoc.Par_Regimen);
                rplistFijos[29] = new ReportParameter("Par_FormaPago", elecDoc.Par_FormaPago);
                rplistFijos[30] = new ReportParameter("Par_PorcentajeIVA", elecDoc.Par_PorcentajeIVA);
                rplistFijos[31] = new ReportParameter("Par_Subtotal5", elecDoc.Par_Subtotal5);
                rplistFijos[32] = new ReportParameter("Par_Iva5", elecDoc.Par_Iva5);

                rplist[24] = new ReportParameter("Par_Notas", elecDoc.Par_Notas);
                rplist[25] = new ReportParameter("Par_ImagenCodigoBarras", _cadImgBarCode);
                rplist[26] = new ReportParameter("Par_ImagenEmpresa", elecDoc.Par_ImagenEmpresa);
                rplist[27] = new ReportParameter("Par_Correo", elecDoc.Par_Correo);
                rplist[28] = new ReportParameter("Par_Regimen", elecDoc.Par_Regimen);
                rplist[29] = new ReportParameter("Par_FormaPago", elecDoc.Par_FormaPago);
                rplist[30] = new ReportParameter("Par_NombreInfo1", elecDoc.Par_NombreInfo1);
                rplist[31] = new ReportParameter("Par_NombreInfo2", elecDoc.Par_NombreInfo2);
                rplist[32] = new ReportParameter("Par_NombreInfo3", elecDoc.Par_NombreInfo3);
                rplist[33] = new ReportParameter("Par_NombreInfo4", elecDoc.Par_NombreInfo4);
                rplist[34] = new ReportParameter("Par_NombreInfo5", elecDoc.Par_NombreInfo5);
                rplist[35] = new ReportParameter("Par_NombreInfo6", elecDoc.Par_NombreInfo6);
                rplist[36] = new ReportParameter("Par_NombreInfo7", elecDoc.Par_NombreInfo7);
                rplist[37] = new ReportParameter("Par_NombreInfo8", elecDoc.Par_NombreInfo8);
                rplist[38] = new ReportParameter("Par_NombreInfo9", elecDoc.Par_NombreInfo9);
                rplist[39] = new ReportParameter("Par_NombreInfo10", elecDoc.Par_NombreInfo10);
                rplist[40] = new ReportParameter("Par_ContenidoInfo1", elecDoc.Par_ContenidoInfo1);
                rplist[41] = new ReportParameter("Par_ContenidoInfo2", elecDoc.Par_ContenidoInfo2);
                rplist[42] = new ReportParameter("Par_ContenidoInfo3", elecDoc.Par_ContenidoInfo3);
                rplist[43] = new ReportParameter("Par_ContenidoInfo4", elecDoc.Par_ContenidoInfo4);
                rplist[44] = new ReportParameter("Par_ContenidoInfo5", elecDoc.Par_ContenidoInfo5);
                rplist[45] = new ReportParameter("Par_ContenidoInfo6", elecDoc.Par_ContenidoInfo6);
                rplist[46] = new ReportParameter("Par_ContenidoInfo7", elecDoc.Par_ContenidoInfo7);
                rplist[47] = new ReportParameter("Par_ContenidoInfo8", elecDoc.Par_ContenidoInfo8);
                rplist[48] = new ReportParameter("Par_ContenidoInfo9", elecDoc.Par_ContenidoInfo9);
                rplist[49] = new ReportParameter("Par_ContenidoInfo10", elecDoc.Par_ContenidoInfo10);
                rplist[50] = new ReportParameter("Par_AgenteRetencion", elecDoc.Par_AgenteRetencion);
                rplist[51] = new ReportParameter("Par_ContribuyenteEspecial", elecDoc.Par_ContribuyenteEspecial);
                rplist[52] = new ReportParameter("Par_PorcentajeIVA", elecDoc.Par_PorcentajeIVA);
                rplist[53] = new ReportParameter("Par_Subtotal5", elecDoc.Par_Subtotal5);
                rplist[54] = new ReportParameter("Par_Iva5", elecDoc.Par_Iva5);
                rplist[55] = new ReportParameter("Par_PorcentajeIVA", elecDoc.Par_PorcentajeIVA);
                rplist[56] = new ReportParameter("Par_Subtotal8", elecDoc.Par_Subtotal8);
                rplist[57] = new ReportParameter("Par_Iva8", elecDoc.Par_Iva8);
                #endregion

                // Each parameter name must be declared in rptFactura.rdlc. Both the parameters and
                // the data source must be set before Render.
                lr.SetParameters(rplist);
                lr.DataSources.Add(rd);

                // The format is fixed to PDF, so of the two checks below only the PDF branch runs
                // and the extension is ".pdf".
                string reportType = "PDF";

                string mimeType = "";
                string encoding;
                string fileNameExtension = "";
                string deviceInfo =

                "<DeviceInfo>" +
                "  <OutputFormat>" + reportType + "</OutputFormat>" +
                "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;

                renderedBytes = lr.Render(
                reportType,
                deviceInfo,
                out mimeType,
                out encoding,
                out fileNameExtension,
                out streams,
                out warnings);
                string extension = "";
                if (reportType == "EXCEL")
                {
                    extension = ".xls";
                }
                if (reportType == "PDF")
                {
                    extension = ".pdf";
                }

                // The output folder is created here too, so the write below does not depend on the
                // caller having created it.
                if (!Directory.Exists(rutaArchivo))
                {
                    Directory.CreateDirectory(rutaArchivo);
                }

                // File() is used only to pair the bytes with the name "<access key>.pdf", which is
                // the exact name DownloadFile looks for.
                var file = File(renderedBytes, mimeType, elecDoc.ClaveAccesoXML + extension);

                // Writes, or overwrites, the PDF in rutaArchivo. Later downloads of this document
                // read this file and skip generation.
                System.IO.File.WriteAllBytes(rutaArchivo + @"\" + file.FileDownloadName, file.FileContents);
                return file;
            }
            catch (Exception e)
            {
                var stack = e.StackTrace;
                _logger.Error("DocumentosElectronicosController::Error al procesar el reporte: " + e.Message + " ST: " + stack);
                // The exception is logged and rethrown, so DownloadFile's catch sets the
                // notification and redirects.
                throw e;
            }

        }

        /// <summary>
        /// POS version of the invoice PDF, called by DownloadFile for the POS format. It follows
        /// the same barcode, dataset and render steps, but uses rptFacturaPOS.rdlc with 33
        /// parameters, does not coalesce null item codes, and throws when the template is missing.
        /// </summary>
        [NonAction]
        public ActionResult ReportGenerarFacturaPosReport(long IdDocumentoCabecera, string rutaArchivo)
        {
            // Declared outside the try so both catch blocks can log it. It stays empty if the
            // failure happens before the data is loaded.
            string numeroFactura = "";
            try
            {

                LocalReport lr = new LocalReport();
                //Se valida si la impresión es interna o masiva
                string pathRaizBarCode = ConfigurationManager.AppSettings["pathRaizBarCode"];

                var IdUsuario = User.Identity.GetUserId<long>();
                ReporteDocumentoElectronico elecDoc = new ReporteDocumentoElectronico();
                documentosElectronicosClient.GetDatosReporteDocumentosElectronicos(ref elecDoc, IdDocumentoCabecera, IdUsuario);
                // Log context only, for example "<company RUC> Sec: <sequence>".
                numeroFactura = elecDoc.Par_EmpresaRuc + " Sec: " + elecDoc.Par_Secuencial;

                // Same barcode layout as the standard invoice: <root>\<trimmed
                // RUC>\BarCode\FAC\<access key>.jpeg.
                var pathRutaCarpetaBarCode = Path.Combine(pathRaizBarCode, elecDoc.Par_EmpresaRuc.Trim(), "BarCode", "FAC");
                if (!Directory.Exists(pathRutaCarpetaBarCode))
                    Directory.CreateDirectory(pathRutaCarpetaBarCode);

                BarcodeLib.Barcode barCode = new Barcode();

                barCode.IncludeLabel = true;
                System.Drawing.Image imgCB = barCode.Encode(BarcodeLib.TYPE.CODE128, elecDoc.ClaveAccesoXML, System.Drawing.Color.Black, System.Drawing.Color.White, 900, 100);
                var rutaImgBarCode = Path.Combine(pathRutaCarpetaBarCode, elecDoc.ClaveAccesoXML + ".jpeg");
                using (MemoryStream m = new MemoryStream())
                {
                    imgCB.Save(m, ImageFormat.Jpeg);
                    System.Drawing.Image returnImage = System.Drawing.Image.FromStream(m);
                    returnImage.Save(rutaImgBarCode);
                }
                string _cadImgBarCode = string.Concat("file:///", rutaImgBarCode);

                DsReporte dsDetalle = new DsReporte();
                foreach (var detalledoc in elecDoc.DetalleDocumentoElectronico)
                {
                    DsReporte.vwDetalleFacturaRow dr = dsDetalle.vwDetalleFactura.NewvwDetalleFacturaRow();
                    dr.CodPrincipal = detalledoc.CodPrincipal;
                    dr.CodAuxiliar = detalledoc.CodAuxiliar;
                    dr.Descripcion = detalledoc.Descripcion ?? " ";
                    dr.Cantidad = detalledoc.Cantidad;
                    dr.PrecioUnitario = detalledoc.PrecioUnitario;
                    dr.Descuento = detalledoc.Descuento;
                    dr.PorcentajeDescuento = detalledoc.PorcentajeDescuento;
                    dr.ValorIva0 = detalledoc.ValorIva0;
                    dr.ValorIva12 = detalledoc.ValorIva12;
                    dr.Tota = detalledoc.Total;
                    dsDetalle.vwDetalleFactura.AddvwDetalleFacturaRow(dr);
                }
                // The POS template sits in the same Plantillas folder as the other reports.
                var pathConstr = Path.Combine(Server.MapPath("~/Plantillas"), "rptFacturaPOS.rdlc");
                lr.ReportPath = pathConstr;
                if (System.IO.File.Exists(pathConstr))
                {
                    lr.ReportPath = pathConstr;
                }
                else
                {
                    //Si no existe la ruta del rdlc
                    throw new Exception("No existe rdlc para generar el reporte");
                }
                ReportDataSource rd = new ReportDataSource("DsReporte", dsDetalle.vwDetalleFactura.ToList());
                // Only these 33 parameters, at indexes 0 to 32, are set, so rptFacturaPOS.rdlc
                // must not require others without defaults.
                ReportParameter[] rplistFijos = new ReportParameter[33];

                #region Campos del reporte
                string Par_Ambiente = FacturacionClass.Ambiente(elecDoc.ClaveAccesoXML);
                string Par_Emision = "NORMAL";

                rplistFijos[0] = new ReportParameter("Par_EmpresaRuc", elecDoc.Par_EmpresaRuc);
                rplistFijos[1] = new ReportParameter("Par_Secuencial", elecDoc.Par_Secuencial);
                rplistFijos[2] = new ReportParameter("Par_NumAutorizacion", elecDoc.Par_NumAutorizacion);
                rplistFijos[3] = new ReportParameter("Par_FechaHora", elecDoc.Par_FechaHora);
                rplistFijos[4] = new ReportParameter("Par_Ambiente", Par_Ambiente);
                rplistFijos[5] = new ReportParameter("Par_Emision", Par_Emision);
                rplistFijos[6] = new ReportParameter("Par_EmpresaRazonSocial", elecDoc.Par_EmpresaRazonSocial);
                rplistFijos[7] = new ReportParameter("Par_EmpresaNombreComercial", elecDoc.Par_EmpresaNombreComercial);
                rplistFijos[8] = new ReportParameter("Par_EmpresaDireccion", elecDoc.Par_EmpresaDireccion);
                rplistFijos[9] = new ReportParameter("Par_EmpresaEstablecimiento", elecDoc.Par_EmpresaEstablecimiento);
                rplistFijos[10] = new ReportParameter("Par_EmpresaObligado", elecDoc.Par_EmpresaObligado);
                rplistFijos[11] = new ReportParameter("Par_RazonSocialComprador", elecDoc.Par_RazonSocialComprador);
                rplistFijos[12] = new ReportParameter("Par_IdentificacionComprador", elecDoc.Par_IdentificacionComprador);
                rplistFijos[13] = new ReportParameter("Par_FechaEmision", elecDoc.Par_FechaEmision);
                rplistFijos[14] = new ReportParameter("Par_DireccionComprador", elecDoc.Par_DireccionComprador);
                rplistFijos[15] = new ReportParameter("Par_NumGuia", elecDoc.Par_NumGuia);

                rplistFijos[16] = new ReportParameter("Subtotal12", elecDoc.Subtotal12);
                rplistFijos[17] = new ReportParameter("Par_Subtotal0", elecDoc.Par_Subtotal0);
                rplistFijos[18] = new ReportParameter("Par_SubTotalNoObjeto", elecDoc.Par_SubTotalNoObjeto);
                rplistFijos[19] = new ReportParameter("Par_SubtotalExentoIva", elecDoc.Par_SubtotalExentoIva);
                rplistFijos[20] = new ReportParameter("Par_SubtotalSinImpuesto", elecDoc.Par_SubtotalSinImpuesto);
                rplistFijos[21] = new ReportParameter("Par_Descuento", elecDoc.Par_Descuento);
                rplistFijos[22] = new ReportParameter("Par_Iva12", elecDoc.Par_Iva12);
                rplistFijos[23] = new ReportParameter("Par_Total", elecDoc.Par_Total);
                rplistFijos[24] = new ReportParameter("Par_Notas", elecDoc.Par_Notas);
                rplistFijos[25] = new ReportParameter("Par_ImagenCodigoBarras", _cadImgBarCode);
                rplistFijos[26] = new ReportParameter("Par_ImagenEmpresa", elecDoc.Par_ImagenEmpresa);
                rplistFijos[27] = new ReportParameter("Par_Correo", elecDoc.Par_Correo);
                rplistFijos[28] = new ReportParameter("Par_Regimen", elecDoc.Par_Regimen);
                rplistFijos[29] = new ReportParameter("Par_FormaPago", elecDoc.Par_FormaPago);
                rplistFijos[30] = new ReportParameter("Par_PorcentajeIVA", elecDoc.Par_PorcentajeIVA);
                rplistFijos[31] = new ReportParameter("Par_Subtotal5", elecDoc.Par_Subtotal5);
                rplistFijos[32] = new ReportParameter("Par_Iva5", elecDoc.Par_Iva5);

                #endregion

                // Parameters first, then the data source, both before Render.
                lr.SetParameters(rplistFijos);
                lr.DataSources.Add(rd);

                string reportType = "PDF";

                string mimeType = "";
                string encoding;
                string fileNameExtension = "";
                string deviceInfo =

                "<DeviceInfo>" +
                "  <OutputFormat>" + reportType + "</OutputFormat>" +
                "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;

                renderedBytes = lr.Render(
                reportType,
                deviceInfo,
                out mimeType,
                out encoding,
                out fileNameExtension,
                out streams,
                out warnings);
                string extension = "";
                if (reportType == "EXCEL")
                {
                    extension = ".xls";
                }
                if (reportType == "PDF")
                {
                    extension = ".pdf";
                }

                if (!Directory.Exists(rutaArchivo))
                {
                    Directory.CreateDirectory(rutaArchivo);
                }

                // The file name is "<access key>.pdf", matching what DownloadFile reads from the
                // POS folder.
                var file = File(renderedBytes, mimeType, elecDoc.ClaveAccesoXML + extension);
                System.IO.File.WriteAllBytes(rutaArchivo + @"\" + file.FileDownloadName, file.FileContents);

                return file;

            }
            catch (ReportViewerException rvEx)
            {
                _logger.Error($"DocumentosElectronicosController - PosReportException:: {rvEx.Message} {rvEx.InnerException?.Message}\nEmpresa {numeroFactura} " + " ST: " + rvEx.StackTrace);
                throw rvEx;
            }
            catch (Exception e)
            {
                // Any other failure is logged with its stack trace and rethrown to DownloadFile.
                var stack = e.StackTrace;
                _logger.Error("DocumentosElectronicosController - ReportGenerarFacturaPosReport:: Error al procesar el reporte: " + e.Message + " ST: " + stack);
                throw e;
            }

        }


        #endregion
    }
}
