/*
 * Manages per-company document numbering records: listing them, soft-deleting one, reading the
 * current counter for a document type at an establishment and point of sale, and creating or
 * updating a counter from a form. Every query is scoped to the company id that
 * NumeracionClass.GetIdEmpresa returns, and all writes go through the controller's shared data
 * context. The POST actions report outcomes as TempData notifications built by an AlertController
 * and then redirect to Listar. A document type named "Proforma" is keyed per company only, while
 * other types are also keyed by establishment and point of sale.
 */
using AgricolaData;
using AgricolaData.Entities;
using ZalviDex.Clases;
using System;
using System.Linq;
using System.Web.Mvc;
using System.Collections.Generic;
using AgricolaData.ViewModel;
using MelroraData;
using NLog;
using Base.Infraestructure.Data.Repositories;
using ZalviDex.Services.Enum;
using System.Data;
using Efacturity.Logic.NumeracionDocumento;

namespace ZalviDex.Controllers
{
    public class NumeracionDocumentosController : Controller
    {
        private NLog.Logger _logger = LogManager.GetLogger("AppDomainLog");
        private Context _context = new Context();
        private ClassCombos classCombos = new ClassCombos();
        /// <summary>
        /// Supplies the current company and user ids and the list model used by the actions below.
        /// </summary>
        private NumeracionDocumentosClient NumeracionClass = new NumeracionDocumentosClient();
        /// <summary>
        /// Called directly to build the notification payloads stored in TempData.
        /// </summary>
        private AlertController alertController = new AlertController();

        public NumeracionDocumentosController()
        {
            _context = new Context();
        }

        public ActionResult Listar()
        {
            ListarNumeracionDocumentosViewModel modelo = new ListarNumeracionDocumentosViewModel();
            // The empty model built above is replaced by the one ListarSecuencia returns.
            modelo = NumeracionClass.ListarSecuencia();
            return View(modelo);
        }

        /// <summary>
        /// Soft delete: the row is kept but marked inactive, with the deletion time and the session
        /// user name, which stays null if the session has none. The lookup also requires the
        /// current company, so another company's id matches nothing. Any exception during lookup,
        /// update or save becomes an error notification carrying the exception message, and both
        /// paths redirect to Listar.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long IdSecuenciaDocumento)
        {
            try
            {
                string UserName = null;
                if (Session["_UserName"] != null)
                    UserName = Session["_UserName"].ToString();

                long IdEmpresa = NumeracionClass.GetIdEmpresa();
                var ObjDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.IdSecuenciaDocumento == IdSecuenciaDocumento && c.IdEmpresa == IdEmpresa);
                ObjDocumento.Activo = false;
                ObjDocumento.FechaEliminacion = DateTime.Now;
                ObjDocumento.UsuarioEliminacion = UserName;
                _context.SaveChanges();
                // TempData keeps the notification across the redirect so the list view can show
                // it.
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro de la secuencia.", Services.Enum.NotificationType.success);
                return RedirectToAction("Listar");

            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de la secuencia.<br>" + ex.Message.ToString(), Services.Enum.NotificationType.error);
                return RedirectToAction("Listar");
            }
        }

        /// <summary>
        /// Returns, as JSON readable by GET, the stored counter and record id of the first active
        /// sequence matching company, document type (ID), establishment and point of sale. When
        /// nothing matches, both values are 0; for example, an unregistered type yields Secuencia 0
        /// and IdDocumentosSimplexDomus 0.
        /// </summary>
        public JsonResult GeSecuencia(long? ID = null
            , long? IdEstablecimiento = null
            , long? IdPuntoVenta = null)
        {
            DetalleSaldosViewModel _modelo = new DetalleSaldosViewModel();
            long IdEmpresa = NumeracionClass.GetIdEmpresa();
            var modelo = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdEstablecimiento == IdEstablecimiento && c.IdPuntoVenta == IdPuntoVenta && c.IdTipoDocumento == ID);
            long NuevoNumeroDocumento = 0;

            NuevoNumeroDocumento = modelo?.SecuenciaDocumento ?? 0;
            _modelo.Secuencia = NuevoNumeroDocumento;
            _modelo.IdDocumentosSimplexDomus = modelo?.IdSecuenciaDocumento ?? 0;

