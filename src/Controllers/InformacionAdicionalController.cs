/*
 * Manages, per company and per document type, a set of up to ten names for additional-information
 * fields. Listing, loading for edit, saving edits and deleting are delegated to an
 * InformacionAdicionalClient, while the POST Registrar action queries and saves through the
 * Context directly. It either inserts a new active record or updates the existing one for the same
 * company and document type. Every POST action except a failing Editar redirects to Listar, and
 * the outcome is passed along in TempData["notification"] as an alert built by AlertController.
 * The form partials get their document-type dropdown from ClassCombos through
 * ViewBag.IdTipoDocumento.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using MelroraData;
using ZalviDex.Services.Enum;
using Base.Infraestructure;
using Efacturity.Logic.General;

namespace ZalviDex.Controllers
{
    public class InformacionAdicionalController : Controller
    {
        /// <summary>
        /// Created in the constructor, one per controller instance; among the actions shown, only
        /// POST Registrar reads or writes through it.
        /// </summary>
        private Context _context;
        private readonly NLog.Logger _logger = NLog.LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Supplies the current company and user ids, and performs the list, load, save-edit and
        /// delete operations for the other actions.
        /// </summary>
        Efacturity.Logic.InformacionAdicional.InformacionAdicionalClient ClaseInformacionAdicional = new Efacturity.Logic.InformacionAdicional.InformacionAdicionalClient();
        AlertController alertController = new AlertController();
        ClassCombos classCombos = new ClassCombos();
        public InformacionAdicionalController()
        {
            _context = new Context();
        }

        /// <summary>
        /// The view model comes entirely from the client; the instance created on the first line is
        /// replaced by the client's result.
        /// </summary>
        public ActionResult Listar()
        {
            ListarCamposAdicionalesViewModel modelo = new ListarCamposAdicionalesViewModel();
            modelo = ClaseInformacionAdicional.ListarCamposInformacionAdicional();
            return View(modelo);
        }

        /// <summary>
        /// Returns the Registrar partial with an empty model; the document-type combo is built here
        /// without an argument, whereas Editar passes 2.
        /// </summary>
        public ActionResult Registrar()
        {
            ItemCamposAdicionalesViewModel modelo = new ItemCamposAdicionalesViewModel();
            long IdEmpresa = ClaseInformacionAdicional.GetIdEmpresa();
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoFacturaSRI();
            return PartialView("Registrar", modelo);
        }

        /// <summary>
        /// Works as an insert-or-update keyed on company and document type, so posting a type that
        /// already has an active record edits that record instead of adding a second one.
        /// </summary>
        [HttpPost]
        public ActionResult Registrar(ItemCamposAdicionalesViewModel modelo)
        {
            try
            {
                long IdEmpresa = ClaseInformacionAdicional.GetIdEmpresa();
                long IdUsuario = ClaseInformacionAdicional.GetIdUsuario();
                string vMensage = "";
                bool vError = false;
                // The only validation is that a document type was chosen; with IdTipoDocumento 0,
                // nothing is saved, an error alert is queued and the action still redirects to
                // Listar.
                if (modelo.IdTipoDocumento == 0)
                {
                    vMensage = "Tipo de Documento, es un campo requerido";
                    vError = true;
                }
                if (vError)
                {
                    TempData["notification"] = alertController.Alerts("Secuencia - Registro", vMensage, NotificationType.error);
                }
                else
                {
                    // The key is Activo, IdEmpresa and IdTipoDocumento; because inactive rows are
                    // ignored, a type whose only record is inactive gets a new record.
                    var CamposInformacionAdicional = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdTipoDocumento == modelo.IdTipoDocumento);
                    if (CamposInformacionAdicional == null)
                    {
                        CamposInformacionAdicional vCampos = new CamposInformacionAdicional();
                        vCampos.IdEmpresa = IdEmpresa;
                        vCampos.IdTipoDocumento = modelo.IdTipoDocumento;
                        // Each of the ten names is copied only if it is non-null and non-blank
                        // after trimming; for example, "  Lote " is stored as "Lote", while "   "
                        // leaves that property unset on the new record.
                        if (modelo.NombreInformacionAdicional_1 != null && modelo.NombreInformacionAdicional_1.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_1 = modelo.NombreInformacionAdicional_1.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_2 != null && modelo.NombreInformacionAdicional_2.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_2 = modelo.NombreInformacionAdicional_2.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_3 != null && modelo.NombreInformacionAdicional_3.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_3 = modelo.NombreInformacionAdicional_3.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_4 != null && modelo.NombreInformacionAdicional_4.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_4 = modelo.NombreInformacionAdicional_4.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_5 != null && modelo.NombreInformacionAdicional_5.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_5 = modelo.NombreInformacionAdicional_5.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_6 != null && modelo.NombreInformacionAdicional_6.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_6 = modelo.NombreInformacionAdicional_6.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_7 != null && modelo.NombreInformacionAdicional_7.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_7 = modelo.NombreInformacionAdicional_7.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_8 != null && modelo.NombreInformacionAdicional_8.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_8 = modelo.NombreInformacionAdicional_8.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_9 != null && modelo.NombreInformacionAdicional_9.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_9 = modelo.NombreInformacionAdicional_9.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_10 != null && modelo.NombreInformacionAdicional_10.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_10 = modelo.NombreInformacionAdicional_10.Trim();
                        }
                        vCampos.Activo = true;
                        // The creation audit user is the literal "SYSTEM"; the creation time is
                        // local server time.
                        vCampos.UsuarioCreacion = "SYSTEM";
                        vCampos.FechaCreacion = DateTime.Now;
                        // The new entity must be added to the set before SaveChanges for the
                        // insert to be written.
                        _context.CamposInformacionAdicionals.Add(vCampos);
                        _context.SaveChanges();
                        vMensage = "Se registro una nueva Información Adicional, de manera exitosa";
                    }
                    else
                    {
                        // This entity came from the same _context query, so changing its
                        // properties and calling SaveChanges updates it without any Add.
                        CamposInformacionAdicional vCampos = CamposInformacionAdicional;
                        // Assigning the same IdTipoDocumento the record was found by leaves the
                        // lookup key unchanged.
                        vCampos.IdTipoDocumento = modelo.IdTipoDocumento;
                        // In the update path, a blank or null input keeps the stored name, so a
                        // name cannot be cleared from this form; only non-blank values overwrite.
                        if (modelo.NombreInformacionAdicional_1 != null && modelo.NombreInformacionAdicional_1.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_1 = modelo.NombreInformacionAdicional_1.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_2 != null && modelo.NombreInformacionAdicional_2.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_2 = modelo.NombreInformacionAdicional_2.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_3 != null && modelo.NombreInformacionAdicional_3.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_3 = modelo.NombreInformacionAdicional_3.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_4 != null && modelo.NombreInformacionAdicional_4.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_4 = modelo.NombreInformacionAdicional_4.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_5 != null && modelo.NombreInformacionAdicional_5.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_5 = modelo.NombreInformacionAdicional_5.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_6 != null && modelo.NombreInformacionAdicional_6.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_6 = modelo.NombreInformacionAdicional_6.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_7 != null && modelo.NombreInformacionAdicional_7.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_7 = modelo.NombreInformacionAdicional_7.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_8 != null && modelo.NombreInformacionAdicional_8.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_8 = modelo.NombreInformacionAdicional_8.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_9 != null && modelo.NombreInformacionAdicional_9.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_9 = modelo.NombreInformacionAdicional_9.Trim();
                        }
                        if (modelo.NombreInformacionAdicional_10 != null && modelo.NombreInformacionAdicional_10.Trim() != "")
                        {
                            vCampos.NombreInformacionAdicional_10 = modelo.NombreInformacionAdicional_10.Trim();
                        }
                        // The record was found with Activo true, so this reassignment keeps it
                        // active; modification audit fields get "SYSTEM" and the local time.
                        vCampos.Activo = true;
                        vCampos.UsuarioModificacion = "SYSTEM";
                        vCampos.FechaModificacion = DateTime.Now;
                        vMensage = "Se edito la la Información Adicional, de manera exitosa";
                        _context.SaveChanges();
                    }
                    // Runs only after SaveChanges returned in either branch, so the success alert
                    // is queued only when the write did not throw.
                    TempData["notification"] = alertController.Alerts("InformacionAdicional - Registro", vMensage, NotificationType.success);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try, including one from SaveChanges, is turned into a
                // generic error alert, and the action still redirects to Listar.
                TempData["notification"] = alertController.Alerts("InformacionAdicional - Registro", "Ocurrió un error inesperado", NotificationType.error);
            }
            return RedirectToAction("Listar");
        }

        /// <summary>
        /// Loads the existing record through the client by its id and returns the Editar partial;
        /// the combo call passes 2, unlike Registrar.
        /// </summary>
        public ActionResult Editar(long IdCamposInformacionAdicional)
        {
            ItemCamposAdicionalesViewModel modelo = new ItemCamposAdicionalesViewModel();
            modelo = ClaseInformacionAdicional.EditarCamposInformacionAdicional(IdCamposInformacionAdicional);
            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoFacturaSRI(2);
            return PartialView("Editar", modelo);
        }

        [HttpPost]
        public ActionResult Editar(ItemCamposAdicionalesViewModel modelo)
        {
            try
            {
                // The returned model is not inspected, so success is judged only by the absence of
                // an exception.
                ItemCamposAdicionalesViewModel response = ClaseInformacionAdicional.GuardarEditarCamposInformacionAdicional(modelo);
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha actualizado el registro del producto con éxito", NotificationType.success);
            }
            catch (Exception ex)
            {
                // The alert includes the exception message, and then the exception is rethrown, so
                // this path does not reach the redirect to Listar.
                TempData["notification"] = alertController.Alerts("Actualización", "Se ha producido un error al actualizar el registro de producto.<br>" + ex.Message.ToString(), NotificationType.error);
                throw;
            }
            return RedirectToAction("Listar");
        }

        /// <summary>
        /// Requires a valid anti-forgery token in the POST before deleting by id through the
        /// client.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long IdCamposInformacionAdicional)
        {
            try
            {
                // The response object is not checked; the success alert depends only on the call
                // not throwing.
                ModeloBaseRespuesta response = ClaseInformacionAdicional.EliminarInfoAdicional(IdCamposInformacionAdicional);
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro.", NotificationType.success);
                return RedirectToAction("Listar");
            }
            catch (Exception ex)
            {
                // Both branches redirect to Listar, so a failed delete shows the exception message
                // on the list page instead of propagating.
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de.<br>" + ex.Message.ToString(), NotificationType.error);
                return RedirectToAction("Listar");
            }
        }
    }
}
