/*
 * Manages company records and, for the current company, its establishments and points of sale
 * through MVC actions. Company create, edit and soft delete use the data context directly.
 * Establishment and point-of-sale operations go through the ConfiguracionesUsuariosClient field.
 * Most write actions take the user name from Session["_UserName"] for the audit fields and queue
 * an alert in TempData["notification"] through AlertController. The JSON and partial-view actions
 * for establishments and points of sale also add a RedirectSuccess response header that holds the
 * matching list URL.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaMVC.Views.Helpers;
using ZalviDex.Clases;
using ZalviDex.Services;
using Efacturity.Logic.Usuarios;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class EmpresasController : Controller
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Data context queried directly for Empresas, TipoDocumentos and UsuariosxEmpresas. The
        /// constructor assigns a new instance again, so each controller instance works with its own
        /// context.
        /// </summary>
        private ApoloData.Context _context = new ApoloData.Context();
        /// <summary>
        /// Client that handles every establishment and point-of-sale read and write here, including
        /// the logo folder path that callers pass in.
        /// </summary>
        private ConfiguracionesUsuariosClient Configuraciones = new ConfiguracionesUsuariosClient();
        /// <summary>
        /// Builds the establishment drop-down lists stored in ViewBag.IdEstablecimiento for the
        /// point-of-sale forms.
        /// </summary>
        private readonly ClassCombos classCombos = new ClassCombos();
        /// <summary>
        /// Produces the alert payloads stored in TempData["notification"].
        /// </summary>
        AlertController alertController = new AlertController();

        public EmpresasController()
        {
            this._context = new ApoloData.Context();
        }
        public ActionResult Registrar()
        {
            ItemEmpresaViewModel modelo = new ItemEmpresaViewModel();
            return View(modelo);
        }
        [HttpPost]
        public ActionResult Registrar(ItemEmpresaViewModel modelo)
        {
            try
            {
                string UserName = null;

                // With no session user, the audit fields are stored as null and the action does
                // not fail.
                if (Session["_UserName"] != null)
                {
                    UserName = Session["_UserName"].ToString();
                }

                // A new company always starts active and takes only the SRI environment from the
                // form.
                Empresa empresa = new Empresa();
                empresa.Activo = true;
                empresa.UsuarioCreacion = UserName;
                empresa.FechaCreacion = DateTime.Now;
                empresa.AmbienteSRI = modelo.AmbienteSRI;
                _context.Empresas.Add(empresa);
                // Saved first so that the key assigned on save can be read for the document type
                // created next.
                _context.SaveChanges();
                // Each new company gets one active document type with DocumentoSri set to false
                // and a sequence starting at 1, linked through the IdEmpresa that was just saved.
                _context.TipoDocumentos.Add(new TipoDocumento { Activo = true, IdEmpresa = empresa.IdEmpresa, Nombre = "Orden de facturación", DocumentoSri = false, SecuenciaDocumento = 1, FechaCreacion = DateTime.Now, UsuarioCreacion = UserName });
                _context.SaveChanges();

                TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado la Empresa con éxito", Services.Enum.NotificationType.success);

            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar la Empresa." + "<br>" + ex.Message.ToString(), Services.Enum.NotificationType.error);
                // Rethrows after queueing the error alert, so the redirect below runs only on
                // success.
                throw;
            }

            return RedirectToAction("ListarEstablecimiento");

        }
        public ActionResult Editar(long IdEmpresa)
        {
            // Only active companies match. The view model carries just the id and the SRI
            // environment.
            var empresa = _context.Empresas.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).FirstOrDefault();
            ItemEmpresaViewModel modelo = new ItemEmpresaViewModel();
            modelo.IdEmpresa = empresa.IdEmpresa;
            modelo.AmbienteSRI = empresa.AmbienteSRI;
            return View(modelo);
        }
        [HttpPost]
        public ActionResult Editar(ItemEmpresaViewModel modelo)
        {
            try
            {
                string UserName = null;

                if (Session["_UserName"] != null)
                {
                    UserName = Session["_UserName"].ToString();
                }

                // Uses the same active-only lookup as the GET. The entity is tracked, so setting
                // its properties and then calling SaveChanges writes the update.
                var empresa = _context.Empresas.Where(c => c.Activo == true && c.IdEmpresa == modelo.IdEmpresa).FirstOrDefault();

                empresa.Activo = true;
                empresa.UsuarioModificacion = UserName;
                empresa.FechaModificacion = DateTime.Now;
                empresa.AmbienteSRI = modelo.AmbienteSRI;

                _context.SaveChanges();

                TempData["notification"] = alertController.Alerts("Actualización", "Se ha actualizado el registro de empresa con éxito", Services.Enum.NotificationType.success);

            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha producido un error al actualizar el registro de producto." + "<br>" + ex.Message.ToString(), Services.Enum.NotificationType.error);
                throw;
            }

            return RedirectToAction("ListarEstablecimiento");
        }
        public ActionResult Eliminar(long IdEmpresa)
        {
            try
            {
                string UserName = null;

                if (Session["_UserName"] != null)
                {
                    UserName = Session["_UserName"].ToString();
                }
                // Find looks up the company by primary key alone, with no Activo filter.
                var empresa = _context.Empresas.Find(IdEmpresa);
                // Soft delete: the row stays in place and is marked inactive, with the deletion
                // date and user filled in.
                empresa.Activo = false;
                empresa.FechaEliminacion = DateTime.Now;
                empresa.UsuarioEliminacion = UserName;
                _context.SaveChanges();
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro de empresa.", Services.Enum.NotificationType.success);

                return RedirectToAction("ListarEstablecimiento");
            }
            catch (Exception ex)
            {
                // Errors are not rethrown here. Both outcomes redirect to the establishment list,
                // and only the alert differs.
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de empresa." + "<br>" + ex.Message.ToString(), Services.Enum.NotificationType.error);
                return RedirectToAction("ListarEstablecimiento");
            }
        }
        public ActionResult ListarEstablecimiento()
        {
            ListarEstablecimientoViewModel model = new ListarEstablecimientoViewModel();
            model = Configuraciones.ListarEstablecimiento();
            #region
            // Each establishment returned by the client takes its user name from the first active
            // UsuariosxEmpresas row for that establishment. Establishments with no such row keep
            // whatever NombreUsuario the client returned.
            foreach (var item in model.Establecimiento)
            {
                var usuariosEmpr = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdEstablecimiento==item.IdEstablecimiento).FirstOrDefault();
                if (usuariosEmpr != null)
                {
                    var idUsuario = usuariosEmpr.IdUsuario;
                    item.NombreUsuario = RazorIdentityHelper.GetUserNameById(idUsuario);
                }
            }

            #endregion


            return View(model);
        }
        public ActionResult RegistrarEstablecimiento()
        {
            ItemEstablecimientoViewModel modelo = new ItemEstablecimientoViewModel();
            return View("RegistrarEstablecimiento", modelo);
        }
        [HttpPost]
        public async Task<JsonResult> ImagenesInspeccionAsync(long Id, List<HttpPostedFileBase> Archivos)
        {
            try
            {
                // Only the first uploaded file is used as the logo, and Archivos[0] is read
                // directly. The Id names the establishment that receives the file.
                ItemEstablecimientoViewModel modelo = new ItemEstablecimientoViewModel { IdEstablecimiento = Id,  ArchivoLogo = Archivos[0] };
                // MapPath turns the site-relative folder into a physical server path, which is
                // passed to the client together with the model.
                string server = Server.MapPath("/LogosEstablecimientos/");

                var establecimiento = Configuraciones.RegistraEstablecimientoforImagen(modelo, server);
                // Returns the client's result for the establishment, serialized as JSON.
                return Json(establecimiento);
                
            }
            catch (Exception)
            {
                throw;
            }


        }

        [HttpPost]
        public JsonResult RegistrarEstablecimiento(ItemEstablecimientoViewModel modelo)

        {
            try
            {
                // Establishment codes must have exactly three characters: "001" passes, while "01"
                // or "0001" fail. A null Codigo throws and ends in the catch below.
                if (modelo.Codigo.Length == 3)
                {
                    string server = Server.MapPath("/LogosEstablecimientos/");

                    var establecimiento = Configuraciones.RegistraEstablecimientov2(modelo, server);

                    TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado correctamente el establecimiento", Services.Enum.NotificationType.success);

                    ModelState.Clear();
                    // The same header is also set on the failure and exception paths, so every
                    // outcome points the caller at the list URL.
                    Response.Headers.Add("RedirectSuccess", Url.Action("ListarEstablecimiento"));
                    return Json(establecimiento);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro", "El número de caracteres del código debe de ser igual a 3.", Services.Enum.NotificationType.error);
                    ModelState.Clear();
                    Response.Headers.Add("RedirectSuccess", Url.Action("ListarEstablecimiento"));
                    // Returns the number 500 as the JSON body. This does not set the HTTP status
                    // code.
                    return Json(500);

                }

            }
            catch (Exception ex)
            {
                // The exception path falls through to the shared tail below, which also answers
                // Json(500).
                TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el establecimiento." + ex.Message.ToString(), Services.Enum.NotificationType.error);

            }
            ModelState.Clear();
            Response.Headers.Add("RedirectSuccess", Url.Action("ListarEstablecimiento"));
            return Json(500);
        }

        /// <summary>
        /// Returns the loaded establishment as JSON. AllowGet is needed for a JsonResult to answer
        /// a GET request.
        /// </summary>
        public JsonResult EditarEstablecimiento(long IdEstablecimiento)
        {
            ItemEstablecimientoViewModel modelo = new ItemEstablecimientoViewModel();
            modelo = Configuraciones.CargarEstablecimiento(IdEstablecimiento);
            return Json(modelo, JsonRequestBehavior.AllowGet);
        }
        [HttpPost]
        public JsonResult EditarEstablecimiento(ItemEstablecimientoViewModel modelo)
        {
            try
            {
                string server = Server.MapPath("/LogosEstablecimientos/");

                // The response echoes the posted model rather than the client's return value, both
                // on success and after an exception.
                var editar = Configuraciones.EditarEstablecimiento(modelo, server);
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha actualizado el registro del establecimiento con éxito", Services.Enum.NotificationType.success);
                ModelState.Clear();
                Response.Headers.Add("RedirectSuccess", Url.Action("ListarEstablecimiento"));
                return Json(modelo);
            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha producido un error al actualizar el registro del establecimiento." + "<br>" + ex.Message.ToString(), Services.Enum.NotificationType.error);
            }
            ModelState.Clear();
            Response.Headers.Add("RedirectSuccess", Url.Action("ListarEstablecimiento"));
            return Json(modelo);
        }

        /// <summary>
        /// Requires a valid anti-forgery token with the POST.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EliminarEstablecimiento(long IdEstablecimiento)
        {
            try
            {
                var eliminar = Configuraciones.EliminarEstablecimiento(IdEstablecimiento);
                // Both outcomes write to TempData["MensajeExito"] instead of the notification
                // alert, and both redirect to the establishment list.
                TempData["MensajeExito"] = "Se elimino correctamente el Establecimiento.";
                return RedirectToAction("ListarEstablecimiento");
            }
            catch (Exception)
            {
                TempData["MensajeExito"] = "Error al eliminar el Establecimiento.";
                return RedirectToAction("ListarEstablecimiento");
            }
        }


        public ActionResult ListarPuntoVenta()
        {
            ListarPuntoVentaViewModel model = new ListarPuntoVentaViewModel();
            // The point-of-sale list comes from the client and is passed to the view unchanged.
            model = Configuraciones.ListarPuntoVenta();
            return View(model);
        }
        public ActionResult RegistrarPuntoVenta()
        {
            ItemPuntoVentaViewModel modelo = new ItemPuntoVentaViewModel();
            // The company comes from the client's RetornarEmprsa, not from the request. The
            // establishment drop-down is limited to that company.
            var IdEmp = Configuraciones.RetornarEmprsa();
            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(null, IdEmp, null);
            modelo.IdEmpresa = IdEmp;
            return PartialView("RegistrarPuntoVenta", modelo);
        }
        [HttpPost]
        public ActionResult RegistrarPuntoVenta(ItemPuntoVentaViewModel modelo)
        {
            try
            {
                // Rebuilt before the code check so that every returned partial view has the
                // establishment drop-down filled.
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(null, modelo.IdEmpresa, null);
                // Applies the same three-character rule as establishment codes, for example "002".
                if (modelo.CodigoPv.Length == 3)
                {
                    var registrar = Configuraciones.RegistraPruntoVenta(modelo);
                    ModelState.Clear();
                    Response.Headers.Add("RedirectSuccess", Url.Action("ListarPuntoVenta"));

                    TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado correctamente el punto de emisión", Services.Enum.NotificationType.success);

                    // Success and failure both re-render the same partial with the posted model
                    // and set the same header. Only the queued alert differs between them.
                    return PartialView("RegistrarPuntoVenta", modelo);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro", "El número de caracteres del código debe de ser igual a 3.", Services.Enum.NotificationType.error);

                    ModelState.Clear();
                    Response.Headers.Add("RedirectSuccess", Url.Action("ListarPuntoVenta"));
                    return PartialView("RegistrarPuntoVenta", modelo);

                }
            }
            catch (Exception)
            {
                // Errors are recorded only in TempData["MensajeError"], and the action falls
                // through to the same partial result.
                TempData["MensajeError"] = "Error al Registrar el punto de venta.";
            }
            ModelState.Clear();
            Response.Headers.Add("RedirectSuccess", Url.Action("ListarPuntoVenta"));
            return PartialView("RegistrarPuntoVenta", modelo);
        }
        public ActionResult EditarPuntoVenta(long IdPuntoVenta)
        {
            ItemPuntoVentaViewModel modelo = new ItemPuntoVentaViewModel();
            modelo = Configuraciones.CargarPuntoVenta(IdPuntoVenta);
            // The drop-down uses the company from RetornarEmprsa, not the IdEmpresa of the loaded
            // point of sale.
            var IdEmp = Configuraciones.RetornarEmprsa();

            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(null, IdEmp, null);
            return View(modelo);
        }
        [HttpPost]
        public ActionResult EditarPuntoVenta(ItemPuntoVentaViewModel modelo)
        {
            try
            {
                var editar = Configuraciones.EditarPuntoVenta(modelo);
                return RedirectToAction("ListarPuntoVenta");
            }
            catch (Exception)
            {
                TempData["MensajeError"] = "Error al editar el punto de emisión.";
                // After queueing the message, the exception is rethrown, so the redirect is never
                // reached on failure.
                throw;
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EliminarPuntoVenta(long IdPuntoVenta)
        {
            try
            {
                // Follows the establishment delete: MensajeExito is set in both outcomes, followed
                // by a redirect to the point-of-sale list.
                var eliminar = Configuraciones.EliminarPuntoVenta(IdPuntoVenta);
                TempData["MensajeExito"] = "Se elimino correctamente el Establecimiento.";
                return RedirectToAction("ListarPuntoVenta");
            }
            catch (Exception)
            {
                TempData["MensajeExito"] = "Error al eliminar el Establecimiento.";
                return RedirectToAction("ListarPuntoVenta");
            }
        }
    }
}
