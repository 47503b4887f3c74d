/*
 * Serves the MVC pages for listing, creating, editing and deleting units of measure for a company.
 * Reads, edits and deletes go through UnidadMedidaClient, while creation writes straight to the
 * data context. Each POST action stores an alert in TempData under "notification" so that it
 * survives the redirect to Listar. The Editar POST is the exception: on failure it rethrows
 * instead of redirecting.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Services.Enum;
using Efacturity.Logic.UnidadMedida;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class UnidadMedidaController : Controller
    {
        #region Atributos y Constructores

        NLog.Logger _logger = NLog.LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// One data context per controller instance, used by Listar for the user lookup and by the
        /// Registrar POST for the insert.
        /// </summary>
        private readonly MelroraData.Context _context = new MelroraData.Context();
        public UnidadMedidaController()
        {
            _context = new MelroraData.Context();
        }
        AlertController alertController = new AlertController();
        UnidadMedidaClient ClaseUnidadMedida = new UnidadMedidaClient();

        #endregion

        #region Unidad Medida
        public ActionResult Listar(long? IdProducto)
        {
            ListarUnidadesMedidaViewModel modelo = new ListarUnidadesMedidaViewModel();
            var resultado = ClaseUnidadMedida.ConsultaUsuario();
            // Takes the first company mapping for the current user. With no mapping, an empty
            // UsuariosxEmpresa is used, so the list is requested with that new instance's default
            // IdEmpresa rather than failing on null.
            UsuariosxEmpresa UsuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.IdUsuario == resultado.IdUsuario).FirstOrDefault() ?? new UsuariosxEmpresa();
            modelo = ClaseUnidadMedida.ListarUnidadesMedidaEmpresa(UsuarioEmpresa.IdEmpresa);
            return View(modelo);
        }

        public ActionResult Registrar()
        {
            ItemUnidadMedidaViewModel modelo = new ItemUnidadMedidaViewModel();
            // The company comes from the client's GetIdEmpresa here, not from the user-to-company
            // lookup that Listar performs.
            var consultaEmpresa = ClaseUnidadMedida.GetIdEmpresa();
            modelo.IdEmpresa = consultaEmpresa;
            return PartialView("Registrar", modelo);
        }

        [HttpPost]
        public ActionResult Registrar(ItemUnidadMedidaViewModel modelo)
        {
            try
            {
                var consultaEmpresa = ClaseUnidadMedida.GetIdEmpresa();
                var consultaUsuario = ClaseUnidadMedida.GetIdUsuario();
                var Mensajes = "";
                var Exite = false;

                if (Exite == true)
                {
                    TempData["notification"] = alertController.Alerts("Unidad de Medida - Registro", Mensajes, NotificationType.error);
                }
                else
                {
                    // New units are stored as active, with creator "SYSTEM" and the server's local
                    // time as the creation date. The company is taken from GetIdEmpresa, not from
                    // any IdEmpresa posted in the model.
                    UnidadMedida unidadMedida = new UnidadMedida();

                    unidadMedida.IdEmpresa = consultaEmpresa;
                    unidadMedida.Codigo = modelo.Codigo;
                    unidadMedida.Nombre = modelo.Nombre;
                    unidadMedida.Activo = true;
                    unidadMedida.UsuarioCreacion = "SYSTEM";
                    unidadMedida.FechaCreacion = DateTime.Now;

                    _context.UnidadMedidas.Add(unidadMedida);
                    _context.SaveChanges();
                    Mensajes = "Se registro una nueva Información Adicional, de manera exitosa";
                    TempData["notification"] = alertController.Alerts("InformacionAdicional - Registro", Mensajes, NotificationType.success);
                }
            }
            catch (Exception)
            {
                // Any failure, including one from SaveChanges, is reduced to a generic error
                // alert, and the action still redirects to Listar.
                TempData["notification"] = alertController.Alerts("InformacionAdicional - Registro", "Ocurrió un error inesperado", NotificationType.error);

            }
            return RedirectToAction("Listar");
        }

        public ActionResult Editar(long IdUnidadMedida)
        {
            ItemUnidadMedidaViewModel modelo = new ItemUnidadMedidaViewModel();
            // The client builds the populated view model for the given id, replacing the empty
            // instance created on the line above.
            modelo = ClaseUnidadMedida.EditarUnidadMedida(IdUnidadMedida);
            return PartialView("Editar", modelo);
        }

        [HttpPost]
        public ActionResult Editar(ItemUnidadMedidaViewModel modelo)
        {
            try
            {
                // The client's return value is not inspected; the update counts as successful
                // unless the call throws.
                var resultado = ClaseUnidadMedida.GuardarEditarUnidadMedidaEmpresa(modelo);
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha actualizado el registro de la unidad de medida con éxito", NotificationType.success);

            }
            catch (Exception ex)
            {

                // The exception message is appended after an HTML line break, so the alert text is
                // meant to render as markup.
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha producido un error al actualizar el registro de la unidad de medida." + "<br>" + ex.Message.ToString(), NotificationType.error);
                // Rethrowing lets the exception propagate, so the redirect below runs only when
                // the update succeeds.
                throw;
            }
            return RedirectToAction("Listar");
        }

        /// <summary>
        /// Deletion accepts only a POST with a valid anti-forgery token. Both the success and
        /// failure paths set an alert and redirect to Listar.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long IdUnidadMedida)
        {
            try
            {
                var resultado = ClaseUnidadMedida.EliminarUnidadMedida(IdUnidadMedida);
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro.", NotificationType.success);
                return RedirectToAction("Listar");

            }
            catch (Exception ex)
            {

                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de." + "<br>" + ex.Message.ToString(), NotificationType.error);
                return RedirectToAction("Listar");
            }

        }
        #endregion Unidad Medida
    }
}
