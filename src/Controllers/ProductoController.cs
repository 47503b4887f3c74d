/*
 * Handles product screens for the signed-in user's company: listing, creating, editing and
 * deleting products, bulk upload from a file, and a product master report. Every action first
 * resolves the current user, then that user's first row in UsuariosxEmpresas to get the company id
 * that scopes its queries and dropdowns. Create, update and delete go to ClaseProducto, and bulk
 * upload goes to ArchivoCarga. Their outcome is stored in TempData["notification"] so it reaches
 * the next rendered page. The POST forms return partial views with a RedirectSuccess header
 * pointing at Listar, while Eliminar and the report use full redirects or file downloads.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.ApolometodosExcel;
using ZalviDex.Clases;
using ZalviDex.Enum;
using Efacturity.Logic.Productos;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class ProductoController : Controller
    {
        /// <summary>
        /// Named logger "AppDomainLog", used by Registrar's POST error path and by the report
        /// action.
        /// </summary>
        Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Data context the actions query directly, alongside ClaseProducto; the constructor
        /// assigns a new instance again before any action runs.
        /// </summary>
        MelroraData.Context _context = new MelroraData.Context();
        ZalviDex.Clases.ClassCombos classCombos = new ZalviDex.Clases.ClassCombos();
        Efacturity.Logic.Productos.ProductosClient ClaseProducto = new Efacturity.Logic.Productos.ProductosClient();
        AlertController alertController = new AlertController();
        ArchivoProductoClass ArchivoCarga = new ArchivoProductoClass();
        public ProductoController()
        {
            _context = new MelroraData.Context();
        }

        /// <summary>
        /// Builds the product list model through ClaseProducto.ListarProductos, passing the
        /// optional IdProducto as given. It also fills the product dropdown for the user's company
        /// with nothing preselected.
        /// </summary>
        public ActionResult Listar(long? IdProducto)
        {
            ListarProductosViewModel listarProductosView = new ListarProductosViewModel();
            var User = ClaseProducto.ConsultaUsuario();
            // Takes the user's first company link, so a user linked to several companies sees the
            // one this query happens to return first.
            var empresaActual = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == User.IdUsuario);
            listarProductosView = ClaseProducto.ListarProductos(IdProducto);
            ViewBag.IdProducto = classCombos.ListarComboProducto(empresaActual.IdEmpresa, null, User.IdUsuario);
            return View(listarProductosView);
        }

        /// <summary>
        /// Returns the empty creation form as a partial view, with the dropdowns built for the
        /// user's company.
        /// </summary>
        public ActionResult Registrar()
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var Usuarioxempresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            // The result is non-null only when the user's company is active, in the RIMPE regime
            // and of the Emprendedores contributor type. Only that null check is passed to the tax
            // dropdown below.
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdRegimen == (long)RegimenEnum.Contribuyente_Regimen_RIMPE && c.IdTipoContribuyenteRimpe == (long)(TipoContribuyenteRimpeEnum.Emprendedores) && c.IdEmpresa == Usuarioxempresa.IdEmpresa);

            ItemProductoViewModel model = new ItemProductoViewModel();
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(null);
            ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(null, Usuarioxempresa.IdEmpresa);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(null, empresa != null);
            // Manual pricing starts switched off for a new product.
            model.PrecioManual = false;

            return PartialView("Registrar", model);
        }
        [HttpPost]
        public ActionResult Registrar(ItemProductoViewModel modelo)
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var empresaActual = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            try
            {

                // Dropdowns are rebuilt before validation, with the posted ids preselected,
                // because the partial view is re-rendered in every non-exception outcome. The tax
                // combo here always gets false, unlike the GET action.
                ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(modelo.IdTipoArticulo);
                ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(modelo.IdUnidadMedida, empresaActual.IdEmpresa);
                ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(modelo.IdImpuesto, false);

                if (ModelState.IsValid)
                {
                    Efacturity.Logic.General.ModeloBaseRespuesta respuesta = ClaseProducto.CrearProducto(modelo);
                    if (respuesta.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado el producto con éxito", ZalviDex.Services.Enum.NotificationType.success);
                    }
                    else
                    {
                        // The service's message is appended to the error text so the user sees why
                        // creation failed.
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el producto: " + respuesta.Mensaje, ZalviDex.Services.Enum.NotificationType.error);
                    }
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el producto. VERIFIQUE todos los campos", ZalviDex.Services.Enum.NotificationType.error);
                }
                // Clearing ModelState makes the view's HTML helpers render from the model object
                // instead of the posted values, and drops validation messages.
                ModelState.Clear();
                // The header carries the Listar URL on success, on service failure and on invalid
                // input alike.
                Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                return PartialView("Registrar", modelo);
            }
            catch (Exception ex)
            {
                // Message and stack trace are logged before the user is sent to Home/Index with a
                // generic support notice.
                _logger.Error("ProductoController - Registrar:: " + ex.Message + " st: " + ex.StackTrace);
                TempData["notification"] = alertController.Alerts("Registro Producto", "Se ha producido un error. Notificar al área de soporte ", ZalviDex.Services.Enum.NotificationType.error);
                return RedirectToAction("Index", "Home", new { idAlert = "" });
            }

        }
        /// <summary>
        /// Loads an active product by id, limited to the user's company, and prepares it for the
        /// edit form. A product of another company or an inactive one yields the Listar partial
        /// with a null model.
        /// </summary>
        public PartialViewResult Editar(long IdProducto)
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var empresaActual = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            var itemdata = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == IdProducto && c.IdEmpresa == empresaActual.IdEmpresa);
            if (itemdata != null)
            {
                var empresaDato = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == itemdata.IdEmpresa);
                // numDecimal is the precision used below to round the price. A company setting of
                // 1 or 2 becomes 2, and other values are taken as stored.
                int numDecimal = 0;
                if (empresaDato != null)
                {
                    if (empresaDato.NumDecimales > 0 && empresaDato.NumDecimales <= 2)
                    {
                        numDecimal = 2;
                    }
                    else
                    {
                        numDecimal = (int)empresaDato.NumDecimales;
                    }
                }
                ItemProductoViewModel detalle = new ItemProductoViewModel
                {
                    NumDecimales = numDecimal,
                    IdProducto = itemdata.IdProducto,
                    IdTipoArticulo = itemdata.IdTipoArticulo,
                    IdCategoria = itemdata.IdCategoria,
                    IdUnidadMedida = itemdata.IdUnidadMedida,
                    IdImpuesto = itemdata.IdImpuesto,
                    Codigo = itemdata.Codigo,
                    Nombre = itemdata.Nombre,
                    Precio = itemdata.Precio,
                    PrecioManual = itemdata.PrecioManual ?? false,
                };

                // Rounds the displayed price to the company's precision by formatting with "N" and
                // parsing back. For example, price 12.34567 with 3 decimals gives "12.346" and
                // then 12.346. Only settings 2, 3, 4 and 6 enter a branch; with 1 or 5 the price
                // keeps the value copied in the initializer.
                if (empresaDato.NumDecimales != null)
                {
                    if (empresaDato.NumDecimales > 0)
                    {
                        decimal numero = itemdata.Precio;

                        if (empresaDato.NumDecimales == 2)
                        {
                            // The "N" format adds group separators (e.g. "1,234.5678");
                            // decimal.TryParse with its default number style accepts them under
                            // the same culture. On parse failure numdecimal stays 0 and becomes
                            // the price.
                            var numstring = numero.ToString("0.##");
                            decimal numdecimal = 0;
                            numstring = numero.ToString("N" + numDecimal);
                            decimal.TryParse(numstring, out numdecimal);
                            detalle.Precio = numdecimal;
                        }

                        if (empresaDato.NumDecimales == 3)
                        {
                            var numstring = numero.ToString("0.###");
                            decimal numdecimal = 0;
                            numstring = numero.ToString("N" + numDecimal);
                            decimal.TryParse(numstring, out numdecimal);
                            detalle.Precio = numdecimal;
                        }

                        if (empresaDato.NumDecimales == 4)
                        {
                            var numstring = numero.ToString("0.####");
                            decimal numdecimal = 0;
                            numstring = numero.ToString("N" + numDecimal);
                            decimal.TryParse(numstring, out numdecimal);
                            detalle.Precio = numdecimal;
                        }

                        if (empresaDato.NumDecimales == 6)
                        {
                            var numstring = numero.ToString("0.######");
                            decimal numdecimal = 0;
                            numstring = numero.ToString("N" + numDecimal);
                            decimal.TryParse(numstring, out numdecimal);
                            detalle.Precio = numdecimal;
                        }

                    }
                    else
                    {
                        // A setting of 0 or less keeps the stored price unrounded.
                        detalle.Precio = itemdata.Precio;
                    }
                }

                detalle.CodigoAuxiliar = itemdata.CodigoAuxiliar;
                detalle.Descripcion = itemdata.Descripcion;
                detalle.ProductoIva = itemdata.ProductoIva;
                ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(itemdata.IdTipoArticulo);
                // Unit-of-measure options come from the product's own company, found through
                // empresaDato.
                ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(itemdata.IdUnidadMedida, empresaDato.IdEmpresa);
                ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(itemdata.IdImpuesto, false);
                return PartialView("Editar", detalle);
            }
            else
            {
                return PartialView("Listar", null);
            }
        }

        [HttpPost]
        public PartialViewResult Editar(ItemProductoViewModel modelo)
        {
            var IdUsuario = User.Identity.GetUserId<long>();
            var empresaActual = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            if (ModelState.IsValid)
            {

                try
                {
                    // The service call comes before the dropdowns are rebuilt, so an exception
                    // from it goes straight to the catch block.
                    Efacturity.Logic.General.ModeloBaseRespuesta respuesta = ClaseProducto.EditarProducto(modelo);


                    ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(modelo.IdTipoArticulo);
                    ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(modelo.IdUnidadMedida, empresaActual.IdEmpresa);
                    ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(modelo.IdImpuesto, false);

                    if (respuesta.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Actualización", "Se ha actualizado el registro del producto con éxito", ZalviDex.Services.Enum.NotificationType.success);
                    }
                    else
                    {
                        TempData["notification"] = alertController.Alerts("Actualización", "Se ha producido un error al actualizar el registro de producto.<br>" + respuesta.Mensaje, ZalviDex.Services.Enum.NotificationType.error);
                    }
                    ModelState.Clear();
                    Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                    return PartialView("Editar", modelo);
                }
                catch (Exception ex)
                {
                    // The notification is stored before the exception is rethrown, so it remains
                    // in TempData for the next request that reads it.
                    TempData["notification"] = alertController.Alerts("Actualización", "Se ha producido un error al actualizar el registro de producto.<br>" + ex.Message.ToString(), ZalviDex.Services.Enum.NotificationType.error);
                    throw;
                }
            }
            else
            {
                // Invalid input skips the service entirely. The dropdowns are rebuilt from the
                // posted ids, and the user is told to complete required fields.
                ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(modelo.IdTipoArticulo);
                ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(modelo.IdUnidadMedida, empresaActual.IdEmpresa);
                ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(modelo.IdImpuesto, false);
                TempData["notification"] = alertController.Alerts("Actualización", "Llene todos los campos requeridos", ZalviDex.Services.Enum.NotificationType.error);
                ModelState.Clear();
                Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                return PartialView("Editar", modelo);
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long IdProducto)
        {
            try
            {
                Efacturity.Logic.General.ModeloBaseRespuesta respuesta = ClaseProducto.EliminarProducto(IdProducto);
                if (respuesta.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro de producto.", ZalviDex.Services.Enum.NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de producto.<br>" + respuesta.Mensaje, ZalviDex.Services.Enum.NotificationType.error);
                }
                return RedirectToAction("Listar");
            }
            catch (Exception ex)
            {

                // Exceptions from EliminarProducto are shown to the user with their message
                // instead of being rethrown.
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de producto.<br>" + ex.Message.ToString(), ZalviDex.Services.Enum.NotificationType.error);
                return RedirectToAction("Listar");
            }

        }

        /// <summary>
        /// Shows the bulk upload page with an empty model.
        /// </summary>
        public ActionResult CargarProductos()
        {
            ItemArchivoProductoViewModel Model = new ItemArchivoProductoViewModel();
            var User = ClaseProducto.ConsultaUsuario();
            long IdUsuario = User.IdUsuario ?? 0;
            var empresa = _context.Empresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            return View(Model);
        }

        [HttpPost]
        public async Task<ActionResult> CargarProductos(FormCollection fc, HttpPostedFileBase upload)
        {
            ItemArchivoProductoViewModel Model = new ItemArchivoProductoViewModel();
            DateTime fecha_Actual = DateTime.Now;
            bool combosVaciar = false;
            long IdCategoria = 0;
            long IdImpuesto = 0;
            long IdTipoArticulo = 0;
            try
            {
                var User = ClaseProducto.ConsultaUsuario();
                // A user without an id falls back to 0, which then matches no company link.
                long IdUsuario = User.IdUsuario ?? 0;
                // Unlike the other actions, only an active company link and an active company are
                // accepted here.
                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa);
                // A missing file or a zero-length file skips registration and shows the
                // verification message.
                if (upload != null && upload.ContentLength > 0)
                {

                    var respuesta = await ArchivoCarga.RegistrarArchivoAsync(upload, empresa.IdEmpresa, IdUsuario);
                    // The success notice is set once the awaited call returns without throwing.
                    TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente los artículos", ZalviDex.Services.Enum.NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.", ZalviDex.Services.Enum.NotificationType.error);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing company link or company, ends in the same
                // verification message, and nothing is logged.
                TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.", ZalviDex.Services.Enum.NotificationType.error);
            }
            // The dropdown ids are still 0 here, so the combos are built with that value as the
            // selection.
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(IdTipoArticulo);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(IdImpuesto, false);
            return View(Model);
        }

        /// <summary>
        /// Renders the active products of the user's company through the rptMaestroProductos.rdlc
        /// template and returns the output as a download. The extension argument is passed to the
        /// renderer as the format name.
        /// </summary>
        public ActionResult ReporteMaestroProductos(string extension)
        {
            try
            {
                _logger.Info("Inicia el Reporte");
                DsReporte vwMaestroArticulos = new DsReporte();
                LocalReport report = new LocalReport();
                string uRutaReporte = "";
                long IdUsuario = User.Identity.GetUserId<long>();
                var UsuarioXEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // With no active company link the dataset stays empty, but the report is still
                // rendered.
                if (UsuarioXEmpresa != null)
                {
                    var empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdEmpresa == UsuarioXEmpresa.IdEmpresa);
                    List<Producto> listaProducto = _context.Productos.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa).ToList();
                    // The product scope depends on the link. Access to all establishments, or no
                    // establishment set, includes every active product of the company. A positive
                    // establishment id limits the list to that establishment. Otherwise the list
                    // from the line above is kept.
                    if (UsuarioXEmpresa.TodosEstablecimientos == true || UsuarioXEmpresa.IdEstablecimiento == null)
                    {
                        listaProducto = _context.Productos.Where(c => c.Activo && c.IdEmpresa == UsuarioXEmpresa.Empresa.IdEmpresa).ToList();
                    }
                    else
                    {
                        if (UsuarioXEmpresa.IdEstablecimiento > 0)
                        {
                            listaProducto = _context.Productos.Where(c => c.Activo && c.IdEstablecimiento == UsuarioXEmpresa.IdEstablecimiento && c.IdEmpresa == UsuarioXEmpresa.Empresa.IdEmpresa).ToList();
                        }
                    }
                    foreach (var item in listaProducto)
                    {
                        DsReporte.vwMaestroProductoRow vwMaestroProductoRow = vwMaestroArticulos.vwMaestroProducto.NewvwMaestroProductoRow();
                        vwMaestroProductoRow.IdProducto = item.IdProducto;
                        // Missing related records and null text fields become empty strings in the
                        // report row.
                        vwMaestroProductoRow.NombreUnidadMedida = item?.UnidadMedida?.Nombre ?? "";
                        vwMaestroProductoRow.NombreImpuesto = item?.Impuesto?.Nombre ?? "";
                        vwMaestroProductoRow.Codigo = item.Codigo ?? "";
                        vwMaestroProductoRow.Descripcion = item.Descripcion ?? "";
                        vwMaestroProductoRow.Precio = item.Precio;
                        vwMaestroProductoRow.CodigoAuxiliar = item.CodigoAuxiliar ?? "";
                        if (item.IdEstablecimiento != null)
                        {
                            vwMaestroProductoRow.CodigoEstablecimiento = item?.Establecimiento.Codigo ?? "";
                        }
                        else
                        {
                            vwMaestroProductoRow.CodigoEstablecimiento = "";
                        }
                        vwMaestroProductoRow.Nombre = item.Nombre;
                        // A null manual-price flag is reported as "NO", like false.
                        if (item.PrecioManual == true)
                        {
                            vwMaestroProductoRow.PrecioManual = "SI";
                        }
                        else
                        {
                            vwMaestroProductoRow.PrecioManual = "NO";
                        }


                        vwMaestroArticulos.vwMaestroProducto.AddvwMaestroProductoRow(vwMaestroProductoRow);
                    }
                }
                // The template is resolved under ~/Plantillas. If it is absent, the Index view is
                // returned instead of a file.
                uRutaReporte = Path.Combine(Server.MapPath("~/Plantillas"), "rptMaestroProductos.rdlc");
                if (System.IO.File.Exists(uRutaReporte))
                {
                    report.ReportPath = uRutaReporte;
                }
                else
                {
                    return View("Index");
                }

                // The name "DsReporte" is the dataset name this data source is registered under
                // for the template.
                ReportDataSource reportDataSource = new ReportDataSource("DsReporte", vwMaestroArticulos.vwMaestroProducto.ToList());
                report.DataSources.Add(reportDataSource);

                string reportType = extension;
                string mimeType;
                string encoding;
                string fileNameExtension;
                // The requested format is also placed in the device info as OutputFormat.
                string deviceInfo = "<DeviceInfo>" + "  <OutputFormat>" + extension + "</OutputFormat>" + "</DeviceInfo>";
                Warning[] warnings;
                string[] streams;

                // mimeType comes from the renderer, so the response content type follows the
                // rendered format.
                byte[] result = report.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);
                // Only "EXCEL" gives a ".xls" download name; any other value gives ".pdf". For
                // example, "EXCEL" yields "Portafolio Personas.xls".
                if (extension == "EXCEL")
                {
                    extension = ".xls";
                }
                else
                {
                    extension = ".pdf";
                }
                return File(result, mimeType, "Portafolio Personas" + extension);

            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and rethrown, so the caller gets the
                // exception rather than a view.
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }
    }
}