            return Json(_modelo, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Renders the entry form as a partial view. The ViewBag keys match the model's id
        /// properties, and the establishment combo receives the current company id.
        /// </summary>
        public ActionResult Registrar()
        {
            ItemNumeracionDocumentoVIewModel modelo = new ItemNumeracionDocumentoVIewModel();
            long IdEmpresa = NumeracionClass.GetIdEmpresa();

            ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(null, IdEmpresa, null);
            ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(null, null);

            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumento(null);

            return PartialView("Registrar", modelo);
        }

        /// <summary>
        /// Creates or updates one sequence record from the form. Validation stops at the first
        /// failing rule and reports only that message. Establishment and point of sale are required
        /// unless the chosen type is the active "Proforma" type. For example, a non-Proforma form
        /// with IdEstablecimiento 0 fails on establishment even if the type is also 0. Unexpected
        /// exceptions yield a generic error notification without detail, and every path redirects
        /// to Listar.
        /// </summary>
        [HttpPost]
        public ActionResult Registrar(ItemNumeracionDocumentoVIewModel modelo)
        {
            try
            {
                long IdEmpresa = NumeracionClass.GetIdEmpresa();
                long IdUsuario = NumeracionClass.GetIdUsuario();
                string msj = "";
                bool Error = false;
                // The Proforma type is looked up by its active name on each post. Its id decides
                // both the validation and which key identifies the sequence.
                var Proforma = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma");
                if (modelo.IdEstablecimiento == 0 && Proforma.IdTipoDocumento != modelo.IdTipoDocumento)
                {
                    msj = "Establecimiento, es un campo requerido";
                    Error = true;
                }
                else if (modelo.IdPuntoVenta == 0 && Proforma.IdTipoDocumento != modelo.IdTipoDocumento)
                {
                    msj = "Punto de Venta, es un campo requerido";
                    Error = true;
                }
                else if (modelo.IdTipoDocumento == 0)
                {
                    msj = "Tipo de Documento, es un campo requerido";
                    Error = true;
                }
                if (!Error)
                {
                    // Proforma sequences are unique per company and type, whatever establishment
                    // or point of sale the form sends.
                    if (Proforma.IdTipoDocumento == modelo.IdTipoDocumento)
                    {
                        var SecuenciaDocumen = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == modelo.IdTipoDocumento && c.IdEmpresa == IdEmpresa);
                        if (SecuenciaDocumen == null)
                        {
                            var Usuario = _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                            Establecimiento objEstablecimiento = new AgricolaData.Entities.Establecimiento();
                            // Without an establishment id the newly constructed entity stays in
                            // place, and its default id then filters the point-of-sale lookup
                            // below.
                            if (modelo.IdEstablecimiento > 0)
                            {
                                objEstablecimiento = _context.Establecimientos.FirstOrDefault(c => c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdEmpresa == IdEmpresa && c.Activo);
                            }
                            PuntoVenta objPuntoVenta = new AgricolaData.Entities.PuntoVenta();
                            if (modelo.IdPuntoVenta > 0)
                            {
                                // A point of sale matches only if it belongs to the establishment
                                // resolved above as well as to the current company.
                                objPuntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdPuntoVenta == modelo.IdPuntoVenta && c.IdEmpresa == IdEmpresa && c.Activo && c.IdEstablecimiento == objEstablecimiento.IdEstablecimiento);
                            }

                            AgricolaData.Entities.SecuenciaDocumentos obj = new AgricolaData.Entities.SecuenciaDocumentos();
                            obj.IdTipoDocumento = modelo.IdTipoDocumento;
                            obj.SecuenciaDocumento = modelo.Secuencia;

                            // New records always get a width of 9 characters; the submitted
                            // counter is stored as given.
                            obj.CantidadCaracteres = 9;
                            obj.IdEmpresa = IdEmpresa;
                            // Establishment and point of sale are copied only when the form
                            // supplied them, so a Proforma record may have neither.
                            if (modelo.IdEstablecimiento > 0)
                                obj.IdEstablecimiento = objEstablecimiento.IdEstablecimiento;
                            if (modelo.IdPuntoVenta > 0)
                                obj.IdPuntoVenta = objPuntoVenta.IdPuntoVenta;
                            obj.Activo = true;
                            // Audit fields record "SYSTEM", not the session user.
                            obj.UsuarioCreacion = "SYSTEM";
                            obj.FechaCreacion = DateTime.Now;
                            _context.SecuenciaDocumentos.Add(obj);
                            _context.SaveChanges();
                            msj = "Se registro una nueva secuencia de documento, de manera exitosa";
                        }
                        else
                        {
                            // An existing record's counter is overwritten with the submitted
                            // value, not incremented.
                            SecuenciaDocumen.SecuenciaDocumento = modelo.Secuencia;
                            SecuenciaDocumen.Activo = true;
                            SecuenciaDocumen.UsuarioModificacion = "SYSTEM";
                            SecuenciaDocumen.FechaModificacion = DateTime.Now;
                            msj = "Se edito la secuencia del documento, de manera exitosa";
                            _context.SaveChanges();
                        }

                    }
                    else
                    {
                        // Other types are matched on company, type, establishment and point of
                        // sale together, so each point of sale keeps its own counter.
                        var SecuenciaDocumen = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == modelo.IdTipoDocumento && c.IdEmpresa == IdEmpresa
                        && c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);
                        if (SecuenciaDocumen == null)
                        {
                            var Usuario = _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                            // Validation has already required both ids on this path. The point of
                            // sale must belong to the establishment found here.
                            Establecimiento objEstablecimiento = _context.Establecimientos.FirstOrDefault(c => c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdEmpresa == IdEmpresa && c.Activo);
                            PuntoVenta objPuntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.IdPuntoVenta == modelo.IdPuntoVenta && c.IdEmpresa == IdEmpresa && c.Activo && c.IdEstablecimiento == objEstablecimiento.IdEstablecimiento);

                            AgricolaData.Entities.SecuenciaDocumentos obj = new AgricolaData.Entities.SecuenciaDocumentos();
                            obj.IdTipoDocumento = modelo.IdTipoDocumento;
                            obj.SecuenciaDocumento = modelo.Secuencia;

                            obj.CantidadCaracteres = 9;
                            obj.IdEmpresa = IdEmpresa;
                            // With both ids above 0, as validation ensures on this path, the
                            // record takes the ids of the looked-up entities rather than the raw
                            // form values.
                            if (modelo.IdEstablecimiento > 0 && modelo.IdPuntoVenta > 0)
                            {
                                obj.IdEstablecimiento = objEstablecimiento.IdEstablecimiento;
                                obj.IdPuntoVenta = objPuntoVenta.IdPuntoVenta;
                            }
                            if (modelo.IdEstablecimiento > 0)
                                obj.IdEstablecimiento = objEstablecimiento.IdEstablecimiento;
                            if (modelo.IdPuntoVenta > 0)
                                obj.IdPuntoVenta = objPuntoVenta.IdPuntoVenta;
                            obj.Activo = true;
                            obj.UsuarioCreacion = "SYSTEM";
                            obj.FechaCreacion = DateTime.Now;
                            _context.SecuenciaDocumentos.Add(obj);
                            _context.SaveChanges();
                            msj = "Se registro una nueva secuencia de documento, de manera exitosa";
                        }
                        else
                        {
                            // This is the same overwrite as in the Proforma branch; SaveChanges
                            // persists the tracked change.
                            SecuenciaDocumen.SecuenciaDocumento = modelo.Secuencia;
                            SecuenciaDocumen.Activo = true;
                            SecuenciaDocumen.UsuarioModificacion = "SYSTEM";
                            SecuenciaDocumen.FechaModificacion = DateTime.Now;
                            msj = "Se edito la secuencia del documento, de manera exitosa";
                            _context.SaveChanges();
                        }
                    }

