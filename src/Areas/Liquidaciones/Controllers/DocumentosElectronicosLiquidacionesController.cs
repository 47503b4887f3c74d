/*
 * Serves the pages and JSON endpoints for purchase settlement documents: listing and counting them
 * by date range, registering and editing them, cancelling and collecting them, and pricing their
 * items through the catalog and document clients. EnviarDocumentoManualSri moves one document
 * through a fixed chain: assign and save its access key, generate the XML, sign it, send it for
 * reception, check authorization, then render the PDF and email it. GenerarArchivoAsync builds
 * that PDF from the header, the detail rows and a barcode of the access key. DownloadFile serves
 * the PDF or the authorized XML from per-company folders keyed by the company Ruc. Most actions
 * find the company through the signed-in user's active UsuariosxEmpresa row, and every database
 * read and write goes through the single Context field, so a save in one step is visible to the
 * next.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Areas.Liquidaciones.Models;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.Services.Enum;
using MelroraData;
using Efacturity.Logic;
using Efacturity.Logic.General;
using Efacturity.Logic.Productos;
using Efacturity.Models;
using Efacturity.Models.General;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using WebApiRest.Controllers;
using static BarcodeLib.Barcode;

namespace ZalviDex.Areas.Liquidaciones.Controllers
{
    /// <summary>
    /// ASP.NET MVC creates a new controller for each request, so every field below, including the
    /// Context, lives only for that request.
    /// </summary>
    public class DocumentosElectronicosLiquidacionesController : Controller
    {
        /// <summary>
        /// Client for listing, counting, creating, editing, cancelling and collecting settlements
        /// and for their totals; it also supplies the company id that DownloadFile and
        /// GenerarArchivoAsync use to filter documents.
        /// </summary>
        private DocumentosLiquidacionesClient documentosLiquidacionesClient;
        private CatalogosClient catalogosClient;
        /// <summary>
        /// Supplies the plan status that RegistrarDocumento checks before it saves a new
        /// settlement.
        /// </summary>
        private ConteoDocumentosClass conteoDocumentosClass;
        /// <summary>
        /// Builds the list data the views read from ViewBag; most calls take the current value
        /// first and a company or parent id second.
        /// </summary>
        private ClassCombos classCombos = new ClassCombos();
        /// <summary>
        /// Entity Framework context shared by all actions of the request; entities read through it
        /// are tracked, so setting their properties and calling SaveChanges writes them back.
        /// </summary>
        private Context _context = new Context();
        private AlertController alertController = new AlertController();
        private NLog.Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Runs the XML generation, reception and authorization steps in the order
        /// EnviarDocumentoManualSri calls them.
        /// </summary>
        private DocElectLiquidacionCompraClass ClaseDocELectronicos = new DocElectLiquidacionCompraClass();
        /// <summary>
        /// Signs the generated XML with the certificate file and password read from
        /// Tbdatosfacturacionelectronicas.
        /// </summary>
        private WebApiRest.Services.PassStoreKS.Signer firma = new WebApiRest.Services.PassStoreKS.Signer();
        private FacturacionClass facturacionClass = new FacturacionClass();
        private ProductosClient ClaseProducto = new ProductosClient();
        /// <summary>
        /// Sends settlements by email, both on request in EnvioCorreoAsync and automatically after
        /// authorization.
        /// </summary>
        private EnvioCorreoClass dlCorreo = new EnvioCorreoClass();

        public DocumentosElectronicosLiquidacionesController()
        {
            documentosLiquidacionesClient = new DocumentosLiquidacionesClient();
            catalogosClient = new CatalogosClient();
            conteoDocumentosClass = new ConteoDocumentosClass();
        }

        /// <summary>
        /// Envio de correo 
        /// </summary>
        /// <param name="IdDocumentoCabecera"></param>
        /// <param name="correo"></param>
        /// <returns></returns>
        public async Task<JsonResult> EnvioCorreoAsync(long IdDocumentoCabecera, string correo)
        {
            // The mail class reports a plain bool; the alert goes to TempData for the next
            // rendered page, while the JSON string tells the calling script the outcome.
            if (await dlCorreo.EnviarCorreoLiquidacionCompra(IdDocumentoCabecera, correo))
            {
                TempData["notification"] = alertController.Alerts("Envio correo", "Se ha enviado correo con éxito", NotificationType.success);
                // AllowGet is needed because MVC refuses to return JSON to a GET request by
                // default.
                return Json("OK", JsonRequestBehavior.AllowGet);
            }
            TempData["notification"] = alertController.Alerts("Envio correo", "No Se ha enviado correo, intente nuevamente", NotificationType.error);
            return Json("PROBLEMAS PARA ENVIAR CORREO", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Listar los documentos de liquidaciones
        /// </summary>
        /// <returns></returns>
        public ActionResult Index(DateTime? desde, DateTime? hasta, long? idTipoDoc, long? idPersona, string estado, string codigo)
        {
            // The clock value is read once so that both defaults come from the same moment.
            DateTime hoy = System.DateTime.Now;
            // Si los parametros estan vacíos reasignarlos
            if (desde == null)
            {
                // With no start date, the range starts on the first day of the current month, and
                // the end date below is then derived from it.
                desde = new DateTime(hoy.Year, hoy.Month, 1);
            }
            if (hasta == null)
            {
                // The end is one month after the start, minus one day: a start on the 1st gives
                // the last day of that month, and a start on the 10th gives the 9th of the next
                // month.
                hasta = desde.Value.AddMonths(1).AddDays(-1);
            }
            // The estado filter goes in the third position and the fourth stays empty; the result
            // is the only source for every counter and combo below.
            var r = documentosLiquidacionesClient.ListarDocumentosElectronicos(desde, hasta, estado, "", codigo, idTipoDoc, idPersona);
            long IdUsuario = User.Identity.GetUserId<long>();
            int totalDocumentos = r.Count();

            // These counters are computed over the list already filtered by range, type, provider
            // and code, so the tabs match what the table shows.
            int docsAutorizados = r.Count(x => x.DocAutorizado == true);
            int docsFirmados = r.Count(x => x.DocFirmado == true);
            int docsRecibidos = r.Count(x => x.DocFirmado == true);
            // The user must have an active UsuariosxEmpresa row, because its IdEmpresa is read
            // directly in the next lines.
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(idTipoDoc, usuarioEmpresa.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresLiquidaciones(idPersona, usuarioEmpresa.IdEmpresa);
            // The code filter lists only the secuenciales in the current result and skips null or
            // empty ones, so codes outside the range cannot be picked.
            ViewBag.IdCodDocumento = classCombos.ListarNumDocLiquidaciones(r.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(), codigo);

            // The remaining counters (emitted, not sent, cancelled, collected and with errors)
            // come from the client, computed over the same list.
            var conteos = documentosLiquidacionesClient.GetConteoDocumentos(r.ToList());
            var obj = new ListarDocumentosLiquidacionesViewModel
            {
                DocumentoElectronicos = r.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdTipoDocumento = idTipoDoc,
                IdPersona = idPersona,
                NumDocEnviados = docsAutorizados,
                NumDocFirmados = docsFirmados,
                NumDocRecibidos = docsRecibidos,
                NumDocTotales = totalDocumentos,
                NumDocEmitidos = conteos.NumDocsEmitidos,
                NumDocNoEnviados = conteos.NumDocsNoEnviados,
                NumDocAnulados = conteos.NumDocsAnulados,
                NumDocCobrados = conteos.NumDocsCobrados,
                TipoSeleccionTab = estado ?? "",
                NumDocumentosError = conteos.NumDocsErrores
            };
            // Both dates are set by this point, so the fallbacks to today in the initializer are
            // not used.
            obj.FechaDesde = desde;
            obj.FechaHasta = hasta;
            return View(obj);
        }

        [HttpPost]
        public PartialViewResult DetalleDocumento(long id)
        {
            // Only the item lines are passed to the partial view, and the header fields stay out.
            var model = documentosLiquidacionesClient.GetDatosDocumentElectronico(id);
            var items = model.Items.ToList();
            return PartialView("_DetalleDocumento", items);
        }

        [HttpPost]
        public PartialViewResult ErroresDocumentos(long id)
        {
            var model = documentosLiquidacionesClient.GetDatosDocumentElectronico(id);
            // The errors are worked out from the full document model, so the document is read
            // again on each call.
            var errores = documentosLiquidacionesClient.ObtenerErroresDocumento(model);
            return PartialView("_ErroresDocumento", errores);
        }

        /// <summary>
        /// Cobrar documento liquidacion, paso final 
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JsonResult CobrarDocumentoElectronico(long id)
        {
            // The client's result is serialized unchanged, and the page script reads whatever
            // shape it has.
            var r = this.documentosLiquidacionesClient.AplicarCobro(id);
            return Json(r);
        }

        /// <summary>
        /// Anular documento de liquidacion
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public JsonResult AnularDocumentos(long[] idDocs)
        {
            // All selected ids go to the client in a single call, and its combined result is
            // returned as JSON.
            var r = this.documentosLiquidacionesClient.AnularDocumentosElectronicos(idDocs);
            return Json(r);
        }

        /// <summary>
        /// Editar registro de documento de liquidacion
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult EditarDocumentoElectronico(long id)
        {
            try
            {
                // A null model is taken as a document that can no longer be edited, and the user
                // is sent to OrdenFacturacion's review page with the same id.
                var Model = documentosLiquidacionesClient.GetDatosDocumentElectronico(id);
                if (Model == null)
                {
                    TempData["notification"] = alertController.Alerts("Error", "No se puede editar documentos ya autorizados.", NotificationType.error);
                    return RedirectToAction("RevisionDocumento", "OrdenFacturacion", new
                    {
                        id = id,
                    });
                }
                Persona persona = new Persona();
                long IdUsuario = User.Identity.GetUserId<long>();

                // The company comes from the user's active assignment; empresa.IdEmpresa is read
                // below without a check, so both rows must exist.
                var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
                var empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);

                if (Model.IdPersona > 0)
                {
                    persona = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdPersona == Model.IdPersona);
                }
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
                if (usuarioxEmpresa != null)
                {
                    // Users flagged for all establishments get the company-wide list (null user
                    // filter); otherwise the list is limited to the establishments of this user.
                    if (usuarioxEmpresa.TodosEstablecimientos == true)
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa, null);
                    }
                    else
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa, IdUsuario);
                    }
                }
                else
                {
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa, IdUsuario);
                }

                // Points of sale are listed per establishment when the document has one, otherwise
                // for the document's whole company.
                if (Model.IdEstablecimiento > 0 && Model.IdEstablecimiento != null)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
                }

                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(Model.IdFormaPago);
                // The persona list is built for the user's company, not for the company stored in
                // the document.
                ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);

                return View(Model);
            }
            catch (Exception)
            {
                throw;
            }
        }

        [HttpPost]
        public ActionResult EditarDocumentoElectronico(DocumentoElectronicoLiquidacionModel modelo)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            AgricolaData.Entities.Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);
            int numeroDecimales = 2;
            // NumDecimales sets the rounding precision sent to the client; a company without a
            // value uses 2.
            numeroDecimales = empresa.NumDecimales != null ? empresa.NumDecimales.Value : 2;
            modelo.NumeroDecimales = numeroDecimales;

            try
            {
                // The edit is sent to the client only when model binding and validation pass.
                if (ModelState.IsValid)
                {
                    DocumentoElectronicoLiquidacionModel r = documentosLiquidacionesClient.EditarDocumento(modelo);
                    // Exitoso and Mensaje come back in the same model type that was sent; on
                    // success the user lands on the review page of the returned id.
                    if (r.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Actualizar", "Cambios guardados exitosamente", NotificationType.success);
                        return RedirectToAction("RevisionDocumentoLiquidacion", new
                        {
                            id = r.IdDocumentoCabeceraLiquidacion,
                        });
                    }
                    else
                    {
                        // The client's message is appended so the user sees why the update was
                        // refused, and the redirect reopens the edit page for the same document.
                        TempData["notification"] = alertController.Alerts("Error", "No se pudo actualizar el documento. " + r.Mensaje, NotificationType.error);
                        return RedirectToAction("EditarDocumentoElectronico", new
                        {
                            id = modelo.IdDocumentoCabeceraLiquidacion,
                        });
                    }
                }
                else
                {
                    // With invalid input the action still redirects to the GET edit page, which
                    // rebuilds the form from stored data, so the posted values are not shown
                    // again.
                    TempData["notification"] = alertController.Alerts("Error", "Error al guardar cambios, revise todos los datos ingresados", NotificationType.error);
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
                    return RedirectToAction("EditarDocumentoElectronico", new
                    {
                        id = modelo.IdDocumentoCabeceraLiquidacion,
                    });
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace go to the log, while the user only sees a generic alert
                // on the list page.
                _logger.Error("Liquidaciones - EditarDocumento" + ex.Message + " ST " + ex.StackTrace);
                TempData["notification"] = alertController.Alerts("Error", "Error al actualizar el Registrar el documento. Notificar al área de Soporte", NotificationType.error);
                return RedirectToAction("Index", "DocumentosElectronicosLiquidaciones", new
                {
                    reporte = "Liquidaciones"
                });
            }
        }

        [HttpPost]
        public ActionResult ReportDocumentosElectronicos(ListarDocumentosLiquidacionesViewModel model)
        {
            try
            {
                _logger.Info("Inicia el Reporte liq");
                // This report lists documents, one row each, unlike GenerarArchivoAsync, which
                // prints a single document with its lines.
                LocalReport report = new LocalReport();
                string ruta = "";
                long IdUsuario = User.Identity.GetUserId<long>();
                // This lookup has no Activo filter; its Empresa supplies the name, Ruc and address
                // stamped on every row.
                UsuariosxEmpresa empresaxUsuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
                // The tab selection goes in the fourth argument and the third stays empty, the
                // reverse of the order Index uses.
                var r = documentosLiquidacionesClient.ListarDocumentosElectronicos(model.FechaDesde, model.FechaHasta, "", model.TipoSeleccionTab, model.CodigoOrdenFacturacion, model.IdTipoDocumento, model.IdPersona);
                int totalDocumentos = r.Count();
                UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                DsReporte ds = new DsReporte();
                // Each listed document becomes one vwDetalleDocumento row; text fields default to
                // an empty string when null.
                foreach (var item in r)
                {
                    DsReporte.vwDetalleDocumentoRow documento = ds.vwDetalleDocumento.NewvwDetalleDocumentoRow();
                    // The zero totals, the empty Ruc and the fixed Emitido state below are
                    // constants, not values taken from the document.
                    documento.TotalNoObjetoIva = 0;
                    documento.Secuencia = item.Secuencial ?? "";
                    documento.Persona = item.NombrePersona ?? "";
                    documento.FechaEmision = item.FechaEmision.ToString("dd/MM/yyyy");
                    documento.TipoDocumento = item.NombreTipoDocumento ?? "";
                    documento.Descripcion = item.Descripcion ?? "";
                    documento.DiasCredito = item.DiasCredito.ToString() ?? "";
                    documento.TotalIva0 = item.ComprobantevSubtotal0;
                    documento.TotalIva12 = item.ComprobantevIvatotal;
                    documento.Total = item.ComprobantevTotal;
                    documento.TotalDescuento = item.TotalDescuento;
                    documento.SubTotal = item.ComprobantevSubtotal;
                    documento.FormaPago = item.NombreFormaPago;
                    documento.Empresa = empresaxUsuario.Empresa.RazonSocial;
                    documento.RucEmpresa = empresaxUsuario.Empresa.Ruc;
                    documento.DireccionEmpresa = empresaxUsuario.Empresa.Direccion;
                    documento.Ruc = "";
                    documento.Estado = "Emitido";
                    documento.TotalIce = 0;
                    ds.vwDetalleDocumento.AddvwDetalleDocumentoRow(documento);
                }

                // The RDLC template is read from the Plantillas folder; without it the action
                // shows the Index view with no model.
                ruta = Path.Combine(Server.MapPath("~/Plantillas"), "rptDocumentosElectronicos.rdlc");

                if (System.IO.File.Exists(ruta))
                {
                    report.ReportPath = ruta;
                }
                else
                {
                    return View("Index");
                }

                // The data source name must match the dataset name defined in the template.
                ReportDataSource rd = new ReportDataSource("DsReporte", ds.vwDetalleDocumento.ToList());
                report.DataSources.Add(rd);

                // The requested format is passed to the renderer as given, and the renderer also
                // returns the MIME type used in the response.
                string reportType = model.ExtensionDoc;
                string mimeType;
                string encoding;
                string fileNameExtension;

                string deviceInfo =
                "<DeviceInfo>" +
                "  <OutputFormat>" + reportType + "</OutputFormat>" +

                "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;

                // Render needs every out variable above, even though only the bytes and MIME type
                // are used.
                renderedBytes = report.Render(
                    reportType,
                    deviceInfo,
                    out mimeType,
                    out encoding,
                    out fileNameExtension,
                    out streams,
                    out warnings);

                string ext = "";
                // Only the exact text EXCEL gives an .xls name; any other format, including PDF,
                // is named .pdf.
                if (reportType == "EXCEL")
                {
                    ext = ".xls";
                }
                else
                {

                    ext = ".pdf";
                }
                // The file is returned as a download named Documentos Electronicos plus the chosen
                // extension.
                return File(renderedBytes, mimeType, "Documentos Electronicos" + ext);
            }
            catch (Exception ex)
            {
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Registrar documento de Liquidacion, sera con detalles de documento 
        /// </summary>
        /// <returns></returns>
        public ActionResult RegistrarDocumento()
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            DocumentoElectronicoLiquidacionModel model = new DocumentoElectronicoLiquidacionModel();

            var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == usuarioEmpresa.IdEmpresa);

            // A new form starts with no discount and today as both emission and due date.
            model.PorcentajeDescuento = 0;
            model.FechaEmision = System.DateTime.Now;
            model.FechaVencimiento = System.DateTime.Now;
            // A company without NumDecimales uses 2 decimals.
            int numDecimal = empresa.NumDecimales ?? 2;

            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
            // The null user filter lists all of the company's establishments, whatever the user's
            // own assignment is.
            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(model.IdEstablecimiento, empresa.IdEmpresa, null);

            model.NumeroDecimales = numDecimal;
            // Without a chosen establishment the points of sale are listed for the whole company.
            if (model.IdEstablecimiento != null && model.IdEstablecimiento > 0)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(model.IdPuntoVenta, model.IdEstablecimiento);
            }
            else
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(model.IdPuntoVenta, empresa.IdEmpresa);
            }
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(model.IdFormaPago);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresLiquidaciones(null, empresa.IdEmpresa);
            return View(model);
        }

        [HttpPost]
        public ActionResult RegistrarDocumento(DocumentoElectronicoLiquidacionModel modelo)
        {
            Persona persona = new Persona();
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            AgricolaData.Entities.Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);
            int numeroDecimales = 2;
            numeroDecimales = empresa.NumDecimales ?? 2;
            modelo.NumeroDecimales = numeroDecimales;

            try
            {
                // A missing or empty VerificarCantidadDocumentosLiquidaciones setting turns the
                // plan check on; a value that Convert.ToBoolean cannot parse throws and ends in
                // the catch below.
                bool VerificarCantidadDocumentos = String.IsNullOrEmpty(WebConfigurationManager.AppSettings["VerificarCantidadDocumentosLiquidaciones"]) || Convert.ToBoolean(WebConfigurationManager.AppSettings["VerificarCantidadDocumentosLiquidaciones"]);
                // The support phone is added to the expired-plan message; a missing setting fails
                // at ToString and also ends in the catch.
                string soporte = WebConfigurationManager.AppSettings["TelefonoSoporte"].ToString() ?? "";

                // The persona must belong to the current user as well as match the posted
                // IdPersona.
                if (IdUsuario > 0)
                {
                    persona = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona);
                }
                
                // The count is taken per company for the Liquidacion plan type, and only its
                // PlanCaducado flag is used here.
                ConteoDocumentosUsuarios conteo = conteoDocumentosClass
                    .ConteoDocumentosAutorizados(empresa.IdEmpresa, TipoDocumentoPlan.Liquidacion);
                // Registration stops only when the plan has expired and the check is on; the form
                // is then shown again with its combos rebuilt.
                if (conteo.PlanCaducado && VerificarCantidadDocumentos)
                {
                    TempData["notification"] = alertController.Alerts("Registro Liquidación", conteoDocumentosClass.getMensajePlanCaducado() + soporte, NotificationType.error);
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
                    // This second assignment replaces the plan message set above, so the page
                    // shows the alert built from modelo.Mensaje.
                    TempData["notification"] = alertController.Alerts("Registro", modelo.Mensaje, NotificationType.error);

                    return View(modelo);
                }
                if (IdUsuario > 0)
                {
                    persona = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona);
                }

                // A null discount becomes 0 before the model is sent to the client.
                if (modelo.PorcentajeDescuento == null)
                {
                    modelo.PorcentajeDescuento = 0;
                }
                // An unset FechaEmision is found through its formatted text; the alert is only a
                // warning and does not stop the save.
                if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la fecha de emisión sea correcta.", NotificationType.error);
                }

                // Days of credit below 1, or missing, become 1: a posted 0 or -5 is sent as 1.
                if (modelo.DiasCredito == null || modelo.DiasCredito <= 0)
                {
                    modelo.DiasCredito = 1;
                }

                // These checks only set an alert and never block the save; each one replaces the
                // last, so only the last failing check is shown.
                if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la forma de pago sea correcta.", NotificationType.error);
                }

                if (modelo.IdEstablecimiento == null || modelo.IdEstablecimiento <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que el establecimiento sea el correcto.", NotificationType.error);
                }
                if (modelo.IdPuntoVenta == null || modelo.IdPuntoVenta <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que el punto de venta sea el correcto.", NotificationType.error);
                }
                
                if (modelo.IdPersona <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la persona sea la correcta.", NotificationType.error);
                }

                // Only ModelState decides whether the document is created; a failed model
                // validation skips the client call and just shows the form again.
                if (ModelState.IsValid)
                {
                    // On success the client returns the new header id, which the review page then
                    // loads.
                    DocumentoElectronicoLiquidacionModel r = documentosLiquidacionesClient.CrearDocumento(modelo);
                    if (r.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento", NotificationType.success);
                        return RedirectToAction("RevisionDocumentoLiquidacion", new
                        {
                            id = r.IdDocumentoCabeceraLiquidacion
                        });
                    }
                    else
                    {
                        // A refusal from the client keeps the user on the form, with the client's
                        // message as the alert.
                        TempData["notification"] = alertController.Alerts("Registro", r.Mensaje, NotificationType.error);
                    }
                }

                // Every path that shows the form again must rebuild all ViewBag combos, because
                // the view needs them for rendering.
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
                ViewBag.IdPersona = classCombos.ListarComboProveedoresLiquidaciones(null, empresa.IdEmpresa);
                return View(modelo);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the form is shown again with the posted values and
                // no alert is added here.
                _logger.Error(ex.Message);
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
                ViewBag.IdPersona = classCombos.ListarComboProveedoresLiquidaciones(null, empresa.IdEmpresa);
                return View(modelo);
            }
        }

        /// <summary>
        /// Ver o revisar documento de liquidacion
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult RevisionDocumentoLiquidacion(long id)
        {
            // The document is read without a null check, so the id must exist.
            var Model = documentosLiquidacionesClient.GetDatosDocumentElectronico(id);
            Persona persona = new Persona();
            long IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas
                .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            if (Model.IdPersona > 0)
            {
                persona = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdPersona == Model.IdPersona);
            }

            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
            // The establishment combo uses the document's own company, unlike the persona combo
            // below, which uses the user's company.
            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, Model.IdEmpresa, null);
            // Points of sale are listed per establishment when one is set, otherwise for the
            // document's whole company.
            if (Model.IdEstablecimiento > 0 && Model.IdEstablecimiento != null)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
            }
            else
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
            }
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(Model.IdFormaPago);
            ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);
            return View(Model);
        }

        #region BUSCAR Y REGISTRAR

        [HttpGet]
        public JsonResult BuscarProducto(string texto)
        {
            try
            {
                long IdUsuario = User.Identity.GetUserId<long>();
                UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas
                    .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
                // The search runs for the user's company and user id; the results become id/text
                // pairs, and only the first 100 in the returned order are kept.
                List<ProductoModel> r = catalogosClient.GetProductosBusqueda(usuarioEmpresa.IdEmpresa, texto, IdUsuario);
                // Crear objeto para utilizar en vista 
                var items =
                    r.Select(x => new { id = x.IdProducto, text = x.Nombre }).Take(100).ToList();
                return Json(items, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                throw;
            }
        }

        [HttpPost]
        public JsonResult GetProductos()
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas
                .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            // Returns the full product catalog of the user's company with no filtering.
            List<ProductoModel> r = catalogosClient.GetProductos(usuarioEmpresa.IdEmpresa);
            return Json(r);
        }

        [HttpPost]
        public JsonResult GetPrecioProducto(long id)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas
                .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            // The price is looked up in the full company catalog, so the id must belong to that
            // company or producto is null.
            List<ProductoModel> r = catalogosClient.GetProductos(usuarioEmpresa.IdEmpresa);
            ProductoModel producto = r.FirstOrDefault(x => x.IdProducto == id);
            // A null PrecioManual is sent as false, so the page treats the price as fixed.
            return Json(new { precio = producto.Precio, manual = producto.PrecioManual ?? false });
        }

        [HttpPost]
        public JsonResult CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data)
        {
            // Obtener Empresa por Usuario
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas
                .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            // Obtener Productos
            List<ProductoModel> r = catalogosClient.GetProductos(usuarioEmpresa.IdEmpresa);
            // Calcular subtotales del item
            DocumentoElectronicoSubtotalesRespuesta subtotal = documentosLiquidacionesClient.CalcularSubtotalProducto(data, usuarioEmpresa.IdEmpresa);
            // The subtotal object returned is computed by the documents client from the posted
            // line data and the company id.
            return Json(subtotal);
        }

        [HttpPost]
        public JsonResult CalcularTotalesIva(List<ItemDocumentoCabeceraLiquidacionModel> items)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas
                .FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            // Calcular totales sumando ya los subtotales de los items
            DocumentoElectronicoTotalesRespuesta totales = documentosLiquidacionesClient.CalcularTotalesItems(items, usuarioEmpresa.IdEmpresa);
            // The totals are computed from the items as posted, each carrying its own subtotal,
            // for the user's company.
            return Json(totales);
        }

        [HttpGet]
        public ActionResult RegistrarPersona()
        {
            ItemPersonaViewModel personaModel = new ItemPersonaViewModel();
            // The person form needs the person type and regime lists, both with nothing selected.
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(null);
            ViewBag.IdRegimen = classCombos.ListarComboRegimen(null);
            return PartialView("_RegistrarPersona", personaModel);
        }

        [HttpPost]
        public JsonResult RegistrarPersona(ItemPersonaViewModel modelo)
        {
            try
            {
                // The client creates the person and returns its response model as is, so the page
                // script reads its result from the JSON.
                RegistroPersonaRespuestaModel resp = documentosLiquidacionesClient.CrearPersona(modelo);
                return Json(resp);
            }
            catch (Exception)
            {
                // The message is stored for the next request and the exception is rethrown, so
                // this call returns no JSON.
                TempData["MensajeError"] = "Error al Registrar Persona.";
                throw;
            }
        }

        public ActionResult RegistrarProducto()
        {
            // Here the user id comes from the client's ConsultaUsuario; a null id becomes 0, and
            // usuarioEmpresa must still exist because IdEmpresa is read directly.
            ModeloBaseRespuesta respuesta = documentosLiquidacionesClient.ConsultaUsuario();
            long IdUsuario = respuesta.IdUsuario ?? 0L;

            var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

            ItemProductoViewModel productoModel = new ItemProductoViewModel();
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(null);
            ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(null, usuarioEmpresa.IdEmpresa);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, false);
            return PartialView("_RegistrarProducto", productoModel);
        }

        [HttpPost]
        public JsonResult RegistrarProducto(ItemProductoViewModel modelo)
        {
            // Product creation goes through the products client, and its base response is returned
            // as JSON.
            ModeloBaseRespuesta r = ClaseProducto.CrearProducto(modelo);
            return Json(r);
        }
        #endregion

        /// <summary>
        /// Blocks on each async step with GetAwaiter().GetResult(), so every step finishes before
        /// the next starts and exceptions thrown inside a step reach the outer catch.
        /// </summary>
        public async Task<ActionResult> EnviarDocumentoManualSri(long IdDocumentoCabeceraLiquidacion)
        {
            try
            {
                // The user id comes from the client, not from the request identity; a null id
                // becomes 0, which skips the persona lookup below.
                ModeloBaseRespuesta respuesta = documentosLiquidacionesClient.ConsultaUsuario();
                long IdUsuario = respuesta.IdUsuario ?? 0L;

                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

                // AmbienteSri chooses the reception and authorization path further down; only the
                // exact value 1 takes the test path.
                string ambiente = ConfigurationManager.AppSettings["AmbienteSri"];
                // Only an active header is loaded; later steps read its Secuencial, Empresa and
                // Persona without checks, so it must exist.
                var DocumentoCabecera = _context.DocumentoCabeceraLiquidaciones.Where(c => c.Activo == true && c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion).FirstOrDefault();

                var persona = new Persona();
                if (IdUsuario > 0)
                {
                    // The persona is the active one linked to the same user as the document's
                    // person; only its Ruc is used, in the signing data.
                    persona = _context.Personas.Where(C => C.Activo == true && C.IdUsuario == DocumentoCabecera.Persona.IdUsuario).FirstOrDefault();
                }

                var xmlClaveAcceso = "";
                string RutaFirmado = "";
                var random = new Random();
                // Next(0, 100000000) yields 0 to 99999999, and D8 pads it to eight digits: 4711
                // becomes 00004711.
                var codigoNumerico = random.Next(0, 100000000).ToString("D8");
                // The secuencial must have at least three dash-separated parts: 001-002-000000123
                // gives 001, 002 and 000000123, and the third part is trimmed.
                var numeros = DocumentoCabecera.Secuencial.Split('-');

                // The key is created only once and saved; later sends reuse the stored key, so the
                // random code only matters the first time.
                if (DocumentoCabecera.ClaveAccesoXML == null || DocumentoCabecera.ClaveAccesoXML == "")
                {
                    xmlClaveAcceso = facturacionClass.ClaveAcceso(DocumentoCabecera.FechaEmision.ToString("ddMMyyyy"), "03", DocumentoCabecera.Empresa.Ruc, ambiente, numeros[0], numeros[1], numeros[2].Trim(), codigoNumerico);
                    DocumentoCabecera.ClaveAccesoXML = xmlClaveAcceso;
                    // The key is saved before XML generation, so the generator and the paths built
                    // below all use the same stored value.
                    _context.SaveChanges();
                }
                else
                {
                    xmlClaveAcceso = DocumentoCabecera.ClaveAccesoXML;
                }

                // The generator is given the key directly and must write the TbrutasXmls row that
                // is read below.
                Task.Run(async () =>
                {
                    await ClaseDocELectronicos.GenerarXMLManualAsync(IdDocumentoCabeceraLiquidacion, IdUsuario, xmlClaveAcceso);
                    return;
                }).GetAwaiter().GetResult();

                FirmaXmlDto firmarDto = new FirmaXmlDto();
                int comprobanteId = 0;
                // The long id is narrowed to int: an id above 2147483647 fails to parse,
                // comprobanteId stays 0, and the lookups by firmarDto.Id then search for 0.
                int.TryParse(DocumentoCabecera.IdDocumentoCabeceraLiquidacion.ToString(), out comprobanteId);
                firmarDto.Id = comprobanteId;
                firmarDto.ComprobantevTipo = "03";
                // The document type code and Ruc are set on the signing DTO, but the Sign call
                // below receives only the paths and certificate data.
                firmarDto.RucEmpresa = persona.Ruc;

                // The generated XML's path is read from this row; without it the action ends with
                // a null result.
                var comprobanteFirmar = _context.TbrutasXmls.Where(r => r.IdDocumentoCabeceraLiquidacion == firmarDto.Id).FirstOrDefault();

                var empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == DocumentoCabecera.Empresa.IdEmpresa);
                // A missing company or generated-XML row ends the action with a null result and no
                // alert.
                if (empresa == null)
                {
                    return null;
                }

                if (comprobanteFirmar == null)
                {
                    return null;
                }

                // The certificate path and password come from the active row of the user resolved
                // above; rutasdatosFE is read directly, so that row must exist.
                var rutasdatosFE = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(e => e.Activo == true && e.IdUsuario == IdUsuario);
                if (comprobanteFirmar == null)
                {
                    return null;
                }

                try
                {
                    // The signed file is named after the access key in the company's
                    // signed-documents folder; DocumentoCabecera.ClaveAccesoXML and xmlClaveAcceso
                    // hold the same value at this point.
                    Task.Run(async () =>
                    {
                        await firma.Sign(comprobanteFirmar.RutaGenerado, @"C:\PruebasFacturacion\\" + empresa.Ruc.Trim() + @"\\LC\\documentosfirmados\\" + DocumentoCabecera.ClaveAccesoXML + ".xml", rutasdatosFE.Dfeubicacionarchivop12, rutasdatosFE.Dfecontrasena);
                        return;
                    }).GetAwaiter().GetResult();
                    // On success the same signed path is stored on both the header and the XML
                    // row, and DocFirmado is set before saving.
                    var documento = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.IdDocumentoCabeceraLiquidacion == firmarDto.Id);
                    documento.pathDocFirmado = @"C:\PruebasFacturacion\\" + empresa.Ruc.Trim() + @"\\LC\\documentosfirmados\\" + xmlClaveAcceso + ".xml";
                    comprobanteFirmar.RutaFirmado = @"C:\PruebasFacturacion\\" + empresa.Ruc.Trim() + @"\\LC\\documentosfirmados\\" + xmlClaveAcceso + ".xml";
                    RutaFirmado = comprobanteFirmar.RutaFirmado;
                    documento.DocFirmado = true;
                    _context.SaveChanges();
                }
                catch (Exception ex)
                {
                    // On failure the exception message is stored in pathDocFirmado and DocFirmado
                    // is cleared, so the list shows an unsigned document.
                    var documento = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.IdDocumentoCabeceraLiquidacion == firmarDto.Id);
                    documento.pathDocFirmado = ex.Message;
                    documento.DocFirmado = false;
                    _context.SaveChanges();
                    // The rethrow sends control to the outer catch, which logs and redirects with
                    // an error alert.
                    throw;
                }

                RespuestaRecepcionSri respuestaEnvio = new RespuestaRecepcionSri();
                // Other values read the signed file, base64-encode it and send the text; the value
                // 1 lets the client send it on its own.
                if (ambiente != "1")
                {
                    // OFFLINE produccion
                    TbrutasXml comprobante = comprobanteFirmar;
                    if (comprobante == null)
                        return null;
                    // RutaFirmado was set just above, so the bytes read are those of the signed
                    // file.
                    byte[] xmlByte = System.IO.File.ReadAllBytes(comprobante.RutaFirmado);
                    Task.Run(async () =>
                    {
                        await ClaseDocELectronicos.RecepcionComprobanteooffline(Convert.ToBase64String(xmlByte), IdDocumentoCabeceraLiquidacion);
                        return;
                    }).GetAwaiter().GetResult();
                }
                else
                {
                    // The value 1 sends the document by id, with no file bytes passed from here.
                    Task.Run(async () => await ClaseDocELectronicos.RecepcionPruebaAsync(IdDocumentoCabeceraLiquidacion)).GetAwaiter().GetResult();
                }
                {
                    // ONLINE desarrollo (ambiente 1) u OFFLINE produccion
                    int.TryParse(IdDocumentoCabeceraLiquidacion.ToString(), out comprobanteId);
                    AutorizacionDto autorizarDto = new AutorizacionDto();
                    autorizarDto.Id = comprobanteId;
                    // Authorization always runs after reception: the test check takes the DTO with
                    // the int id, the other path takes the key, the id and the signed path.
                    var autorizar = Task.Run(async () =>
                    {
                        return ambiente == "1" ? await ClaseDocELectronicos.AutorizacionPrueba(autorizarDto) : await ClaseDocELectronicos.AutorizacionComprobanteoffline(xmlClaveAcceso, IdDocumentoCabeceraLiquidacion, RutaFirmado);
                    }).GetAwaiter().GetResult();

                    // Only a positive authorization produces the PDF, the email and the DocEnviar
                    // flag; a negative one only sets the error alert.
                    if (autorizar)
                    {
                        _context.Entry(DocumentoCabecera).Reload(); // la autorización se guardó en otro contexto
                        // GenerarArchivoAsync writes the PDF to disk as well as returning it; it
                        // has no await inside, so it has already finished when the call returns.
                        var generarPDF = GenerarArchivoAsync(IdDocumentoCabeceraLiquidacion, IdUsuario);
                        // The mail goes to the email address of the document's person, read from
                        // the reloaded header.
                        bool enviar = await dlCorreo.EnviarCorreoLiquidacionCompra(IdDocumentoCabeceraLiquidacion, DocumentoCabecera.Persona.Correo);
                        if (enviar)
                        {
                            // DocEnviar is set only when the mail was sent, so a failed mail still
                            // counts as authorized but not sent.
                            DocumentoCabecera.DocEnviar = true;
                            _context.SaveChanges();
                        }
                        TempData["notification"] = alertController.Alerts("Registro", "El documento se envio correctamente al SRI", NotificationType.success);
                    }
                    else
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "El documento no se envio al SRI, por un error.", NotificationType.error);
                    }
                }
                // The reporte value does not match any Index parameter, so it only shows up in the
                // query string.
                return RedirectToAction("Index", "DocumentosElectronicosLiquidaciones", new
                {
                    reporte = "Liquidaciones"
                });

            }
            catch (Exception ex)
            {
                // Any step that throws, including a failed signature, ends here with a generic
                // alert and the full exception in the log.
                TempData["notification"] = alertController.Alerts("Registro", "El documento no se envio al SRI, por un error. Notificar al área de Soporte.", NotificationType.error);
                _logger.Error("LiquidacionController - EnviarDocumentoManualSri: " + ex.ToString());
                return RedirectToAction("Index", "DocumentosElectronicosLiquidaciones", new
                {
                    reporte = "Liquidaciones"
                });
            }
        }

        public async Task<ActionResult> DownloadFile(long IdDocumentoCabeceraLiquidacion, string extension)
        {
            try
            {
                try
                {
                    // The document must belong to the company the client returns; for any other
                    // company documento is null and the inner catch returns null.
                    long IdEmpresa = documentosLiquidacionesClient.GetIdEmpresa();
                    var documento = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion && c.IdEmpresa == IdEmpresa);

                    string filename = "";
                    string path = "";
                    // Only the exact text pdf regenerates the PDF before reading it; any other
                    // value serves the authorized XML.
                    if (extension == "pdf")
                    {
                        long IdUsuario = User.Identity.GetUserId<long>();
                        var result = await GenerarArchivoAsync(IdDocumentoCabeceraLiquidacion, IdUsuario);
                        filename = documento.ClaveAccesoXML + ".pdf";
                        // The PDF is rebuilt on every download, so it shows the document's current
                        // data and overwrites the file on disk.
                        path = @"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\pdf\";
                    }
                    else
                    {
                        filename = documento.ClaveAccesoXML + ".xml";
                        // The XML is read from the authorized-documents folder, so it exists only
                        // after authorization wrote it there.
                        path = @"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\documentosautorizados\";
                    }

                    byte[] fileBytes = System.IO.File.ReadAllBytes(path + filename);
                    string mimeType = MimeMapping.GetMimeMapping(filename);
                    // Both files are named after the access key, which is the same name
                    // GenerarArchivoAsync uses when it writes the PDF.
                    ContentDisposition cd = new ContentDisposition
                    {
                        FileName = filename,
                        // If false, browser will try to show the file, like an image or text.
                        Inline = true
                    };
                    // With Inline set, the header lets the browser show the file instead of saving
                    // it, while still suggesting the file name.
                    Response.AppendHeader("Content-Disposition", cd.ToString());
                    return File(fileBytes, mimeType);
                }
                catch (Exception)
                {
                    // Any failure, such as a missing file or a document of another company,
                    // returns null, so the outer catch does not receive these errors.
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        #region REPORTES

        /// <summary>
        /// Renders the settlement PDF, saves it as the access key plus .pdf in the company's pdf
        /// folder and returns it as a FileContentResult; there is no await inside, so the work
        /// finishes before the task is returned.
        /// </summary>
        public async Task<FileContentResult> GenerarArchivoAsync(long IdDocumentoCabeceraLiquidacion, long IdUsuario)
        {
            try
            {
                _logger.Info("Inicia el Reporte Liquidacion");
                LocalReport report = new LocalReport();
                // External images must be enabled, or the report cannot load the file URIs given
                // for the company logo.
                report.EnableExternalImages = true;
                string ruta = "";
                // Neither UsuariosxEmpresa lookup in this method is used when building the report.
                var empresaxUsuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
                long IdEmpresa = documentosLiquidacionesClient.GetIdEmpresa();
                // The header is filtered by active flag, id and the client's company; documento is
                // read without a null check, so all three must match.
                var documento = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.Activo == true && c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion && c.IdEmpresa == IdEmpresa);
                // Only active detail lines are printed, each one becoming a vwDetalleLiquidacion
                // row.
                var detalle = _context.DocumentoDetalleLiquidaciones.Where(c => c.Activo == true && c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion).ToList();
                UsuariosxEmpresa empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                string rutaRaizBarCode = System.Configuration.ConfigurationManager.AppSettings["pathRaizBarCode"];
                // The barcode folder is pathRaizBarCode, then the trimmed Ruc, then BarCode, then
                // LC, and it is created when missing.
                string RutaBarCode = System.IO.Path.Combine(rutaRaizBarCode, documento.Empresa.Ruc.Trim(), "BarCode", "LC");
                if (!System.IO.Directory.Exists(RutaBarCode))
                {
                    System.IO.Directory.CreateDirectory(RutaBarCode);
                }
                DsReporte ds = new DsReporte();
                // Missing product or unit data prints as empty text instead of failing.
                foreach (var item in detalle)
                {
                    var documentoI = ds.vwDetalleLiquidacion.NewvwDetalleLiquidacionRow();

                    documentoI.Descripcion = item?.Producto?.Nombre ?? "";
                    documentoI.Cantidad = item.Cantidad;
                    documentoI.NombreUnidadMedida = item.UnidadMedida?.Nombre ?? "";
                    documentoI.Precio = item.Precio;
                    documentoI.Descuento = item.Descuento;
                    documentoI.Total = item.Total;
                    documentoI.Codigo = item?.Producto?.Codigo ?? "";

                    ds.vwDetalleLiquidacion.AddvwDetalleLiquidacionRow(documentoI);
                }

                // When the template is missing, ReportPath stays unset and the Render call below
                // fails.
                ruta = Path.Combine(Server.MapPath("~/Plantillas"), "rptLiqComp.rdlc");

                if (System.IO.File.Exists(ruta))
                {
                    report.ReportPath = ruta;
                }

                var subtotales12 = "";
                // A null 12% subtotal prints as 0.
                if (documento.ComprobantevSubtotal12 != null)
                {
                    subtotales12 = documento.ComprobantevSubtotal12.ToString() ?? "0";
                }
                else
                {
                    subtotales12 = "0";
                }
                ReportDataSource rd = new ReportDataSource("DsReporte", ds.vwDetalleLiquidacion.ToList());
                // The array holds 27 parameters, indexes 0 to 26, and each name must match a
                // parameter defined in the template.
                ReportParameter[] parameters = new ReportParameter[27];

                var fechaAutorizacion = "";
                if (documento.FechaAutorizacion != null)
                {
                    // A document not yet authorized prints an empty authorization date.
                    fechaAutorizacion = documento.FechaAutorizacion.Value.ToString("dd/MM/yyyy HH:mm:ss");
                }

                // A 49-character key with the character 1 at index 23 prints PRUEBAS; a key of any
                // other length, a null key or any other character there prints PRODUCCIÓN.
                string ambiente = documento.ClaveAccesoXML?.Length == 49 && documento.ClaveAccesoXML[23] == '1' ? "PRUEBAS" : "PRODUCCIÓN";
                string emision = "NORMAL";

                var codigoBarras = "";
                if (documento.ClaveAccesoXML != null)
                {
                    codigoBarras = documento.ClaveAccesoXML;
                }
                string ObligadoContabilidad = "";
                // A null accounting flag prints NO, the same as false.
                if (documento.Empresa.ObligadoLlevarContabilidad != null)
                {
                    if (documento.Empresa.ObligadoLlevarContabilidad == true)
                    {
                        ObligadoContabilidad = "SI";
                    }
                    else
                    {
                        ObligadoContabilidad = "NO";
                    }
                }
                else
                {
                    ObligadoContabilidad = "NO";
                }

                BarcodeLib.Barcode barCode = new BarcodeLib.Barcode();
                barCode.IncludeLabel = true;
                // The barcode is CODE128 with a visible label, 900 by 100 pixels, black on white,
                // and encodes the access key.
                System.Drawing.Image imagen = barCode.Encode(BarcodeLib.TYPE.CODE128, codigoBarras, System.Drawing.Color.Black, System.Drawing.Color.White, 900, 100);
                string rutaImgbarCode = Path.Combine(RutaBarCode, codigoBarras + ".jpeg");
                // The image is copied through a JPEG memory stream, and the decoded copy is
                // written to a file named after the key.
                using (MemoryStream ms = new MemoryStream())
                {
                    imagen.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                    img.Save(rutaImgbarCode);
                }

                var rutaImg = "";
                var cadImgBarCode = "file:///" + rutaImgbarCode;
                if (documento.Empresa.RutaImagen != null && documento.Empresa.RutaImagen != "")
                {
                    rutaImg = "file:///" + documento.Empresa.RutaImagen;
                }

                parameters[0] = new ReportParameter("EmpresaRuc", documento.Empresa.Ruc.ToString());
                parameters[1] = new ReportParameter("Secuencial", documento.Secuencial.ToString());
                // ClaveAccesoXML must be set here, because ToString is called on it directly.
                parameters[2] = new ReportParameter("ClaveAcceso", documento.ClaveAccesoXML.ToString());
                parameters[3] = new ReportParameter("FechaHoraAutorizacion", fechaAutorizacion);
                parameters[4] = new ReportParameter("Ambiente", ambiente);
                parameters[5] = new ReportParameter("Emision", emision);
                parameters[6] = new ReportParameter("EmpresaRazonSocial", documento.Empresa.RazonSocial ?? "");
                parameters[7] = new ReportParameter("EmpresaNombreComercial", documento.Empresa.NombreComercial ?? "");
                parameters[8] = new ReportParameter("EmpresaDirMatriz", documento.Empresa.Direccion ?? "");
                parameters[9] = new ReportParameter("EmpresaDirSucursal", "");
                parameters[10] = new ReportParameter("EmpresaObligadoLLevarCont", ObligadoContabilidad);
                parameters[11] = new ReportParameter("ProveedorRazonSocial", documento.Persona.RazonSocial);
                parameters[12] = new ReportParameter("ProveedorIdentificacion", documento.Persona.Ruc);
                parameters[13] = new ReportParameter("ProveedorFechaEmision", documento.FechaEmision.ToString("dd/MM/yyyy"));
                parameters[14] = new ReportParameter("ProveedorDireccion", documento.Persona.Direccion);

                // A null exempt subtotal prints as 0.
                decimal subTotalExentoIva = 0;
                if (documento.ComprobantevSubtotalExcento != null)
                {
                    subTotalExentoIva = documento.ComprobantevSubtotalExcento ?? 0;
                }

                // Parameters 15 to 25 carry the document totals and details as text, with 0 or a
                // space when a value is null.
                parameters[15] = new ReportParameter("Par_Subtotal12", subtotales12);
                parameters[16] = new ReportParameter("Subtotal0", documento.ComprobantevSubtotal0.ToString());
                parameters[17] = new ReportParameter("Par_SubTotalNoObjeto", documento.ComprobantevSubtotalNoIva != null ? documento.ComprobantevSubtotalNoIva.ToString() : "0");
                parameters[18] = new ReportParameter("Par_SubtotalExentoIva", subTotalExentoIva.ToString());
                parameters[19] = new ReportParameter("Par_SubtotalSinImpuesto", documento.ComprobantevSubSinImpuesto != null ? documento.ComprobantevSubSinImpuesto.ToString() : "0");
                parameters[20] = new ReportParameter("Par_Descuento", documento.ComprobantevDescuentoTotal.ToString());
                parameters[21] = new ReportParameter("Par_Iva12", documento?.ComprobantevIvatotal.ToString() ?? "0");
                parameters[22] = new ReportParameter("Par_Total", documento?.ComprobantevTotal.ToString() ?? "0");
                parameters[23] = new ReportParameter("Par_Email", documento?.Persona.Correo ?? " ");
                parameters[24] = new ReportParameter("Par_Notas", documento?.Descripcion ?? " ");
                parameters[25] = new ReportParameter("Par_FormaPago", documento?.FormaPago.Nombre ?? " ");
                parameters[26] = new ReportParameter("Par_ImagenEmpresa", rutaImg);

                // The parameters and the data source are attached before Render, which reads them
                // all.
                report.SetParameters(parameters);

                report.DataSources.Add(rd);

                // The format is fixed to PDF here, unlike the list report, which takes the format
                // from the request.
                string reportType = "PDF";

                string deviceInfo =
                "<DeviceInfo>" +
                "  <OutputFormat>" + reportType + "</OutputFormat>" +

                "</DeviceInfo>";

                string mimeType;
                string encoding;
                string fileNameExtension;

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;

                renderedBytes = report.Render(
                    reportType,
                    deviceInfo,
                    out mimeType,
                    out encoding,
                    out fileNameExtension,
                    out streams,
                    out warnings);
                var ext = ".pdf";
                // The folder is built from the untrimmed Ruc and is the same folder DownloadFile
                // reads from.
                var path = @"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\pdf";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // FileDownloadName, the key plus .pdf, is also used as the name of the file on
                // disk.
                var r = File(renderedBytes, mimeType, documento.ClaveAccesoXML + ext);
                System.IO.File.Delete(path + "\\" + r.FileDownloadName); // Mono: el adjunto de un correo enviado puede tener abierto el PDF anterior
                // Deleting first and then writing replaces an earlier PDF for the same key;
                // File.Delete does nothing when the file is absent.
                System.IO.File.WriteAllBytes(path + "\\" + r.FileDownloadName, r.FileContents);
                return r;
            }
            catch (ReportViewerException ex)
            {
                // Report engine errors are logged with their inner message and rethrown, so the
                // caller sees them.
                _logger.Error("LiquidacionesController - ReportException:: " + ex.Message + " " + ex.InnerException.Message + " ST: " + ex.StackTrace);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("LiquidacionesController - Error al procesar el reporte" + ex.Message + " ST: " + ex.StackTrace);
                throw;
            }
        }
        #endregion

    }
}
