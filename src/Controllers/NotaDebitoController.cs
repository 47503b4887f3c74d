/*
 * Serves the debit-note screens: a date-filtered list with tab counters, create and edit forms,
 * JSON helpers for product prices and totals, an Excel/PDF list export, a PDF render for a single
 * note, and a send pipeline. Almost every action first loads the signed-in user's active
 * UsuariosxEmpresa row to get the company id, so a user without such a row gets a
 * NullReferenceException. Form actions fill the ViewBag dropdowns through ClassCombos and pass the
 * model to the view. EnviarNDSri generates the XML, signs it, sends it for reception and
 * authorization, and rereads the header. When the header reads as authorized, it calls
 * GenerarRideNc and the email service. All actions of one controller instance share one Context.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using ZalviDex.Services.CorreoElectronico;
using ZalviDex.Services.Enum;
using ZalviDex.Services.RootService;
using MelroraData;
using Efacturity.Logic;
using Efacturity.Logic.DocumentosNotaDebito;
using Efacturity.Models;
using Efacturity.Models.DocumentosElectronicosNotaDebito;
using Efacturity.Models.General;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Mvc;
using WebApiRest.Services.PassStoreKS;
using WebEfacturity.Models;
using WebEfacturity.Services.CorreoElectronico;

namespace ZalviDex.Controllers
{
    /// <summary>
    /// An MVC controller. Notifications placed in TempData survive one redirect, so a message set
    /// before a RedirectToAction shows on the next page.
    /// </summary>
    public class NotaDebitoController : Controller
    {
        /// <summary>
        /// The constructor runs after the field initializers, so the Context built at the field
        /// declaration is replaced here. Every action then works on the instance created in the
        /// constructor, as do the three client fields that are only assigned here.
        /// </summary>
        public NotaDebitoController()
        {
            _context = new Context();
            documentosElectronicosClient = new DocumentosNotaDebitoClient();
            catalogosClient = new CatalogosClient();
            conteoDocumentosClass = new ConteoDocumentosClass();
        }
        #region Variables
        /// <summary>
        /// This Context tracks every entity read by the actions, which is why EnviarNDSri can
        /// change loaded rows and persist them with one SaveChanges.
        /// </summary>
        private Context _context = new Context();
        private ClassCombos classCombos = new ClassCombos();
        private AlertController alertController = new AlertController();
        /// <summary>
        /// Errors from the create, edit and report actions are written to this logger, which is
        /// named "AppDomainLog".
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Used only by EnviarNDSri, which passes it the generated XML path, the target path and
        /// the user's certificate file and password.
        /// </summary>
        WebApiRest.Services.PassStoreKS.Signer firma = new WebApiRest.Services.PassStoreKS.Signer();
        /// <summary>
        /// Sends the debit-note email, either to an explicit address (EnvioCorreoAsync) or to the
        /// default recipient (EnviarNDSri).
        /// </summary>
        private EnvioCorreoClass dlCorreo = new EnvioCorreoClass();
        /// <summary>
        /// Carries out the send steps for EnviarNDSri: XML generation, reception and authorization,
        /// with separate calls for the "1" AmbienteSri setting and for any other value.
        /// </summary>
        private FacNotaDebitoClass facturacionNdClass = new FacNotaDebitoClass();
        private CatalogosClient catalogosClient;
        private DocumentosNotaDebitoClient documentosElectronicosClient;
        private ConteoDocumentosClass conteoDocumentosClass;

        #endregion
        /// <summary>
        /// The email service reports success as a bool. That bool picks both the TempData
        /// notification and the JSON string, so callers must compare against the literal "OK".
        /// </summary>
        public async Task<JsonResult> EnvioCorreoAsync(long IdDocumentoCabecera, string correo)
        {
            var enviarcorreo = await dlCorreo.EnviarCorreoNotaDebitoAsync(IdDocumentoCabecera, correo);
            if (enviarcorreo)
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
        /// Defaults the range to the current month. Called on 15 March with no dates, desde is 1
        /// March and hasta is 1 April minus one day, i.e. 31 March. When only desde is given, hasta
        /// is one month later minus a day, e.g. desde 20 January gives hasta 19 February.
        /// </summary>
        public ActionResult Index(DateTime? desde, DateTime? hasta, long? idTipoDoc, long? idPersona, string estado, string codigo)
        {
            DateTime fechaHoy = DateTime.Now;
            if (!desde.HasValue)
                desde = new DateTime(fechaHoy.Year, fechaHoy.Month, 1);

            if (!hasta.HasValue)
                hasta = desde.Value.AddMonths(1).AddDays(-1); //Ultima fecha del Mes
            // The estado and codigo filters go straight to the client; the counters and combos
            // below are all computed from this one result, so they reflect the filtered set.
            var documentos = documentosElectronicosClient.ListarNotasDebito(desde, hasta, estado, "", codigo, idTipoDoc, idPersona);

            // The user id comes from the Identity claim, which must parse as a long.
            long IdUsuario = User.Identity.GetUserId<long>();
            // Count() and the later ToList() calls each enumerate documentos.
            var NumDocumentosTotales = documentos.Count();
            var NumDocumentosEnviados = documentos.Count(x => x.DocAutorizado == true);
            var NumDocumentosFirmados = documentos.Count(x => x.DocFirmado == true);
            var NumDocumentosRecibidos = documentos.Count(x => x.DocFirmado == true);
            // FirstOrDefault returns null for a user without an active company link, and the next
            // line then throws on IdEmpresa.
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(idTipoDoc, usuariosxEmpresa.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(idPersona, usuariosxEmpresa.IdEmpresa);
            // The number combo only offers sequence numbers present in the current result,
            // skipping null or empty ones, with codigo preselected.
            ViewBag.IdCodDocumento = classCombos.ListarNumNotaDebito(documentos.Where(x => !String.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(), codigo);
            // conteo documentos tab
            var tabCountData = documentosElectronicosClient.GetConteoDocumentos(documentos.ToList());

            // TipoSeleccionTab falls back to an empty string when no estado was given.
            Efacturity.Models.DocumentosElectronicosNotaDebito.ListarNotasDebitoViewModel mode = new Efacturity.Models.DocumentosElectronicosNotaDebito.ListarNotasDebitoViewModel
            {
                DocumentoElectronicos = documentos.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdTipoDocumento = idTipoDoc,
                IdPersona = idPersona,
                NumDocEnviados = NumDocumentosEnviados,
                NumDocFirmados = NumDocumentosFirmados,
                NumDocRecibidos = NumDocumentosRecibidos,
                NumDocTotales = NumDocumentosTotales,
                // conteo documentos tab
                NumDocEmitidos = tabCountData.NumDocsEmitidos,
                NumDocNoEnviados = tabCountData.NumDocsNoEnviados,
                NumDocAnulados = tabCountData.NumDocsAnulados,
                NumDocCobrados = tabCountData.NumDocsCobrados,
                TipoSeleccionTab = estado ?? "",
                NumDocumentosError = tabCountData.NumDocsErrores
            };

            // Both dates are non-null at this point because of the defaults above, so the view
            // receives exactly the range that was queried.
            mode.FechaDesde = desde;
            mode.FechaHasta = hasta;

            return View(mode);
        }

        /// <summary>
        /// Same filtering, counting and combo building as Index, but it renders the
        /// ListarNotasDebito view; a change to one action's filtering should be mirrored in the
        /// other.
        /// </summary>
        public ActionResult ListarNotasDebito(DateTime? desde, DateTime? hasta, long? idTipoDoc, long? idPersona, string estado, string codigo)
        {
            DateTime fechaHoy = DateTime.Now;
            if (!desde.HasValue)
                desde = new DateTime(fechaHoy.Year, fechaHoy.Month, 1);

            if (!hasta.HasValue)
                hasta = desde.Value.AddMonths(1).AddDays(-1); //Ultima fecha del Mes
            var documentos = documentosElectronicosClient.ListarNotasDebito(desde, hasta, estado, "", codigo, idTipoDoc, idPersona);

            long IdUsuario = User.Identity.GetUserId<long>();
            var NumDocumentosTotales = documentos.Count();
            var NumDocumentosEnviados = documentos.Count(x => x.DocAutorizado == true);
            var NumDocumentosFirmados = documentos.Count(x => x.DocFirmado == true);
            var NumDocumentosRecibidos = documentos.Count(x => x.DocFirmado == true);
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(idTipoDoc, usuariosxEmpresa.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(idPersona, usuariosxEmpresa.IdEmpresa);
            ViewBag.IdCodDocumento = classCombos.ListarNumNotaDebito(documentos.Where(x => !String.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(), codigo);
            // conteo documentos tab
            var tabCountData = documentosElectronicosClient.GetConteoDocumentos(documentos.ToList());

            Efacturity.Models.DocumentosElectronicosNotaDebito.ListarNotasDebitoViewModel mode = new Efacturity.Models.DocumentosElectronicosNotaDebito.ListarNotasDebitoViewModel
            {
                DocumentoElectronicos = documentos.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdTipoDocumento = idTipoDoc,
                IdPersona = idPersona,
                NumDocEnviados = NumDocumentosEnviados,
                NumDocFirmados = NumDocumentosFirmados,
                NumDocRecibidos = NumDocumentosRecibidos,
                NumDocTotales = NumDocumentosTotales,
                // conteo documentos tab
                NumDocEmitidos = tabCountData.NumDocsEmitidos,
                NumDocNoEnviados = tabCountData.NumDocsNoEnviados,
                NumDocAnulados = tabCountData.NumDocsAnulados,
                NumDocCobrados = tabCountData.NumDocsCobrados,
                TipoSeleccionTab = estado ?? "",
                NumDocumentosError = tabCountData.NumDocsErrores
            };

            mode.FechaDesde = desde;
            mode.FechaHasta = hasta;

            return View(mode);
        }

        /// <summary>
        /// Builds a blank form: zero discount, current time as issue date, and dropdowns scoped to
        /// the user's company.
        /// </summary>
        public ActionResult RegistrarNotaDebito()
        {

            long IdUsuario = User.Identity.GetUserId<long>();
            Efacturity.Models.DocumentosElectronicosNotaDebito.NotaDebitoModel modelo = new Efacturity.Models.DocumentosElectronicosNotaDebito.NotaDebitoModel();
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            // Requires an active Empresa row for the company; a null result throws on the next use
            // of empresa.
            Empresa empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuariosxEmpresa.IdEmpresa).FirstOrDefault();
            modelo.PorcentajeDescuento = decimal.Zero;
            modelo.FechaEmision = DateTime.Now;
            // Companies without NumDecimales configured use 2 decimal places.
            int numDecimales = (empresa.NumDecimales.HasValue ? empresa.NumDecimales.Value : 2);
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, empresa.IdEmpresa);
            modelo.NumeroDecimales = numDecimales;
            // When no establishment is selected (value not above zero), the point-of-sale list
            // covers the whole company instead of one establishment.
            if (modelo.IdEstablecimiento > 0)
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
            else
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(IdEmpresa: empresa.IdEmpresa);
            ViewBag.IdTransportista = classCombos.ListarComboTransportista(null, empresa.IdEmpresa);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, false);
            return View(modelo);
        }

        /// <summary>
        /// Two try blocks: the inner catch logs and redisplays the form, so the outer catch only
        /// sees failures from the user/company lookups above it or from the inner catch itself. It
        /// sets an error notification and rethrows to the MVC pipeline.
        /// </summary>
        [HttpPost]
        public ActionResult RegistrarNotaDebito(Efacturity.Models.DocumentosElectronicosNotaDebito.NotaDebitoModel modelo)
        {
            try
            {
                long IdUsuario = 0;
                Persona persona = new Persona();
                IdUsuario = User.Identity.GetUserId<long>();
                var usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                var empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuariosxEmpresa.IdEmpresa).FirstOrDefault();
                int numDecimales = 2;
                numDecimales = (empresa.NumDecimales.HasValue ? empresa.NumDecimales.Value : 2);
                modelo.NumeroDecimales = numDecimales;
                try
                {
                    // The plan check is on unless the setting holds a value: a missing or empty
                    // setting gives true, "false" turns it off, and a non-boolean value throws
                    // FormatException into the inner catch.
                    var verificarCantidadDocumentos = string.IsNullOrEmpty(WebConfigurationManager.AppSettings["VerificarCantidadDocumentosNotaDebito"]) || Convert.ToBoolean(WebConfigurationManager.AppSettings["VerificarCantidadDocumentosNotaDebito"]);
                    var telefonoSoporte = WebConfigurationManager.AppSettings["TelefonoSoporte"].ToString() ?? "";
                    var conteoDocumentosData = conteoDocumentosClass.ConteoDocumentosAutorizados(empresa.IdEmpresa, TipoDocumentoPlan.NotaDebito);
                    // Both operands are bools, so & acts as a logical AND here. The form is
                    // redisplayed without saving only when the plan is expired and checking is
                    // enabled.
                    if (conteoDocumentosData.PlanCaducado & verificarCantidadDocumentos)
                    {
                        //Usted tiene su plan de facturacion electronica caducado
                        TempData["notification"] = alertController.Alerts("Registro", conteoDocumentosClass.getMensajePlanCaducado() + telefonoSoporte, NotificationType.error);
                        ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, false);
                        ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, empresa.IdEmpresa);
                        modelo.NumeroDecimales = numDecimales;
                        if (modelo.IdEstablecimiento > 0)
                            ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                        else
                            ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                        ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(IdEmpresa: empresa.IdEmpresa);
                        return View(modelo);
                    }
                    if (IdUsuario > 0)
                    {
                        persona = _context.Personas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona).FirstOrDefault();
                    }

                    // A null discount is stored as zero before saving.
                    if (modelo.PorcentajeDescuento == null)
                        modelo.PorcentajeDescuento = decimal.Zero;

                    // This compares the date's text against the default DateTime value as rendered
                    // by the current culture.
                    if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Verifique que la fecha de emisión sea correcta.", NotificationType.error);
                    }
                    // These checks only overwrite the TempData notification; when several fail,
                    // the last message wins. None of them touches ModelState, so they do not stop
                    // the save below.
                    if (modelo.IdEstablecimiento <= 0) { TempData["notification"] = alertController.Alerts("Registro", "Verifique que el establecimiento sea el correcto.", NotificationType.error); }
                    if (modelo.IdPuntoVenta <= 0) { TempData["notification"] = alertController.Alerts("Registro", "Verifique que el punto de venta sea el correcto.", NotificationType.error); }
                    if (modelo.IdPersona <= 0) { TempData["notification"] = alertController.Alerts("Registro", "Verifique que la persona sea la correcta.", NotificationType.error); }

                    // Only model binding and validation attributes decide whether the note is
                    // created.
                    if (ModelState.IsValid)
                    {
                        // A failed creation raises an exception carrying the client's message. The
                        // inner catch logs that message and redisplays the form.
                        var registrarDocumento = documentosElectronicosClient.CrearNotaDebito(modelo);

                        if (!registrarDocumento.Exitoso)
                        {
                            throw new Exception(registrarDocumento.Mensaje);
                        }
                        TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento", NotificationType.success);
                        // On success, the user goes to the review page of the newly created header
                        // id.
                        return RedirectToAction("RevisionDocumento", new { id = registrarDocumento.IdNotaDebitoCabecera });
                    }
                    // An invalid model falls through to here: the dropdowns are rebuilt and the
                    // form is shown with the posted values.
                    ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, false);
                    ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, empresa.IdEmpresa);
                    modelo.NumeroDecimales = numDecimales;
                    if (modelo.IdEstablecimiento > 0)
                        ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                    else
                        ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                    ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(IdEmpresa: empresa.IdEmpresa);
                    return View(modelo);
                }
                catch (Exception ex)
                {
                    // Only the message is logged, not the stack trace.
                    _logger.Error(ex.Message);

                    ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                    // usuariosxEmpresa.IdEmpresa equals empresa.IdEmpresa here, because empresa
                    // was looked up by that id.
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuariosxEmpresa.IdEmpresa);
                    modelo.NumeroDecimales = numDecimales;
                    if (modelo.IdEstablecimiento > 0)
                        ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                    else
                        ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                    ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, false);
                    ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(IdEmpresa: empresa.IdEmpresa);
                    return View(modelo);
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended to the notification as HTML after a <br> and then
                // rethrown, so the notification shows on whatever page is rendered next.
                TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar la nota de debito.<br>" + ex.Message.ToString(), NotificationType.error);
                throw;
            }
        }

        /// <summary>
        /// Exports every debit note in the posted date range, in the format named by
        /// model.ExtensionDoc, through a local RDLC report.
        /// </summary>
        [HttpPost]
        public ActionResult ReportDocumentosElectronicos(Efacturity.Models.DocumentosElectronicosNotaDebito.ListarNotasDebitoViewModel model)
        {
            try
            {
                _logger.Info("Inicia el Reporte");
                LocalReport report = new LocalReport();
                string rdlcLocation = "";

                long IdUsuario = User.Identity.GetUserId<long>();
                // This lookup has no Activo filter and takes the first link for the user. Its
                // Empresa supplies the company name, RUC and address printed on every row.
                UsuariosxEmpresa regEmpresa = _context.UsuariosxEmpresas.Where(c => c.IdUsuario == IdUsuario).FirstOrDefault();
                // The document type is found by the exact name "Nota de débito"; a missing row
                // makes the next line throw.
                TipoDocumento tipoDocumentoNotaDebito = _context.TipoDocumentos.Where(c => c.Nombre == "Nota de débito").FirstOrDefault();
                // An empty estado and a null person id pass no state or person filter; only the
                // dates, the CodigoOrdenFacturacion and the document type filter the list.
                var documentos = documentosElectronicosClient.ListarNotasDebito(model.FechaDesde, model.FechaHasta, "", "", model.CodigoOrdenFacturacion, tipoDocumentoNotaDebito.IdTipoDocumento, null);
                int totalDocumentos = documentos.Count();

                UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var dsReporte = new DsReporte();
                // One vwDetalleDocumento row per note. Estado, TipoDocumento and the zero
                // subtotal, ICE and non-VAT totals are fixed values, not read from the note.
                foreach (var documentoElectronico in documentos)
                {
                    var newRow = dsReporte.vwDetalleDocumento.NewvwDetalleDocumentoRow();

                    newRow.TotalNoObjetoIva = decimal.Zero;
                    newRow.Empresa = regEmpresa.Empresa.RazonSocial;
                    newRow.RucEmpresa = regEmpresa.Empresa.Ruc;
                    newRow.DireccionEmpresa = regEmpresa.Empresa.Direccion;
                    newRow.Ruc = "";
                    newRow.Estado = "Emitido";
                    newRow.TotalIce = decimal.Zero;
                    newRow.Secuencia = documentoElectronico.Secuencial ?? "";
                    newRow.Persona = documentoElectronico.NombrePersona ?? "";
                    newRow.FechaEmision = documentoElectronico.FechaEmision.ToString("yyyy-MM-dd");
                    newRow.TipoDocumento = "NOTA DE DEBITO";
                    // The description is the first item's product name, or empty when the note has
                    // no items.
                    newRow.Descripcion = documentoElectronico.Items.FirstOrDefault()?.NombreProducto ?? "";
                    newRow.DiasCredito = "";
                    newRow.SubTotal = decimal.Zero;
                    newRow.TotalDescuento = documentoElectronico.ComprobantevDescuentoTotal;
                    newRow.Total = (documentoElectronico.ComprobantevTotal);

                    dsReporte.vwDetalleDocumento.AddvwDetalleDocumentoRow(newRow);
                }
                //Fin proceso 


                rdlcLocation = Path.Combine(Server.MapPath("~/Plantillas"), "rptDocumentosElectronicosNotaDebito.rdlc");
                if (System.IO.File.Exists(rdlcLocation))
                {
                    report.ReportPath = rdlcLocation;
                }
                else
                {
                    return View("Index");
                }


                // The name "DsReporte" must match the dataset name declared inside the RDLC file,
                // or the report finds no data.
                var reportDataSource = new ReportDataSource("DsReporte", dsReporte.vwDetalleDocumento.ToList());
                report.DataSources.Add(reportDataSource);

                //Parametros------------------------------------------------------
                string reportType = model.ExtensionDoc;
                string mimeType;
                string encoding;
                string fileNameExtension;
                string deviceInfo =
                @"<DeviceInfo>" +
                "  <OutputFormat>" + model.ExtensionDoc + "</OutputFormat>" +
                "</DeviceInfo>";
                var reportResult = report.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out _, out _);
                var tipoReportResult = "";
                // Only "EXCEL" gives .xls; every other format gets .pdf. The download name is
                // therefore "Documentos Electronicos.xls" or "Documentos Electronicos.pdf".
                if (reportType == "EXCEL")
                    tipoReportResult = ".xls";
                else
                    tipoReportResult = ".pdf";
                return File(reportResult, mimeType, "Documentos Electronicos" + tipoReportResult);
            }
            catch (Exception ex)
            {
                // The log keeps stack trace and message; the exception is rethrown, so no file is
                // returned.
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the company's product catalogue as JSON. It is POST-only because Json is called
        /// without AllowGet.
        /// </summary>
        [HttpPost]
        public JsonResult GetProductos()
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            List<ProductoModel> productos = catalogosClient.GetProductos(usuariosxEmpresa.IdEmpresa);
            return Json(productos);
        }

        /// <summary>
        /// Loads the whole catalogue and picks the product in memory. An id not in the company's
        /// catalogue leaves producto null and the next line throws.
        /// </summary>
        [HttpPost]
        public JsonResult GetPrecioProducto(long id)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            List<ProductoModel> productos = catalogosClient.GetProductos(usuariosxEmpresa.IdEmpresa);
            ProductoModel producto = productos.Where(x => x.IdProducto == id).FirstOrDefault();
            // A null PrecioManual is sent as false, so the client always receives a boolean.
            return Json(new { precio = producto.Precio, precioManual = producto.PrecioManual ?? false });
        }

        /// <summary>
        /// The subtotal for one line is computed by the client with the company id; this action
        /// only wraps the result as JSON.
        /// </summary>
        [HttpPost]
        public JsonResult CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            List<ProductoModel> productos = catalogosClient.GetProductos(usuariosxEmpresa.IdEmpresa);
            DocumentoElectronicoSubtotalesRespuesta model = documentosElectronicosClient.CalcularSubtotalProducto(data, usuariosxEmpresa.IdEmpresa);
            return Json(model);
        }

        /// <summary>
        /// Totals and VAT breakdown for the whole item list are computed by the client with the
        /// company id.
        /// </summary>
        [HttpPost]
        public JsonResult CalcularTotalesIva(List<ItemDocumentCabeceraModel> items)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            DocumentoElectronicoTotalesRespuesta model = documentosElectronicosClient.CalcularTotalesItems(items, usuariosxEmpresa.IdEmpresa);
            return Json(model);
        }
        /// <summary>
        /// Feeds the point-of-sale dropdown when an establishment is chosen.
        /// </summary>
        [HttpPost]
        public JsonResult GetPuntoVenta(long? ID = null)
        {
            List<PuntoVenta> puntosventa1 = _context.PuntoVentas
                .Where(c => c.Activo && c.IdEstablecimiento == ID)
                .ToList();

            // Adds a placeholder with id 0 so the dropdown has a "choose" entry.
            puntosventa1.Add(new PuntoVenta()
            {
                IdPuntoVenta = 0,
                Codigo = "Escoja Punto de Venta"
            });

            // Copies only IdPuntoVenta and Codigo into new objects, so the JSON is built from
            // these two values and not from tracked entities.
            List<PuntoVenta> puntosventa = puntosventa1
                .Select(c => new PuntoVenta()
                {
                    IdPuntoVenta = c.IdPuntoVenta,
                    Codigo = c.Codigo
                })
                .ToList();

            // Sorting by id puts the placeholder (0) first as long as real ids are positive.
            var luegoOrdenar = puntosventa.OrderBy(c => c.IdPuntoVenta).ToList();

            return Json(luegoOrdenar);
        }

        /// <summary>
        /// Review page for one note; the model and its dropdowns come from the stored document.
        /// </summary>
        [HttpGet]
        public ActionResult RevisionDocumento(long id)
        {

            var Model = documentosElectronicosClient.GetDatosDocumentElectronico(id);

            Persona persona = new Persona();
            long IdUsuario = User.Identity.GetUserId<long>();

            UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            if (Model.IdPersona > 0)
            {
                persona = _context.Personas.Where(c => c.Activo && c.IdPersona == Model.IdPersona).FirstOrDefault();
            }
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
            // Passes null as the third argument, whereas the edit GET passes the user id when the
            // user is not allowed all establishments.
            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, Model.IdEmpresa, null);

            if (Model.IdEstablecimiento > 0)
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
            else
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(Model.IdImpuesto, false);
            // The person combo lists the company's persons, with the document's person
            // preselected.
            ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuariosxEmpresa.IdEmpresa);
            return View(Model);
        }

        /// <summary>
        /// Renders the printable PDF of one debit note, writes a copy under the company's RUC
        /// folder, and returns it as a file named after the access key.
        /// </summary>
        public async Task<FileContentResult> GenerarRideNc(long IdNotaDebitoCabecera, long IdUsuario)
        {

            try
            {
                _logger.Info("Inicia el Reporte");
                LocalReport report = new LocalReport();
                string rdlcLocation = "";

                // The IdUsuario argument, not the signed-in identity, chooses this link. Its
                // company RUC names the output folder further down.
                UsuariosxEmpresa regEmpresa = _context.UsuariosxEmpresas.Where(c => c.IdUsuario == IdUsuario).FirstOrDefault();
                long IdEmpresa = documentosElectronicosClient.GetIdEmpresa();
                // The header must be active and belong to the company the client returns.
                // Otherwise the method returns null and nothing is rendered or written.
                NotaDebitoCabecera documentos = _context.NotaDebitoCabeceras.Where(c => c.Activo && c.IdNotaDebitoCabecera == IdNotaDebitoCabecera && c.IdEmpresa == IdEmpresa).FirstOrDefault();
                if (documentos == null) return null;
                UsuariosxEmpresa usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

                var dsReporte = new DsReporte();

                rdlcLocation = Path.Combine(Server.MapPath("~/Plantillas"), "rptNotaDebito.rdlc");
                // When the template is absent, ReportPath stays unset and the render call below is
                // what fails.
                if (System.IO.File.Exists(rdlcLocation))
                {
                    report.ReportPath = rdlcLocation;
                }


                string ComprobanteTotal12 = "0";

                if (documentos.ComprobantevSubtotal12 != null)
                {
                    ComprobanteTotal12 = documentos.ComprobantevSubtotal12.ToString()??"0";
                }
                else
                {
                    ComprobanteTotal12 = "0";
                }



                // The note is printed as one synthetic detail line: the description, quantity 1,
                // and price and total both equal to the subtotal. For example, a subtotal of 50.00
                // gives Cantidad 1, Precio 50.00, Total 50.00.
                var motivo = dsReporte.vwDetalleLiquidacion.NewvwDetalleLiquidacionRow(); motivo.Codigo = ""; motivo.Descripcion = documentos.Descripcion ?? ""; motivo.Cantidad = 1; motivo.NombreUnidadMedida = ""; motivo.Precio = documentos.ComprobantevSubtotal; motivo.Descuento = 0; motivo.Total = documentos.ComprobantevSubtotal; dsReporte.vwDetalleLiquidacion.AddvwDetalleLiquidacionRow(motivo);
                var reportDataSource = new ReportDataSource("DsReporte", dsReporte.vwDetalleLiquidacion.ToList());

                // Each parameter name must exist in rptNotaDebito.rdlc. Empresa, Persona and
                // FormaPago must be present, and the fields read with .ToString() must be
                // non-null, or building this array throws. Par_Descuento is always "0", and
                // Ambiente is derived from the access key by FacturacionClass.Ambiente.
                ReportParameter[] reportParameters = new ReportParameter[]
                {
                    new ReportParameter(parameterName:"EmpresaRuc", values:documentos.Empresa.Ruc.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Secuencial", values:documentos.Secuencial, gatherInternally:false),
                    new ReportParameter(parameterName:"ClaveAcceso", values:documentos.ClaveAccesoXML, gatherInternally:false),
                    new ReportParameter(parameterName:"FechaHoraAutorizacion",values:documentos.FechaAutorizacion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Ambiente", values:(FacturacionClass.Ambiente(documentos.ClaveAccesoXML)), gatherInternally:false),
                    new ReportParameter(parameterName:"Emision", values:("NORMAL"), gatherInternally: false),
                    new ReportParameter(parameterName:"EmpresaRazonSocial", values:documentos.Empresa.RazonSocial.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"EmpresaNombreComercial", values:documentos.Empresa.NombreComercial.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"EmpresaDirMatriz", values:documentos.Empresa.Direccion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"EmpresaDirSucursal", values:(""), gatherInternally: false),
                    new ReportParameter(parameterName:"EmpresaObligadoLLevarCont", values:documentos.Empresa.ObligadoLlevarContabilidad.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"ProveedorRazonSocial", values:documentos.Persona.RazonSocial.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"ProveedorIdentificacion", values:documentos.Persona.Identificacion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"ProveedorFechaEmision", values:documentos.DocumentoModificaFechaAutorizacion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"ProveedorDireccion", values:documentos.Persona.Direccion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Par_Subtotal12", values:(documentos.ComprobantevSubtotal12.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Subtotal0", values:(documentos.ComprobantevSubtotal0.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_SubTotalNoObjeto", values:(documentos.ComprobantevSubtotalNoIva.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_SubtotalExentoIva", values:(documentos.ComprobantevSubtotalExcento.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_SubtotalSinImpuesto",values:(documentos.ComprobantevSubtotal.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_Descuento", values:("0"), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_Iva12",values:(documentos.ComprobantevIvatotal.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_Total", values:(documentos.ComprobantevTotal.ToString()), gatherInternally: false),
                    new ReportParameter(parameterName:"Par_Email", values:documentos.Info2Email.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Par_Notas", values:documentos.Descripcion ?? "", gatherInternally:false),
                    new ReportParameter(parameterName:"Par_FormaPago", values:documentos.FormaPago.Nombre.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Par_DocModificaSecuencia", values:documentos.DocumentoModificaSecuencial.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Par_DocModificaFechaEmision", values:documentos.DocumentoModificaFechaAutorizacion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Par_DocModificaRazonModificacion", values:documentos.DocumentoModificaRazonModificacion.ToString(), gatherInternally:false),
                    new ReportParameter(parameterName:"Par_DocModificaValor", values:(documentos.DocumentoModificaValorModificacion?.ToString() ?? "0"), gatherInternally:false),
                };

                // Parameters and data source are both attached before Render.
                report.SetParameters(reportParameters);
                report.DataSources.Add(reportDataSource);


                //Parametros------------------------------------------------------
                string reportType = "PDF";
                string deviceInfo =
                      "<DeviceInfo>" +
                      "  <OutputFormat>" + reportType + "</OutputFormat>" +
                      "</DeviceInfo>";
                Warning[] warnings2;
                string mimeType2, encoding2, fileNameExtension2;
                string[] streams2;
                // Renders the whole report to PDF bytes in memory; warnings and streams are
                // collected but not examined.
                byte[] bytesPDF = report.Render(reportType, deviceInfo, out mimeType2, out encoding2, out fileNameExtension2, out streams2, out warnings2);
                var tipoReport = ".pdf";
                FileContentResult fcr = File(bytesPDF, mimeType2, documentos.ClaveAccesoXML + tipoReport);

                string rutaGenerado = @"C:\PruebasFacturacion";
                // For example, RUC 0999 gives the folder C:\PruebasFacturacion\0999\ND\pdf.
                rutaGenerado = System.IO.Path.Combine(rutaGenerado, regEmpresa.Empresa.Ruc, "ND", "pdf");

                // CreateDirectory builds every missing level of the path.
                if (!System.IO.Directory.Exists(rutaGenerado))
                {
                    System.IO.Directory.CreateDirectory(rutaGenerado);
                }
                // The file name is the access key plus ".pdf", so re-rendering the same note
                // overwrites the earlier copy.
                System.IO.File.WriteAllBytes(rutaGenerado + "\\" + fcr.FileDownloadName, fcr.FileContents);

                return fcr;

            }
            catch (Exception ex)
            {
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        // ENVIAR AL SRI
        public async Task<ActionResult> EnviarNDSri(long IdNotaDebitoCabecera)
        {
            try
            {
                // The user id comes from the client's ConsultaUsuario, not from the Identity
                // claim. A null id becomes 0 and skips the person lookup below.
                var usuariosResult = documentosElectronicosClient.ConsultaUsuario();
                long IdUsuario = usuariosResult.IdUsuario.GetValueOrDefault();
                UsuariosxEmpresa regEmpresa = _context.UsuariosxEmpresas.Where(c => c.IdUsuario == IdUsuario).FirstOrDefault();


                // "1" selects the ...Prueba reception and authorization calls; any other value,
                // including a missing setting, selects the offline calls that use the signed file
                // and the access key.
                string ambiente = ConfigurationManager.AppSettings["AmbienteSri"];

                // A missing or inactive header is null here and throws on its first use, which
                // lands in the outer catch.
                NotaDebitoCabecera DocumentoCabecera = _context.NotaDebitoCabeceras.Where(c => c.Activo && c.IdNotaDebitoCabecera == IdNotaDebitoCabecera).FirstOrDefault();

                Persona persona = new Persona();

                if (IdUsuario > 0)
                {
                    // Picks the first active person whose IdUsuario matches that of the note's own
                    // person. Its Ruc is copied into firmaXmlDto; when the branch is skipped, that
                    // Ruc comes from an empty Persona.
                    persona = _context.Personas.Where(C => C.Activo && C.IdUsuario == DocumentoCabecera.Persona.IdUsuario).FirstOrDefault();
                }



                // XML generation must finish first: the TbrutasXml row read after this step points
                // at the generated file that gets signed.
                Task.Run(async () =>
                {
                    await facturacionNdClass.GenerarXMLManualAsync(IdNotaDebitoCabecera, IdUsuario);
                }).GetAwaiter().GetResult();

                FirmaXmlDto firmaXmlDto = new FirmaXmlDto();
                int idDocument = 0;
                // Converts the long id through its text. An id above int.MaxValue, e.g. 3000000000
                // against 2147483647, fails TryParse and leaves 0, so the later lookups by
                // firmaXmlDto.Id find no rows.
                int.TryParse(DocumentoCabecera.IdNotaDebitoCabecera.ToString(), out idDocument);

                firmaXmlDto.Id = idDocument;
                // The value "05" is the only ComprobantevTipo this controller ever sets on the
                // DTO.
                firmaXmlDto.ComprobantevTipo = "05";
                firmaXmlDto.RucEmpresa = persona.Ruc;


                //Obtener ruta del xml
                TbrutasXml comprobanteFirmar = _context.TbrutasXmls.Where(r => r.IdNotaDebitoCabecera == firmaXmlDto.Id).FirstOrDefault();

                Empresa empresa = _context.Empresas.Where(c => c.IdEmpresa == DocumentoCabecera.Empresa.IdEmpresa).FirstOrDefault();

                // Returning null from an MVC action produces an empty response, so these early
                // exits show no page and no notification.
                if (empresa == null)
                {
                    return null;
                }

                if (comprobanteFirmar == null)
                {
                    return null;
                }



                // The first active electronic-billing settings row of the user supplies the
                // certificate file path and its password; a missing row throws inside the signing
                // try.
                Tbdatosfacturacionelectronica rutasdatosFE = _context.Tbdatosfacturacionelectronicas.Where(e => e.Activo && e.IdUsuario == IdUsuario).FirstOrDefault();

                try
                {

                    Task.Run(async () =>
                    {

                        // Signs the generated XML into a file named after the access key in the
                        // company's ND\documentosfirmados folder.
                        await firma.Sign(comprobanteFirmar.RutaGenerado,
                                             @"C:\PruebasFacturacion\\" + empresa.Ruc.Trim() + @"\\ND\\documentosfirmados\\" + DocumentoCabecera.ClaveAccesoXML + ".xml",
                                             rutasdatosFE.Dfeubicacionarchivop12,
                                             rutasdatosFE.Dfecontrasena);

                    }).GetAwaiter().GetResult();

                    // The header is looked up again by the DTO id. Both the header and the tracked
                    // TbrutasXml row are changed, so the single SaveChanges stores the signed path
                    // in both.
                    var update = _context.NotaDebitoCabeceras.Where(c => c.IdNotaDebitoCabecera == firmaXmlDto.Id).FirstOrDefault();
                    update.pathDocFirmado = @"C:\PruebasFacturacion\\" + empresa.Ruc.Trim() + @"\\ND\\documentosfirmados\\" + update.ClaveAccesoXML + ".xml";
                    comprobanteFirmar.RutaFirmado = @"C:\PruebasFacturacion\\" + empresa.Ruc.Trim() + @"\\ND\\documentosfirmados\\" + update.ClaveAccesoXML + ".xml";
                    update.DocFirmado = true;
                    _context.SaveChanges();

                }
                catch (Exception ex)
                {
                    // On a signing failure, the exception message is stored in pathDocFirmado,
                    // DocFirmado is set to false, and the change is saved before rethrowing, so
                    // the failure stays visible on the record.
                    var update = _context.NotaDebitoCabeceras.Where(c => c.IdNotaDebitoCabecera == firmaXmlDto.Id).FirstOrDefault();
                    update.pathDocFirmado = ex.Message;
                    update.DocFirmado = false;
                    _context.SaveChanges();
                    throw;
                }

                //enviar documento a recepcion
                AgricolaData.ViewModel.RespuestaRecepcionSri respuestaRecepcion = new RespuestaRecepcionSri();

                if (ambiente == "1")
                {
                    respuestaRecepcion = Task.Run(async () =>
                    {
                        return await facturacionNdClass.RecepcionPruebaAsync(IdNotaDebitoCabecera);
                    }).GetAwaiter().GetResult();

                }
                else
                {
                    // This reads the same TbrutasXml row whose RutaFirmado was just set, so the
                    // file read next is the signed XML.
                    var rutasXml = _context.TbrutasXmls.Where(c => c.IdNotaDebitoCabecera == DocumentoCabecera.IdNotaDebitoCabecera).FirstOrDefault();

                    if (rutasXml == null)
                    {
                        return null;
                    }


                    // The offline reception call takes the signed XML as a Base64 string together
                    // with the header id.
                    byte[] xmlByte = System.IO.File.ReadAllBytes(rutasXml.RutaFirmado);

                    Task.Run(async () =>
                    {
                        await facturacionNdClass.RecepcionComprobanteooffline(Convert.ToBase64String(xmlByte), IdNotaDebitoCabecera);

                    }).GetAwaiter().GetResult();
                }



                //Autorizar Comprobante
                if (ambiente == "1")
                {

                    int idDocumento = 0;
                    int.TryParse(IdNotaDebitoCabecera.ToString(), out idDocumento);

                    AutorizacionDto autorizacionDto = new AutorizacionDto();
                    autorizacionDto.Id = idDocumento;

                    var respuestaAutorizacionSri = Task.Run(async () =>
                    {
                        return await facturacionNdClass.AutorizacionPrueba(autorizacionDto);
                    }).GetAwaiter().GetResult();

                    var respuestapdf = facturacionNdClass.GenerarPdfAsync(IdNotaDebitoCabecera);

                }
                else
                {
                    int idDocumento = 0;
                    int.TryParse(IdNotaDebitoCabecera.ToString(), out idDocumento);

                    AutorizacionDto autorizacionDto = new AutorizacionDto();
                    autorizacionDto.Id = idDocumento;

                    Task.Run(async () =>
                    {
                        await facturacionNdClass.AutorizacionComprobanteoffline(DocumentoCabecera.ClaveAccesoXML, IdNotaDebitoCabecera);

                    }).GetAwaiter().GetResult();
                }


                //generar factura para enviar por correo electronico
                var documentocabecera = await _context.NotaDebitoCabeceras.FindAsync(IdNotaDebitoCabecera); await _context.Entry(documentocabecera).ReloadAsync();


                // The header is found and then reloaded from the database just above, so
                // DocAutorizado reflects what the authorization step stored and not this context's
                // cached copy.
                if (documentocabecera != null)
                {
                    // Only an authorized note gets its PDF rendered (and written to disk by
                    // GenerarRideNc) and then the email; the success notification is set after
                    // both calls return.
                    if (documentocabecera.DocAutorizado == true)
                    {
                        var facturapdf = await GenerarRideNc(IdNotaDebitoCabecera, IdUsuario);
                        var correo = await dlCorreo.EnviarCorreoNotaDebitoAsync(IdNotaDebitoCabecera);

                        TempData["notification"] = alertController.Alerts("Registro", "El documento se envio correctamente al SRI", NotificationType.success);
                        return RedirectToAction("Index", "NotaDebito");
                    }
                }


                // A note that did not end up authorized returns to the list with the pending tab
                // selected and no notification.
                return RedirectToAction("Index", "NotaDebito", new { searchString123 = "", TipoPanel = "tab-pendientes" });
            }
            catch (Exception)
            {
                // The exception is not logged here; only the generic notification records that the
                // send failed.
                TempData["notification"] = alertController.Alerts("Registro", "El documento no se envio al SRI, por un error.", NotificationType.error);

                return RedirectToAction("Index", "NotaDebito", new { searchString123 = "", TipoPanel = "tab-pendientes" });
            }
        }

        /// <summary>
        /// Opens the edit form. A null model from the client is reported as an already authorized
        /// document and redirects to the review page.
        /// </summary>
        [HttpGet]
        public ActionResult EditarDocumentoElectronico(long id)
        {
            try
            {
                var Model = documentosElectronicosClient.GetDatosDocumentElectronico(id);
                if (Model == null)
                {
                    TempData["notification"] = alertController.Alerts("Error", "No se puede editar documentos ya autorizados.", NotificationType.error);
                    return RedirectToAction("RevisionDocumento", new { Id = id });
                }
                Persona persona = new Persona();
                long IdUsuario = User.Identity.GetUserId<long>();

                UsuariosxEmpresa usuarioxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                Empresa empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa).FirstOrDefault();
                if (Model.IdPersona > 0)
                {
                    persona = _context.Personas.Where(c => c.Activo && c.IdPersona == Model.IdPersona).FirstOrDefault();
                }
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                // Users allowed all establishments see the whole company list; other users get a
                // list filtered by their user id.
                if (usuarioxEmpresa != null && usuarioxEmpresa.TodosEstablecimientos == true)
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa);
                else
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa, IdUsuario);
                if (Model.IdEstablecimiento > 0)
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
                else
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
                ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(Model.IdImpuesto, false);

                ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);
                return View(Model);

            }
            catch (Exception)
            {

                // Rethrows unchanged, so errors reach the MVC error handling without a
                // notification.
                throw;
            }

        }

        /// <summary>
        /// The user and company lookups run before the try, so a missing link or company throws
        /// straight out of the action.
        /// </summary>
        [HttpPost]
        public ActionResult EditarDocumentoElectronico(Efacturity.Models.DocumentosElectronicosNotaDebito.NotaDebitoModel modelo)
        {
            long IdUsuario = 0;
            Persona persona = new Persona();
            IdUsuario = User.Identity.GetUserId<long>();
            var usuariosxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            var empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuariosxEmpresa.IdEmpresa).FirstOrDefault();
            int numDecimales = 2;
            numDecimales = (empresa.NumDecimales.HasValue ? empresa.NumDecimales.Value : 2);
            modelo.NumeroDecimales = numDecimales;

            try
            {
                // The person is looked up by the posted IdPersona together with the signed-in
                // user's id.
                if (IdUsuario > 0)
                {
                    persona = _context.Personas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona).FirstOrDefault();
                }

                if (modelo.PorcentajeDescuento == null)
                    modelo.PorcentajeDescuento = decimal.Zero;

                if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la fecha de emisión sea correcta.", NotificationType.error);
                }

                // Unlike creation, only the date and the person are checked here; both checks only
                // set a notification.
                if (modelo.IdPersona <= 0) { TempData["notification"] = alertController.Alerts("Registro", "Verifique que la persona sea la correcta.", NotificationType.error); }

                if (ModelState.IsValid)
                {
                    // The client saves the changes; a failed save returns the user to the review
                    // page with an error.
                    var registrarDocumento = documentosElectronicosClient.EditarDocumento(modelo);
                    if (!registrarDocumento.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Error", "No se pudo actualizar el documento", NotificationType.error);
                        return RedirectToAction("RevisionDocumento", new { id = modelo.IdNotaDebitoCabecera });
                    }

                    TempData["notification"] = alertController.Alerts("Actualizar", "Cambios guardados exitosamente", NotificationType.success);
                    // After a successful save, the GET edit action is shown again, so a page
                    // refresh does not resubmit the form.
                    return RedirectToAction("EditarDocumentoElectronico", new { id = registrarDocumento.IdNotaDebitoCabecera });
                }
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuariosxEmpresa.IdEmpresa);
                modelo.NumeroDecimales = numDecimales;
                if (modelo.IdEstablecimiento > 0)
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                else
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(IdEmpresa: empresa.IdEmpresa);
                // An invalid model also redirects to the GET edit action, which reloads the stored
                // document, so the posted values are not shown again; only the notification
                // carries over.
                TempData["notification"] = alertController.Alerts("Error", "Error al guardar cambios, revise todos los datos ingresados", NotificationType.error);
                return RedirectToAction("EditarDocumentoElectronico", new { id = modelo.IdNotaDebitoCabecera });
            }
            catch (Exception ex)
            {
                // Exceptions from the save path are logged by message only, and the form is
                // rendered again with the posted model.
                _logger.Error(ex.Message);

                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuariosxEmpresa.IdEmpresa);
                modelo.NumeroDecimales = numDecimales;
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(IdEmpresa: empresa.IdEmpresa);
                return View(modelo);
            }
        }
    }
}