                    TempData["notification"] = alertController.Alerts("Secuencia - Registro", msj, Services.Enum.NotificationType.success);
                }



                else
                {
                    // Validation failures save nothing and show only the first message set above.
                    TempData["notification"] = alertController.Alerts("Secuencia - Registro", msj, Services.Enum.NotificationType.error);
                }

            }
            catch (Exception)
            {

                TempData["notification"] = alertController.Alerts("Secuencia - Registro", "Ocurrió un error inesperado", Services.Enum.NotificationType.error);
            }
            return RedirectToAction("Listar");
        }

        /// <summary>
        /// Returns, for a POST with an establishment ID, its active points of sale as id and code
        /// pairs. A placeholder with id 0 and the prompt text is appended. The list is then sorted
        /// by id ascending, so the placeholder precedes any point with a positive id.
        /// </summary>
        [HttpPost]
        public JsonResult GetPuntoVenta(long? ID = null)
        {
            List<AgricolaData.Entities.PuntoVenta> li = _context.PuntoVentas.Where(c => c.Activo && c.IdEstablecimiento == ID).ToList();
            li.Add(new AgricolaData.Entities.PuntoVenta { IdPuntoVenta = 0, Codigo = "Escoja Punto de Venta" });
            // The projection keeps only IdPuntoVenta and Codigo, so the other entity fields stay
            // at their defaults in the JSON.
            var puntoVentaslist = li.Select(c => new AgricolaData.Entities.PuntoVenta
            {
                IdPuntoVenta = c.IdPuntoVenta
            , Codigo = c.Codigo
            }).ToList();

            return Json(puntoVentaslist.OrderBy(c => c.IdPuntoVenta).ToList());
        }

    }
}
