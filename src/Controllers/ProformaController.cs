/*
 * Handles the proforma (quotation) screens for the signed-in user's company: listing by date
 * range, creating and editing through CotizacionClient, and helper JSON endpoints that the entry
 * form calls for products, prices and totals. Most actions first resolve the user's company from
 * the UsuariosxEmpresas link in the shared `_context` and scope queries and combo lists to it.
 * Reports are built by filling DsReporte rows and rendering an RDLC template with LocalReport. For
 * a single proforma, GenerarArchivoAsync writes the PDF to a per-company folder before calling the
 * two mail methods, which attach that file by rebuilding the same path from Ruc and Secuencial.
 * That order matters: attaching only works once the file exists.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaData.ViewModel.EmailViewModels;
using ZalviDex.Clases;
using ZalviDex.Models;
using ZalviDex.Models.Account;
using ZalviDex.Models.Combos;
using ZalviDex.Services.Enum;
using AgricolaMVC.Views.Helpers;
using ApoloData;
using Efacturity.Logic;
using Efacturity.Logic.Cotizacion;
using Efacturity.Logic.General;
using Efacturity.Logic.Guias;
using Efacturity.Logic.Productos;
using Efacturity.Logic.Services;
using Efacturity.Models;
using Efacturity.Models.General;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;


namespace ZalviDex.Controllers
{
    /// <summary>
    /// Each action that re-displays a form reloads its ViewBag combos itself, because ViewBag does
    /// not survive a redirect or a new request.
    /// </summary>
    public class ProformaController : Controller
    {


        /// <summary>
        /// Provides product lists and per-tax product flags for the current company.
        /// </summary>
        private CatalogosClient catalogosClient;
        /// <summary>
        /// Computes line subtotals and VAT totals, and creates persons, for the entry form's AJAX
        /// calls.
        /// </summary>
        private DocumentosElectronicosClient documentosElectronicosClient;
        /// <summary>
        /// Lists, creates, edits and loads proformas; every persistence path in this controller
        /// goes through it.
        /// </summary>
        private CotizacionClient cotizacionClient;
        /// <summary>
        /// Uses the logger named "AppDomainLog"; report and registration failures are written here
        /// before being rethrown or turned into alerts.
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// The constructor assigns another context after this initializer, so the instance actions
        /// read through is the one created in the constructor.
        /// </summary>
        private ApoloData.Context _context = new ApoloData.Context();
        /// <summary>
        /// Builds the SelectList objects that the views read from ViewBag.
        /// </summary>
        ClassCombos classCombos = new ClassCombos();

        /// <summary>
        /// Used only by the RegistrarProducto POST to create a product from the modal form.
        /// </summary>
        private Efacturity.Logic.Productos.ProductosClient ClaseProducto = new Efacturity.Logic.Productos.ProductosClient();
        /// <summary>
        /// Builds the notification object stored in TempData["notification"]; each new assignment
        /// replaces the previous one, so only the last alert set in a request is shown.
        /// </summary>
        AlertController alertController = new AlertController();

        /// <summary>
        /// Used only by EnvioCorreoAsync; the controller's own EnviarCorreoClienteAsync further
        /// down is a separate method.
        /// </summary>
        ZalviDex.Clases.EnvioCorreoClass dlCorreo = new ZalviDex.Clases.EnvioCorreoClass();

        /// <summary>
        /// Creates the context and the three service clients once per controller instance, which
        /// MVC creates per request.
        /// </summary>
        public ProformaController()
        {
            _context = new ApoloData.Context();
            catalogosClient = new CatalogosClient();
            documentosElectronicosClient = new DocumentosElectronicosClient();
            cotizacionClient = new CotizacionClient();
        }

        #region EnvioCorreo
        /// <summary>
        /// Returns the plain JSON string "OK" or an error text, and also leaves a TempData alert
        /// for the next page the browser loads.
        /// </summary>
        public async Task<JsonResult> EnvioCorreoAsync(long IdDocumentoCabecera, string correo)
        {


            var IdEmpresa = User.Identity.GetEmpresaId();
            // The && short-circuits: mail is attempted only when the proforma exists under the
            // caller's company id, so an id from another company yields false without sending
            // anything.
            bool res = _context.ProformaCabeceras.Any(c => c.IdProformaCabecera == IdDocumentoCabecera && c.IdEmpresa == IdEmpresa) && await dlCorreo.EnviarCorreoClienteAsync(IdDocumentoCabecera, correo);

            if (res )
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
        #endregion EnvioCorreo

        /// <summary>
        /// With no dates, the range is the current month. Called on 15 March, desde becomes 1 March
        /// and hasta becomes 1 April minus one day, 31 March. If only desde is given, for example
        /// 10 January, hasta becomes 9 February.
        /// </summary>
        public ActionResult Index(DateTime? desde, DateTime? hasta, long? idPersona, string estado, string codigo)
        {
            DateTime now = DateTime.Now;
            if (!desde.HasValue)
            {
                desde = new DateTime(now.Year, now.Month, 1);
            }
            if (!hasta.HasValue)
            {
                hasta = desde.Value.AddMonths(1).AddDays(-1);
            }
            // The proforma document type is found by its Nombre; its id restricts the listing to
            // proformas among all electronic documents.
            var tipoProforma = _context.TipoDocumentos.FirstOrDefault(c => c.Nombre == "Proforma");
            // Passes an empty string for the fourth filter and the optional person id, so
            // idPersona null lists every person.
            IEnumerable<CotizacionModel> data = cotizacionClient.ListarDocumentosElectronicos(desde, hasta, estado, "", codigo, tipoProforma.IdTipoDocumento, idPersona);

            var IdUsuario = User.Identity.GetUserId<long>();
            // Takes the user's first active company link; the person combo is scoped to that
            // company.
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(idPersona, usuarioxEmpresa.IdEmpresa);
            // The number combo is built from the sequential numbers in the current result,
            // skipping null or empty ones, so it only offers proformas already within the chosen
            // range and filters.
            ViewBag.IdCodDocumento = classCombos.ListarNumProf(data.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(), codigo);

            // TipoSeleccionTab falls back to an empty string when no state filter was posted,
            // which the view uses to pick the active tab.
            ListarProformasViewModel model = new ListarProformasViewModel
            {
                DocumentoElectronicos = data.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdPersona = idPersona,
                TipoSeleccionTab = estado ?? ""
            };
            model.FechaDesde = desde;
            model.FechaHasta = hasta;
            return View(model);
        }

        /// <summary>
        /// Prepares a blank proforma: zero discount, today as both issue and due date, the active
        /// "Proforma" document type, and the company's decimal places.
        /// </summary>
        public ActionResult Registrar()
        {


            var IdUsuario = User.Identity.GetUserId<long>();
            CotizacionModel nuevoRegistro = new CotizacionModel();

            var impuestosList = documentosElectronicosClient.getIdImpuestosList();

            var usuarioEmpresa = _context.UsuariosxEmpresas
                    .FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

            var empresa = _context.Empresas
                .FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);


            var tipoProforma = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma");

            nuevoRegistro.PorcentajeDescuento = 0;
            nuevoRegistro.FechaEmision = DateTime.Now;
            nuevoRegistro.FechaVencimiento = DateTime.Now;
            nuevoRegistro.NombreTipoDocumento = tipoProforma.Nombre;
            nuevoRegistro.IdTipoDocumento = tipoProforma.IdTipoDocumento;
            //se obtiene el num decimal de la empresa logueada
            var numDec = empresa.NumDecimales ?? 2;



            //obtenemos productos con codigo impuesto iva8%
            if (impuestosList.IdImpuestoIva8 != 0)
            {
                nuevoRegistro.TieneComprobantevSubtotalIva8 = catalogosClient.GetProductosImpuesto(empresa.IdEmpresa, impuestosList.IdImpuestoIva8, IdUsuario);
            }

            //obtenemos productos con codigo impuesto iva5%
            if (impuestosList.IdImpuestoIva5 != 0)
            {
                nuevoRegistro.TieneComprobantevSubtotalIva5 = catalogosClient.GetProductosImpuesto(empresa.IdEmpresa, impuestosList.IdImpuestoIva5, IdUsuario);
            }


            //se carga el combo de tipo de documento sri
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(nuevoRegistro.IdTipoDocumento, usuarioEmpresa.IdEmpresa);

            //se carga el combo de empresa
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();


            nuevoRegistro.NumeroDecimales = numDec;
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(nuevoRegistro.IdFormaPago);

            // Passing null means no person is preselected on a new proforma.
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa); //lista proveedores

            return View(nuevoRegistro);
        }

        /// <summary>
        /// Exports the proforma list for the posted date range and billing code in the format named
        /// by ExtensionDoc. Rows go into vwDetalleDocumento and are rendered with
        /// rptDocumentosElectronicos.rdlc.
        /// </summary>
        [HttpPost]
        public ActionResult ReportDocumentosElectronicos(ListarDocumentosElectronicosViewModel model)
        {
            try
            {
                _logger.Info("Inicia el Reporte");
                LocalReport report = new LocalReport();
                string rutaReporte = "";


                var IdUsuario = User.Identity.GetUserId<long>();
                // Company name, RUC and address on every row come from this link, which is looked
                // up without the Activo filter used elsewhere.
                var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

                var tipoComprobante = _context.TipoDocumentos.FirstOrDefault(c => c.Nombre == "Proforma");
                //Se crean los objetos
                var lista = cotizacionClient.ListarDocumentosElectronicos(model.FechaDesde, model.FechaHasta, "", "", model.CodigoOrdenFacturacion, tipoComprobante.IdTipoDocumento);
                var Count = lista.Count();
                var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                var result = new DsReporte();
                foreach (var item in lista)
                {

                    // Some columns get fixed values: Estado "Emitido", Ruc empty, and ICE and
                    // non-VAT totals 0. TotalIva12 receives the proforma's total VAT.
                    var reporte = result.vwDetalleDocumento.NewvwDetalleDocumentoRow();
                    reporte.TotalNoObjetoIva = 0;
                    reporte.Empresa = usuario.Empresa.RazonSocial;
                    reporte.RucEmpresa = usuario.Empresa.Ruc;
                    reporte.DireccionEmpresa = usuario.Empresa.Direccion;
                    reporte.Ruc = "";
                    reporte.Estado = "Emitido";
                    reporte.TotalIce = 0;
                    reporte.Secuencia = item.Secuencial ?? "";
                    reporte.Persona = item.NombrePersona ?? "";
                    reporte.FechaEmision = item.FechaEmision.ToString("yyyy-MM-dd");
                    reporte.TipoDocumento = item.NombreTipoDocumento ?? "";
                    reporte.Descripcion = item.Descripcion ?? "";
                    reporte.DiasCredito = item.DiasCredito.ToString() ?? "";
                    reporte.TotalIva0 = item.ComprobantevSubtotal0;
                    reporte.TotalIva12 = item.ComprobantevIvatotal;
                    reporte.Total = item.ComprobantevTotal;
                    reporte.TotalDescuento = item.TotalDescuento;
                    reporte.SubTotal = item.ComprobantevSubtotal;
                    reporte.FormaPago = item.NombreFormaPago;
                    result.vwDetalleDocumento.AddvwDetalleDocumentoRow(reporte);
                }



                // If the template file is absent, the action returns the Index view instead of a
                // file.
                rutaReporte = Path.Combine(Server.MapPath("~/Plantillas"), @"rptDocumentosElectronicos.rdlc");
                if (System.IO.File.Exists(rutaReporte))
                    report.ReportPath = rutaReporte;
                else
                    return View("Index");

                //Se llenan los objetos
                ReportDataSource dataSource = new ReportDataSource("DsReporte", result.vwDetalleDocumento.ToList());
                report.DataSources.Add(dataSource);

                // The same string is both the render format and the OutputFormat in DeviceInfo, so
                // ExtensionDoc must be a format name LocalReport accepts.
                String reportType = model.ExtensionDoc;// full list at http://msdn.microsoft.com/en-us/library/ms155397.aspx

                string deviceInfo =
                    "<DeviceInfo>" +
                    "  <OutputFormat>" + reportType + "</OutputFormat>" +
                    "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                string mimeType;
                string encoding;
                string fileNameExtension;
                var renderedBytes = report.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);

                string extension = "";
                // Dependiendo del tipo de reporte cambiara la extension
                if (reportType == "EXCEL")
                    extension = ".xls";
                else
                    extension = ".pdf";


                return File(renderedBytes, mimeType, "Documentos Electronicos" + extension);

            }
            catch (Exception ex)
            {
                // Logs the stack trace and message, then rethrows so the request still fails.
                _logger.Error("Error al procesar el reporte: " +
                                                     "StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Saves a new proforma only when ModelState is valid and CrearCotizacion reports success,
        /// then redirects to Revision for the new id. Any other outcome re-renders the form with
        /// its combos rebuilt.
        /// </summary>
        [HttpPost]
        public ActionResult Registrar(CotizacionModel modelo)
        {
            Persona Cliente = new Persona();
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);


            // Decimal places follow the company, defaulting to 2, and are written back to the
            // model so the re-rendered form formats amounts the same way.
            var numDec = 2;
            numDec = empresa.NumDecimales ?? 2;
            modelo.NumeroDecimales = numDec;

            try
            {

                if (IdUsuario > 0)
                {
                    Cliente = _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona);

                }

                // A missing discount percentage is treated as 0 before saving.
                if (!modelo.PorcentajeDescuento.HasValue)
                {
                    modelo.PorcentajeDescuento = 0;
                }


                //fecha de emision
                if (modelo.FechaEmision != null)
                {
                    // Detects an unbound date (DateTime.MinValue) by its text form. It only sets
                    // an alert and does not block the save.
                    if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Verifique que la fecha de emisión sea correcta.", NotificationType.error);
                    }
                }

                //dias credito
                if (modelo.DiasCredito == null || modelo.DiasCredito <= 0)
                {
                    modelo.DiasCredito = 0;
                }
                //formaPago
                if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la forma de pago sea correcta.", NotificationType.error);
                }


                //Persona
                if (modelo.IdPersona <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la persona sea la correcta.", NotificationType.error);
                }


                //solo si el formulario es válido se realiza el guardado de la factura


                if (ModelState.IsValid)
                {

                    // The client returns Exitoso, a Mensaje for failures, and the new
                    // IdProformaCabecera used in the redirect.
                    var respuesta = cotizacionClient.CrearCotizacion(modelo);

                    if (respuesta.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente la proforma", NotificationType.success);
                        return RedirectToAction("Revision", new { id = respuesta.IdProformaCabecera });
                    }
                    else
                    {
                        // Shows the client's own failure message and falls through to re-render
                        // the form.
                        TempData["notification"] = alertController.Alerts("Registro Proforma", respuesta.Mensaje, NotificationType.error);
                    }


                }

                //se carga el combo de tipo de documento sri
                ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(modelo.IdTipoDocumento, usuarioxEmpresa.IdEmpresa);
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();

                //se carga el combo de establecimiento
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa);


                modelo.NumeroDecimales = numDec;
                //se carga el combo de puntos de venta con respecto al id del tipo de documento
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }

                //se carga el combo de forma de pago con el id correspondiente
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);


                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa); //lista proveedores

                // For each posted line, the company's full product list is fetched again. The
                // chosen product's name is copied to the line, and that product is removed from
                // the line's list. With products 1, 2 and 3 and line product 2, the name comes
                // from 2 and the list becomes [1, 3]. The catalog is queried once per line.
                foreach (var item1 in modelo.Items)
                {
                    item1.Productos = catalogosClient.GetProductos(empresa.IdEmpresa);
                    item1.NombreProducto = item1.Productos.FirstOrDefault(x => x.IdProducto == item1.IdProducto).Nombre;
                    item1.Productos = item1.Productos.Where(x => x.IdProducto != item1.IdProducto).ToList();
                }
                return View(modelo);

            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The form is rebuilt like the normal path,
                // but line product lists are not reloaded.
                _logger.Error("Proforma - RegistrarDocuemtno: " + ex.Message);
                TempData["notification"] = alertController.Alerts("Registro Proforma", "Hubo un error al registrar la proforma notificar al área de soporte", NotificationType.error);

                //se carga el combo de tipo de documento sri
                ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(modelo.IdTipoDocumento, usuarioxEmpresa.IdEmpresa);
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();

                //se carga el combo de establecimiento
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa);


                modelo.NumeroDecimales = numDec;
                //se carga el combo de puntos de venta con respecto al id del tipo de documento
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }

                //se carga el combo de forma de pago con el id correspondiente
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);


                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa); //lista proveedores

                return View(modelo);
            }

        }
        /// <summary>
        /// Returns the full product list of the user's active company as JSON for the item picker.
        /// </summary>
        [HttpPost]
        public JsonResult GetProductos()
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);


            var productos = catalogosClient.GetProductos(usuarioxEmpresa.IdEmpresa);

            return Json(productos);
        }
        /// <summary>
        /// Looks up one product in the company list and returns its price, plus whether manual
        /// price entry is allowed. A null PrecioManual is reported as false.
        /// </summary>
        [HttpPost]
        public JsonResult GetPrecioProducto(long id)
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

            var productos = catalogosClient.GetProductos(usuarioxEmpresa.IdEmpresa);

            var producto = productos.FirstOrDefault(x => x.IdProducto == id);

            return Json(new
            {
                precioProducto = producto.Precio,
                precioManual = producto.PrecioManual ?? false,

            });
        }
        /// <summary>
        /// Computes one line's subtotal server-side with the company's settings, so the page shows
        /// the same rounding the service uses.
        /// </summary>
        [HttpPost]
        public JsonResult CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data)
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

            var response = documentosElectronicosClient.CalcularSubtotalProducto(data, usuarioxEmpresa.IdEmpresa);
            return Json(response);
        }
        /// <summary>
        /// Recomputes the VAT totals over all posted lines for the user's company.
        /// </summary>
        [HttpPost]
        public JsonResult CalcularTotalesIva(List<ItemDocumentCabeceraModel> items)
        {

            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

            var response = documentosElectronicosClient.CalcularTotalesItems(items, usuarioxEmpresa.IdEmpresa);
            return Json(response);
        }
        /// <summary>
        /// Returns the modal partial for creating a person, with the person type and regimen
        /// combos.
        /// </summary>
        [HttpGet]
        public ActionResult RegistrarPersona()
        {
            ItemPersonaViewModel nuevoRegistro = new ItemPersonaViewModel();
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona();
            ViewBag.IdRegimen = classCombos.ListarComboRegimen();

            return PartialView("_RegistrarPersona", nuevoRegistro);
        }
        /// <summary>
        /// On failure sets a TempData message and rethrows, so the AJAX caller gets an error
        /// response, not JSON.
        /// </summary>
        [HttpPost]
        public JsonResult RegistrarPersona(ItemPersonaViewModel modelo)
        {
            try
            {
                var response = documentosElectronicosClient.CrearPersona(modelo);
                return Json(response);
            }
            catch (Exception)
            {

                TempData["MensajeError"] = "Error al Registrar Persona.";
                throw;
            }
        }
        /// <summary>
        /// Returns the modal partial for a new product. The unit of measure combo is scoped to the
        /// company from a link looked up without the Activo filter.
        /// </summary>
        public ActionResult RegistrarProducto()
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            ItemProductoViewModel nuevoRegistro = new ItemProductoViewModel();

            //se carga el combo de tipos de producto
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo();

            //se carga el combo de unidades de medida
            ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(null, usuarioxEmpresa.IdEmpresa);

            //se carga el combo de impuestos
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, false);
            return PartialView("_RegistrarProducto", nuevoRegistro);
        }
        /// <summary>
        /// Returns whatever response object CrearProducto produces, serialized as JSON.
        /// </summary>
        [HttpPost]
        public JsonResult RegistrarProducto(ItemProductoViewModel modelo)
        {

            var response = ClaseProducto.CrearProducto(modelo);

            return Json(response);
        }
        /// <summary>
        /// Loads the saved proforma through the client. The person combo uses
        /// ListarComboPersonaEmpresa with the proforma's person preselected, not the supplier list
        /// used on Registrar.
        /// </summary>
        [HttpGet]
        public ActionResult Revision(long id)
        {
            //se carga todos los datos de la proforma
            var Model = cotizacionClient.GetDatosProforma(id);
            Persona Cliente = new Persona();
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            if (Model.IdPersona > 0)
            {
                Cliente = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == Model.IdPersona);

            }

            //se carga el combo de tipo de documento sri
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(Model.IdTipoDocumento, usuarioxEmpresa.IdEmpresa);

            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();

            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(Model.IdFormaPago);
            ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);

            return View(Model);
        }

        /// <summary>
        /// Entry point for downloading a proforma's PDF. Generating it also saves the file and
        /// sends both emails.
        /// </summary>
        public async Task<ActionResult> ReportProformaAsync(long IdProformaCabecera)
        {
            try
            {

                //se guarda archivo en sistema
                return await GenerarArchivoAsync(IdProformaCabecera);
            }
            catch (Exception ex)
            {
                _logger.Error("Error al procesar el reporte: " +
                                                     "StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the PDF in this order: detail rows from active ProformaDetalles, totals and
        /// header parameters, render, save under the company RUC folder, email the customer and the
        /// company, and return the file.
        /// </summary>
        public async Task<FileContentResult> GenerarArchivoAsync(long IdProformaCabecera)
        {
            try
            {

                LocalReport report = new LocalReport();
                report.EnableExternalImages = true;

                string rutaReporte = "";


                var IdUsuario = User.Identity.GetUserId<long>();
                var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                // The header must be active and belong to the user's company. The details are
                // queried by proforma id alone.
                var proforma = _context.ProformaCabeceras.FirstOrDefault(c => c.Activo && c.IdProformaCabecera == IdProformaCabecera && c.IdEmpresa == usuario.IdEmpresa);

                List<ProformaDetalle> proformaDetalle = _context.ProformaDetalles
                    .Where(c => c.Activo && c.IdProformaCabecera == IdProformaCabecera).ToList();

                var usuarioxEmpresa = _context.UsuariosxEmpresas
                    .FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

                //Se crean los objetos
                DsReporte result = new DsReporte();
                foreach (var item in proformaDetalle)
                {

                    var reporte = result.vwDetalleProforma.NewvwDetalleProformaRow();


                    // Missing product or unit names print as empty text.
                    reporte.DescripcionProducto = item?.Producto?.Nombre ?? "";
                    reporte.Cantidad = item.Cantidad;
                    reporte.NombreUnidadMedida = item.UnidadMedida?.Nombre ?? "";
                    reporte.Precio = item.Precio;
                    reporte.Descuento = item.Descuento;
                    reporte.SubTotal = item.SubTotal;
                    reporte.Total = item.Total;
                    reporte.CodigoProducto  = item?.Producto.Codigo ?? "";

                    result.vwDetalleProforma.AddvwDetalleProformaRow(reporte);
                }


                // The file check is made, but unlike the list report a missing template does not
                // return early.
                rutaReporte = Path.Combine(Server.MapPath("~/Plantillas"), @"rptProforma.rdlc");
                if (System.IO.File.Exists(rutaReporte))
                    report.ReportPath = rutaReporte;

                //se cargan los valores del iva 
                var Subtotal12Text = "";
                var Subtotal5Text = "";
                // A null 12% subtotal prints as "0".
                if (proforma.ComprobantevSubtotal12 != null)
                {
                    Subtotal12Text = proforma.ComprobantevSubtotal12.ToString() ?? "0";
                }
                else
                {
                    Subtotal12Text = "0";
                }

                // Any 5% subtotal that is not greater than zero prints as "0"; positive values
                // print as-is.
                if (proforma.ComprobantevSubtotal5 > 0)
                {
                    Subtotal5Text = proforma.ComprobantevSubtotal5.ToString() ?? "0";
                }
                else
                {
                    Subtotal5Text = "0";
                }
                ReportDataSource dataSource = new ReportDataSource("DsReporte", result.vwDetalleProforma.ToList());

                // Exactly 22 parameters, indices 0 to 21. Each name must exist in
                // rptProforma.rdlc, and adding one means enlarging the array.
                ReportParameter[] parameters = new ReportParameter[22];

                var Descripcion = "";
                // The description is copied unless it is the empty string.
                if (proforma.Descripcion != "")
                {
                    Descripcion = proforma.Descripcion;
                }

                var ImagenPath = "";
                if (proforma.Empresa.RutaImagen != null && proforma.Empresa.RutaImagen != "")
                {

                    ImagenPath = "file:///" + proforma.Empresa.RutaImagen;
                }

                parameters[0] = new ReportParameter("Par_Secuencial", proforma.Secuencial.ToString(), false);
                parameters[1] = new ReportParameter("Par_CompRazonSocial", proforma.Persona.RazonSocial, false);
                parameters[2] = new ReportParameter("Par_CompIdentificacion", proforma.Persona.Ruc, false);
                parameters[3] = new ReportParameter("Par_CompDireccion", proforma.Persona.Direccion, false);
                parameters[4] = new ReportParameter("Par_FechaCotizacion", proforma.FechaEmision.ToString("yyyy-MM-dd"), false);
                parameters[5] = new ReportParameter("Par_PorDescuento", proforma?.PorcentajeDescuento.ToString() ?? "", false);

                parameters[6] = new ReportParameter("EmpRazonSocial", proforma.Empresa.RazonSocial, false);
                parameters[7] = new ReportParameter("Par_EmpRuc", proforma.Empresa.Ruc, false);
                parameters[8] = new ReportParameter("Par_EmpDireccion", proforma.Empresa.Direccion ?? "", false);

                //se verifica si tiene subtotal12
                parameters[9] = new ReportParameter("Par_Subtotal12", Subtotal12Text, false);

                parameters[10] = new ReportParameter("Subtotal0", proforma.ComprobantevSubtotal0.ToString(), false);

                parameters[11] = new ReportParameter("Par_SubTotalNoObjeto", (proforma.ComprobantevSubtotalNoIva == null) ? "0" : proforma.ComprobantevSubtotalNoIva.ToString(), false);
                parameters[12] = new ReportParameter("Par_SubtotalExentoIva", (proforma.ComprobantevSubtotalExcento == null) ? "0" : proforma.ComprobantevSubtotalExcento.ToString(), false);
                parameters[13] = new ReportParameter("Par_SubtotalSinImpuesto", (proforma.ComprobantevSubSinImpuesto == null) ? "0" : proforma.ComprobantevSubSinImpuesto.ToString(), false);
                parameters[14] = new ReportParameter("Par_Descuento", proforma.ComprobantevDescuentoTotal.ToString(), false);
                // ICE is always printed as 0 on proformas.
                parameters[15] = new ReportParameter("Par_Ice", "0", false);
                parameters[16] = new ReportParameter("Par_Iva12", proforma?.ComprobantevIvatotal.ToString() ?? "0", false);
                parameters[17] = new ReportParameter("Par_Total", proforma?.ComprobantevTotal.ToString() ?? "0", false);
                parameters[18] = new ReportParameter("Par_Imagen", ImagenPath, false);
                parameters[19] = new ReportParameter("Par_Descripcion", Descripcion, false);
                parameters[20] = new ReportParameter("Par_Subtotal5", Subtotal5Text, false);
                parameters[21] = new ReportParameter("Par_Iva5", proforma?.ComprobantevIvatotal5.ToString() ?? "0", false);
                report.SetParameters(parameters);
                //Se llenan los datos
                report.DataSources.Add(dataSource);



                //pdf documento
                String reportType = "PDF";// full list at http://msdn.microsoft.com/en-us/library/ms155397.aspx
                string deviceInfo =
                    "<DeviceInfo>" +
                    "  <OutputFormat>" + reportType + "</OutputFormat>" +
                    "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                string mimeType;
                string encoding;
                string fileNameExtension;
                var renderedBytes = report.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);

                string extension = "";
                // Dependiendo del tipo de reporte cambiara la extension
                if (reportType == "EXCEL")
                    extension = ".xls";
                else
                    extension = ".pdf";

                //Se realizan el guardado del archivo para enviarse por correo
                var RealPath = Path.Combine("C:\\PruebasFacturacion", "Proforma");



                if (!Directory.Exists(RealPath))//si en la ruta no existe la carpeta Documentos la creamos, y si existe no hace nada
                    Directory.CreateDirectory(RealPath);

                var RealPath2 = "C:\\PruebasFacturacion\\Proforma\\" + usuario.Empresa.Ruc;

                if (!Directory.Exists(RealPath2))//si en la ruta no existe la carpeta Documentos la creamos, y si existe no hace nada
                    Directory.CreateDirectory(RealPath2);




                // The download name "Proforma_" + Secuencial + ".pdf" is also the file name saved
                // to disk, which is what the mail methods expect.
                var archivo = File(renderedBytes, mimeType, "Proforma_" + proforma.Secuencial + extension);


                // Saving must happen before the mail calls below, because they attach the file
                // from disk.
                System.IO.File.WriteAllBytes(RealPath2 + "\\" + archivo.FileDownloadName, archivo.FileContents);


                // Both mail results are ignored. Each method catches its own exceptions and
                // returns false, so a mail failure never stops the download.
                var res = await EnviarCorreoClienteAsync(IdProformaCabecera);
                var res1 = await EnviarCorreoEmpresaAsync(IdProformaCabecera);


                return archivo;
            }
            catch (Exception ex)
            {
                _logger.Error("Error al procesar el reporte: " +
                                                     "StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns the partial that lists the proforma's items, loaded through the same client as
        /// Revision.
        /// </summary>
        [HttpPost]
        public PartialViewResult DetalleProforma(long id)
        {
            //carga todos los datos de la factura
            var Model = cotizacionClient.GetDatosProforma(id);

            List<ItemCotizacionCabeceraModel> item = Model.Items.ToList();

            return PartialView("_DetalleProforma", item);
        }

        /// <summary>
        /// Emails the customer of a proforma from the caller's company. It returns false on any
        /// exception, including when the proforma is not found under that company.
        /// </summary>
        public async Task<bool> EnviarCorreoClienteAsync(long IdProformaCabecera)
        {

            try
            {
                var IdEmpresa = User.Identity.GetEmpresaId();
                var documento = _context.ProformaCabeceras.FirstOrDefault(c => c.IdProformaCabecera == IdProformaCabecera && c.IdEmpresa == IdEmpresa);
                var empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                var destino = "";
                var destino2 = "";


                // Only the primary customer address becomes a recipient; the second address is
                // read but not added.
                var correo = documento?.Persona?.Correo ?? "";
                var correo2 = documento?.Persona?.Correo2 ?? "";
                destino = correo;
                destino2 = correo2;
                // Disposing the attachment collection releases the PDF file handle after sending.
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {

                    EmailEnvioFacturaViewModel modelMail = new EmailEnvioFacturaViewModel();

                    // The current HttpContext is passed so the Razor email template can be
                    // rendered outside a normal view result.
                    var context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService clase = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@mail.example", documento.Empresa.RazonSocial);
                    mail.To.Add(destino);
                    mail.Subject = "Se ha generado una nueva proforma";



                    modelMail.NroFactura = documento.Secuencial;
                    modelMail.Proveedor = empresa.RazonSocial.ToUpper();
                    // The body is the rendered ProformaTemplate, with the proforma number and the
                    // company name in upper case, followed by a fixed plain-text note. The whole
                    // body is sent as HTML.
                    mail.Body = clase.mailService.RenderViewToString(new MailerController(),
                      "ProformaTemplate", "~/Views/EmailTemplates/ProformaTemplate.cshtml", modelMail, context);
                    mail.Body = mail.Body + "\n\n\n" + "Nota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@mail.example";
                    mail.IsBodyHtml = true;

                    // If the PDF file is missing or locked, the error is logged and the mail is
                    // still sent without the attachment.
                    try
                    {
                        mail.Attachments.Add(new Attachment("C:\\PruebasFacturacion\\Proforma\\" + documento.Empresa.Ruc + "\\Proforma_" + documento.Secuencial + ".pdf"));

                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error al procesar el reporte: " +
                                                                              "StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                    }

                    // Host and port come from the SmtpHost and SmtpPort appSettings. A missing or
                    // non-numeric port makes int.Parse throw, and the method returns false.
                    using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;

                        smtp.Credentials = new System.Net.NetworkCredential("noreply@mail.example", "SMTP_PASSWORD");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // Persists any pending changes tracked by the shared context after a
                        // successful send.
                        _context.SaveChanges();
                    }
                }


                return true;
            }
            catch (Exception)
            {

                return false;
            }

        }
        /// <summary>
        /// Same flow as the customer mail, but the recipient is the company's primary address from
        /// Empresa.Correo.
        /// </summary>
        public async Task<bool> EnviarCorreoEmpresaAsync(long IdProformaCabecera)
        {

            try
            {
                var IdEmpresa = User.Identity.GetEmpresaId();
                var documento = _context.ProformaCabeceras.FirstOrDefault(c => c.IdProformaCabecera == IdProformaCabecera && c.IdEmpresa == IdEmpresa);
                var empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                var destino = "";
                var destino2 = "";


                var correo = empresa?.Correo ?? "";
                var correo2 = empresa?.Correo2 ?? "";
                destino = correo;
                destino2 = correo2;
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {

                    EmailEnvioFacturaViewModel modelMail = new EmailEnvioFacturaViewModel();

                    var context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService clase = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@mail.example", documento.Empresa.RazonSocial);
                    mail.To.Add(destino);
                    mail.Subject = "Se ha generado una nueva proforma";



                    modelMail.NroFactura = documento.Secuencial;
                    modelMail.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = clase.mailService.RenderViewToString(new MailerController(),
                      "ProformaTemplate", "~/Views/EmailTemplates/ProformaTemplate.cshtml", modelMail, context);
                    mail.Body = mail.Body + "\n\n\n" + "Nota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@mail.example";
                    mail.IsBodyHtml = true;

                    try
                    {
                        mail.Attachments.Add(new Attachment("C:\\PruebasFacturacion\\Proforma\\" + documento.Empresa.Ruc + "\\Proforma_" + documento.Secuencial + ".pdf"));

                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error al procesar el reporte: " +
                                                                              "StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                    }

                    using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;

                        smtp.Credentials = new System.Net.NetworkCredential("noreply@mail.example", "SMTP_PASSWORD");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }


                return true;
            }
            catch (Exception)
            {

                return false;
            }

        }




        /// <summary>
        /// A null result from GetDatosProforma sends the user back to Revision with the "already
        /// authorized" alert instead of opening the editor.
        /// </summary>
        [HttpGet]
        public ActionResult EditarDocumentoElectronico(long id)
        {
            //se carga todos los datos de la proforma
            var Model = cotizacionClient.GetDatosProforma(id);
            if (Model == null)
            {
                TempData["notification"] = alertController.Alerts("Error", "No se puede editar documentos ya autorizados.", NotificationType.error);
                return RedirectToAction("Revision", new { id = id });

            }

            Persona Cliente = new Persona();
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);

            if (Model.IdPersona > 0)
            {
                Cliente = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == Model.IdPersona);

            }

            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
            // Users allowed all establishments get the company-wide establishment list (null
            // user). Other users only see establishments linked to their user id.
            if ((usuarioxEmpresa != null) && (usuarioxEmpresa.TodosEstablecimientos ?? false))
            {

                //empresa
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa, null);
            }
            else
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, empresa.IdEmpresa, IdUsuario);
            }
            //se carga el combo de puntos de venta con respecto al id del tipo de documento
            if (Model.IdEstablecimiento != null && Model.IdEstablecimiento > 0)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
            }
            else
            {
                // Without an establishment, points of sale are listed for the proforma's own
                // company id.
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
            }

            //se carga el combo de forma de pago con el id correspondiente
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(Model.IdFormaPago);
            ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);

            return View(Model);
        }

        /// <summary>
        /// Follows the same checks as Registrar, except that non-positive credit days and an empty
        /// item list only raise alerts. It saves with EditarDocumento. A failed save redirects to
        /// Revision; success reloads this editor.
        /// </summary>
        [HttpPost]
        public ActionResult EditarDocumentoElectronico(CotizacionModel modelo)
        {

            Persona Cliente = new Persona();
            var IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);


            var numDec = 2;
            numDec = empresa.NumDecimales ?? 2;
            modelo.NumeroDecimales = numDec;
            try
            {

                if (IdUsuario > 0)
                {
                    Cliente = _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona);

                }

                // A missing discount percentage is treated as 0 before saving.
                if (modelo.PorcentajeDescuento == null)
                {
                    modelo.PorcentajeDescuento = 0;
                }


                //fecha de emision
                if (modelo.FechaEmision != null)
                {
                    if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Verifique que la fecha de emisión sea correcta.", NotificationType.error);
                    }
                }

                //dias credito
                if (modelo.DiasCredito == null || modelo.DiasCredito <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que los días de crédito sean correctos.", NotificationType.error);
                }
                //formaPago
                if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la forma de pago sea correcta.", NotificationType.error);
                }


                //Persona
                if (modelo.IdPersona <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la persona sea la correcta.", NotificationType.error);
                }

                //verificar si tiene items la factura

                if (modelo.Items.Count == 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Factura debe tener al menos un item agregado.", NotificationType.error);
                }

                //solo si el formulario es válido se realiza el guardado de la factura


                if (ModelState.IsValid)
                {
                    // The response carries Exitoso and the IdProformaCabecera used for the
                    // redirect after a successful update.
                    var response = cotizacionClient.EditarDocumento(modelo);

                    if (response.Exitoso == false)
                    {
                        TempData["notification"] = alertController.Alerts("Error", "No se pudo actualizar el documento", NotificationType.error);
                        return RedirectToAction("Revision", new { id = modelo.IdProformaCabecera });

                    }
                    else
                    {
                        TempData["notification"] = alertController.Alerts("Actualizar", "Cambios guardados exitosamente", NotificationType.success);
                        return RedirectToAction("EditarDocumentoElectronico", new { id = response.IdProformaCabecera });
                    }
                }
                //se carga el combo de empresa
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();

                //se carga el combo de establecimiento
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa);


                modelo.NumeroDecimales = numDec;
                //se carga el combo de puntos de venta con respecto al id del tipo de documento
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }

                //se carga el combo de forma de pago con el id correspondiente
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);


                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa); //lista proveedores

                // This generic alert overwrites any specific alert set above, so an invalid form
                // always shows this message.
                TempData["notification"] = alertController.Alerts("Error", "Error al guardar cambios, revise todos los datos ingresados", NotificationType.error);

                return View(modelo);
            }
            catch (Exception ex)
            {
                // Logs only the message and re-renders the form with rebuilt combos, without a new
                // alert.
                _logger.Error(ex.Message);
                //se carga el combo de empresa
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();

                //se carga el combo de establecimiento
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa);


                modelo.NumeroDecimales = numDec;
                //se carga el combo de puntos de venta con respecto al id del tipo de documento
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }

                //se carga el combo de forma de pago con el id correspondiente
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);


                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa); //lista proveedores

                return View(modelo);
            }

        }
    }
}
