/*
 * Serves the billing order pages. It renders a report of a company's electronic documents as PDF
 * or Excel, lists the company's active billing orders, and registers new orders from an uploaded
 * file. Each action resolves the current user, then finds that user's company through
 * UsuariosxEmpresas or Empresas, and limits its queries to that company. Registration checks the
 * company's plan, reads the posted form fields, passes the file to ArchivoOrdenClass, advances the
 * order document type's sequence, saves it, and then emails the new documents. A JSON action fills
 * a sale-point dropdown for a chosen establishment.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.DsReporteTableAdapters;
using ZalviDex.Models;
using ZalviDex.Services.ClasesCustom;
using ZalviDex.Services.Enum;
using ZalviDex.Services.Gen;
using ZalviDex.Services.Models;
using ApoloData;
using Efacturity.Logic;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using Efacturity.Logic.Productos;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using WebApiRest.Services.PassStoreKS;
using ZalviDex.Services.Parameters;
using Efacturity.Logic.Services;
using Efacturity.Logic.OrdenFacturacion;
using System.IO;
using Efacturity.Models.ClasesCustom;
using Efacturity.Logic.Cotizacion;
using Efacturity.Logic.Cotizacion.Entities;
using Apolo_WinServices.Firma.InvoicePrinting.src.IReservedMethodSamples;

using ZalviDex.Services.VM;
using ZalviDex.GenericEstados;
using System.Web.UI.WebControls;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        // Declaracion de Objetos y Variables Globales
        Logger _logger = LogManager.GetLogger("AppDomainLog");
        Logger _log = LogManager.GetLogger("DebugLogger");
        Logger _logM = LogManager.GetLogger("MonitorDomainLog");
        private DocumentosElectronicosClient documentosElectronicosClient;
        private CatalogosClient catalogosClient;
        private CotizacionClient cotizacionClient;
        /// <summary>
        /// This field initializer creates a Context, but the constructor then assigns a new one, so
        /// the actions only ever use the constructor's instance.
        /// </summary>
        private Context _context = new Context();
        private readonly CFuncionesComprobantesElectronicos cFuncionesComprobantes;
        private ConteoDocumentosClass conteoDocumentosClass;
        private ClassCombos classCombos = new ClassCombos();
        private ArchivoOrdenClass dlArchivo = new ArchivoOrdenClass();
        private FacturacionClass facturacionClass = new FacturacionClass();
        private EnvioCorreoClass dlCorreo = new EnvioCorreoClass();
        private ProductosClient ClaseProducto = new ProductosClient();
        private ImpuestosId impuestosId = new ImpuestosId();
        private OrdenFacturacionClient ClaseOrdenFacturacion = new OrdenFacturacionClient();
        private AlertController alertController = new AlertController();
        private PersonasClient ClasePersona = new PersonasClient();
        private Signer firma = new Signer();
        private WhatsAppMensajeClass WhatsAppMensaje = new WhatsAppMensajeClass();
        private ValidarDocumentosClass ValidarFactura = new ValidarDocumentosClass();
        private NotificationType tipoNotificacion = NotificationType.success;
        string mensajeResultadoAutorizacion = "El documento se envio correctamente al SRI";

        public OrdenFacturacionController()
        {
            _context = new Context();
            conteoDocumentosClass = new ConteoDocumentosClass();
            this.documentosElectronicosClient = new DocumentosElectronicosClient();
            this.catalogosClient = new CatalogosClient();
            this.cFuncionesComprobantes = new CFuncionesComprobantesElectronicos();
            this.cotizacionClient = new CotizacionClient();
        }

        /// <summary>
        /// Lists the documents in the model's date range and tab type, builds one
        /// vwDetalleDocumento row for each, renders the rdlc template in the format named by
        /// ExtensionDoc, and returns the bytes as a download.
        /// </summary>
        [HttpPost]
        public ActionResult ReportDocumentosElectronicos(ListarDocumentosElectronicosViewModel model)
        {
            try
            {
                _logger.Info("Inicia el Reporte");
                LocalReport localReport = new LocalReport();
                string path = "";

                //obtiene los datos de la empresa
                long IdUsuario = User.Identity.GetUserId<long>();

                //aqui obtengo los datos de la empresa
                var singleData = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

                //lo que es el numero de documentos 
                var data = ClaseOrdenFacturacion.ListarOrdenesPorEmpresa(model.FechaDesde, model.FechaHasta, null, model.TipoSeleccionTab, null, null, null);
                var NumeroDocumentos = data.Count();

                //Datos de la empresa
                var SingleDataEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);


                List<ZalviDex.DsReporte.vwDetalleDocumentoRow> ListaDetalleDocumento;
                ZalviDex.DsReporte dsReporte = new ZalviDex.DsReporte();


                foreach (var item in data)
                {
                    //utilizo iva 12 retorna el iva de cada documento 
                    decimal IvaDocument = _context.ImpuestoByDates.FirstOrDefault(x => x.Activo && DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(item.FechaEmision))?.Impuesto.Tarifa ?? 0.0m;

                    var singlerow = dsReporte.vwDetalleDocumento.NewvwDetalleDocumentoRow();

                    singlerow.Empresa = singleData.Empresa.RazonSocial;
                    singlerow.RucEmpresa = singleData.Empresa.Ruc;
                    singlerow.DireccionEmpresa = singleData.Empresa.Direccion;
                    singlerow.TotalNoObjetoIva = 0;
                    // The rate is written onto the list item, not the report row; a rate of 15
                    // gives "15%".
                    item.PorcentajeIVA = IvaDocument.ToString() + "%";

                    singlerow.Ruc = item.RUC;
                    // Every row gets the fixed status "Emitido" and zero totals for ICE and the
                    // amount not subject to VAT.
                    singlerow.Estado = "Emitido";
                    singlerow.TotalIce = 0;
                    singlerow.Secuencia = item.Secuencial ?? "";
                    singlerow.Persona = item.NombrePersona ?? "";
                    singlerow.FechaEmision = item.FechaEmision.ToString("dd/MM/yyyy");
                    singlerow.TipoDocumento = item.TipoDocumento ?? "";
                    singlerow.Descripcion = item.Descripcion ?? "";
                    singlerow.DiasCredito = item.DiasCredito.ToString() ?? "";
                    singlerow.TotalIva0 = item.ComprobantevSubtotal0;
                    // The TotalIva12 column takes the document's main VAT total, while the 8
                    // percent VAT total goes in as text.
                    singlerow.TotalIva12 = item.ComprobantevIvatotal;
                    singlerow.Total = item.ComprobantevTotal;
                    singlerow.TotalDescuento = item.TotalDescuento;
                    singlerow.SubTotal = item.ComprobantevSubtotal;
                    singlerow.FormaPago = item.NombreFormaPago;
                    singlerow.TotalIva8 = item.ComprobantevIvatotal8.ToString();
                    dsReporte.vwDetalleDocumento.AddvwDetalleDocumentoRow(singlerow);
                }

                // If the template file is missing, the Index view is returned and no file is
                // produced.
                path = Path.Combine(Server.MapPath("~/Plantillas"), "rptDocumentosElectronicos.rdlc");

                if ((System.IO.File.Exists(path)))
                {
                    localReport.ReportPath = path;
                }
                else
                {
                    return View("Index");
                }

                ListaDetalleDocumento = dsReporte.vwDetalleDocumento.ToList();
                // Definición de DataSource
                ReportDataSource dataSource = new ReportDataSource("DsReporte", ListaDetalleDocumento);
                localReport.DataSources.Add(dataSource);

                string extension = model.ExtensionDoc;

                #region Opciones
                // The output format inside DeviceInfo is the same string passed to Render as the
                // rendering format.
                string deviceInfo = string.Concat(
"<DeviceInfo>",
"  <OutputFormat>" + extension + "</OutputFormat>",
"</DeviceInfo>");
                #endregion

                string mimeType, encoding, fileNameExtension;
                string[] streams;
                Microsoft.Reporting.WebForms.Warning[] warnings;

                byte[] archivo = localReport.Render(extension, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);

                var Extension = "";

                // Only the exact value "EXCEL" gives ".xls", and anything else is named ".pdf",
                // even though the real format still follows the extension value. For "PDF" the
                // download name is "OrdenFacturacion_.pdf".
                if (extension == "EXCEL")
                {
                    Extension = ".xls";
                }
                else
                {
                    Extension = ".pdf";
                }
                return File(archivo, mimeType, "OrdenFacturacion" + "_" + Extension);
            }
            catch (Exception ex)
            {
                // The notification is stored in TempData before the exception is rethrown, so it
                // appears on the next request that reads TempData.
                TempData["notification"] = alertController.Alerts("Error", "Hubo un error al generar el reporte. Notificar al área de Soporte", NotificationType.error);
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }

        }

        // GET: OrdenFacturacion
        public ActionResult Listar()
        {
            ListarOrdenesFacturacionViewModel model = new ListarOrdenesFacturacionViewModel();
            var ModeloRespuesta = ClaseOrdenFacturacion.ConsultaUsuario();
            // A missing user id becomes 0, which matches no company row.
            long IdUsuario = ModeloRespuesta.IdUsuario.GetValueOrDefault();
            var Empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

            var Documentos = _context.OrdenFacturacions.Where(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa).ToList();

            if (Documentos != null)
            {
                // Each item reads the order's TipoArticulo navigation property to get the article
                // type name.
                model.Ordenes = Documentos.Select(c => new ItemOrdenFacturacionViewModel
                {
                    IdOrdenFacturacion = c.IdOrdenFacturacion,
                    IdTipoArticulo = c.IdTipoArticulo,
                    NombreTipoArticulo = c.TipoArticulo.Nombre,
                    FechaMaximaFacturacion = c.FechaMaximaFacturacion,
                    DetalleFacturas = c.DetalleFacturas,
                    CodigoOrden = c.CodigoOrden,
                }).ToList();
            }

            return View(model);
        }

        /// <summary>
        /// Prepares an empty registration form. Its sequence comes from the company's active,
        /// non-SRI document type named "Orden de facturación"; if there is no such type,
        /// SecuenciaOrden keeps its default.
        /// </summary>
        public ActionResult Registrar()
        {
            ItemOrdenFacturacionViewModel model = new ItemOrdenFacturacionViewModel();

            var ModeloRespuesta = ClaseOrdenFacturacion.ConsultaUsuario();
            long IdUsuario = ModeloRespuesta.IdUsuario.GetValueOrDefault();
            // Unlike Listar, this finds the company through the Empresas table by owner user id.
            var Empresa = _context.Empresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            var TipoDocumentoOrden = _context.TipoDocumentos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa && c.Nombre == "Orden de facturación" && c.DocumentoSri == false);

            model.IdTipoArticulo = 0; model.NombreTipoArticulo = "";
            model.FechaMaximaFacturacion = DateTime.Now;

            model.DetalleFacturas = "";
            model.CodigoOrden = "";

            if (TipoDocumentoOrden != null)
            {
                model.SecuenciaOrden = TipoDocumentoOrden.SecuenciaDocumento;
            }


            // Both dropdowns are built with the model's current values preselected.
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(model.IdTipoArticulo);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(model.IdImpuesto, false);
            return View(model);
        }

        /// <summary>
        /// Registers billing orders from the uploaded file, advances the document sequence, emails
        /// the new documents and shows per-row results.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Registrar(FormCollection fc, HttpPostedFileBase upload)
        {
            ItemOrdenFacturacionViewModel Model = new ItemOrdenFacturacionViewModel();
            DateTime FechaMaximaFacturacion = DateTime.Now;
            bool AplicaIva = false;
            long IdRegimen = 0;
            long IdImpuesto = 0; long IdTipoArticulo = 0;

            try
            {

                var ModeloRespuesta = ClaseOrdenFacturacion.ConsultaUsuario();
                long IdUsuario = ModeloRespuesta.IdUsuario.GetValueOrDefault();
                var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);


                // The check defaults to on when the setting is missing or empty. Text that
                // Convert.ToBoolean cannot parse throws, and the catch below turns that into the
                // generic error notification.
                bool VerificacionCantidadDocumentosGenerados = string.IsNullOrEmpty(WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]) || Convert.ToBoolean(WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]);
                string TelefonoSoporte = WebConfigurationManager.AppSettings["TelefonoSoporte"].ToString() ?? "";
                //verificar si la empresa todavia esta vigente

                var respuestaPlan = conteoDocumentosClass.ConteoDocumentosAutorizados(Empresa.IdEmpresa, TipoDocumentoPlan.Factura);


                // When the plan has expired and the check is on, the user is sent home with the
                // expired-plan message followed by the support phone number.
                if (respuestaPlan.PlanCaducado && VerificacionCantidadDocumentosGenerados)
                {
                    TempData["notification"] = alertController.Alerts("Registro Factura", conteoDocumentosClass.getMensajePlanCaducado() + TelefonoSoporte, NotificationType.error);

                    return RedirectToAction("Index", "Home", new { @ReturnUrl = "" });
                }

                var tipoDocumentoOrden = _context.TipoDocumentos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa && c.Nombre == "Orden de facturación" && c.DocumentoSri == false);
                Model.SecuenciaOrden = tipoDocumentoOrden.SecuenciaDocumento;

                // Validar estos datos
                var IdTipoArticulo1 = fc["IdTipoArticulo"].ToString();
                var IdImpuesto1 = fc["IdImpuesto"].ToString();

                var FechaMaximaFacturacion1 = fc["FechaMaximaFacturacion"].ToString();
                var seleccionDetalleFacturas = fc["DetalleFacturas"].ToString();

                // A failed parse leaves the id at 0 and, for the date, DateTime.MinValue,
                // replacing the DateTime.Now set above.
                long.TryParse(IdTipoArticulo1, out IdTipoArticulo);
                long.TryParse(IdImpuesto1, out IdImpuesto);
                DateTime.TryParse(FechaMaximaFacturacion1, out FechaMaximaFacturacion);

                Model.DetalleFacturas = seleccionDetalleFacturas;

                if (upload != null && upload.ContentLength > 0)
                {
                    // IdRegimen is always 0 here, and the current sequence number is passed so the
                    // new orders can use it.
                    var respuesta = await dlArchivo.RegistrarAsync(upload, IdTipoArticulo, FechaMaximaFacturacion, seleccionDetalleFacturas, IdUsuario, Empresa.IdEmpresa,IdRegimen, IdImpuesto, tipoDocumentoOrden.SecuenciaDocumento);
                    Model.NuevosDocumentos = respuesta; Model.IdTipoArticulo = IdTipoArticulo;
                    Model.IdRegimen = IdRegimen;
                    Model.DetalleFacturas = seleccionDetalleFacturas; Model.FechaMaximaFacturacion = FechaMaximaFacturacion;
                    Model.GeneraIva = AplicaIva;
                    // The sequence is advanced only after RegistrarAsync returns, and SaveChanges
                    // stores it; a value of 41 passed in is saved as 42. If registration throws,
                    // the sequence is left unchanged.
                    tipoDocumentoOrden.SecuenciaDocumento = tipoDocumentoOrden.SecuenciaDocumento + 1;
                    Model.NuevosDocumentos = respuesta;
                    _context.SaveChanges();
                    // The email is sent after saving, so an email failure still lands in the catch
                    // and shows an error even though the sequence is already saved.
                    await SendOrdenFacturacionEmail(respuesta);

                    TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento", NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.", NotificationType.error);
                }

                // Row counts come from each document's CreadaCorrecta flag: with 10 rows and 2
                // marked false, the view shows 2 erroneous and 8 correct.
                Model.CantidadFilasArchivo = Model.NuevosDocumentos.Count();
                Model.FilasErroneas = Model.NuevosDocumentos.Where(C => C.CreadaCorrecta == false).Count();
                Model.FilasCorrectas = Model.NuevosDocumentos.Where(C => C.CreadaCorrecta == true).Count();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                _logger.Error("OrdenFacturacion - Registrar" + ex.Message);
                TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.", NotificationType.error);
            }

            // The dropdowns are rebuilt from the parsed ids, so the view keeps the user's
            // selection after posting.
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(IdTipoArticulo);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(IdImpuesto, false);

            return View(Model);
        }


        /// <summary>
        /// Returns the active sale points of one establishment as id and code pairs for a dropdown.
        /// </summary>
        [HttpPost]
        public JsonResult GetPuntoVenta(long? ID = null)
        {
            var PuntoVentas = _context.PuntoVentas.Where(c => c.Activo && c.IdEstablecimiento == ID).ToList();
            // A placeholder entry with id 0 is added, and the ascending sort below puts it ahead
            // of any sale point with a positive id.
            PuntoVentas.Add(new PuntoVenta { IdPuntoVenta = 0, Codigo = "Escoja Punto de Venta" });
            // Projecting into new PuntoVenta objects with only the id and code means just those
            // two fields are serialized to JSON.
            var resultado = PuntoVentas.Select(c => new PuntoVenta
            {
                IdPuntoVenta = c.IdPuntoVenta,
                Codigo = c.Codigo
            }).ToList();

            return Json(resultado.OrderBy(x => x.IdPuntoVenta).ToList());
        }
    }
}
