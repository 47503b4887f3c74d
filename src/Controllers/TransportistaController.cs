/*
 * Serves the carrier (transportista) screens for the signed-in user's company: a list, create and
 * edit forms shown as partial views, a delete action, and a PDF or Excel export. Each action first
 * finds the user's active company link in UsuariosxEmpresas and limits carrier queries to that
 * company's IdEmpresa. Editar and Eliminar call PerteneceAEmpresa before doing anything. Results
 * reach the user through TempData notifications. Form posts also add a RedirectSuccess header that
 * carries the Listar URL. The export builds a typed dataset from the company's active carriers and
 * renders it through an RDLC template found under ~/Plantillas.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using Microsoft.AspNet.Identity;
using System.Data;
using Microsoft.Reporting.WebForms;
using ExcelDataReader;
using ProgressGen;
using Hangfire;
using ZalviDex.Services;
using AgricolaData.Entities;
using System.Data.Entity;
using NLog;
using MelroraData.Clases.Enum;
using Efacturity.Logic.Login;
using Efacturity.Logic;
using AgricolaMVC.EmailServerManager;
using Base.Infraestructure.Security.Managers;
namespace ZalviDex.Controllers
{
    public class TransportistaController : Controller
    {
        /// <summary>
        /// Named logger, used only by the report export to record its start and any failure.
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
		protected BaseUserManager _userManager;
        /// <summary>
        /// Entity Framework context shared by every action of this controller instance; all company
        /// lookups and carrier queries go through it.
        /// </summary>
        private MelroraData.Context _context = new MelroraData.Context();
        ClassCombos classCombos = new ClassCombos();
        /// <summary>
        /// Supplies the current user (ConsultaTransportista) and performs create, edit and delete;
        /// its results expose Exitoso and Mensaje, which the actions turn into notifications.
        /// </summary>
        private TranspostistaClient ClaseTransportista = new TranspostistaClient();
        private AgricolaEmailService EmailServerClient = new AgricolaEmailService();
        /// <summary>
        /// Builds the notification payloads that are stored in TempData["notification"] for the
        /// next rendered view.
        /// </summary>
        AlertController alertController = new AlertController();
        ArchivoPersonaClass ArchivoCarga = new ArchivoPersonaClass();

        public TransportistaController()
        {
            _context = new MelroraData.Context();
        }

        /// <summary>
        /// Lists the active carriers of the user's company, narrowed to one carrier when a positive
        /// id is given.
        /// </summary>
        public ActionResult Listar(long? IdTransportista) 
        {
            ListarTransportistaViewModel viewModel = new ListarTransportistaViewModel();
            var usuario = ClaseTransportista.ConsultaTransportista();
            
            // A user without an id becomes 0, which matches no company link, so the fallback below
            // is used.
            var IdUsuario = usuario.IdUsuario ?? 0;
            // With no active link this falls back to a new, unsaved instance, so the queries below
            // still run instead of failing on null.
            var UsuariosEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo == true && c.IdUsuario == IdUsuario).FirstOrDefault() ?? new UsuariosxEmpresa();
            var Transportista = _context.Transportistas.Where(c => c.IdEmpresa == UsuariosEmpresa.IdEmpresa).FirstOrDefault();
            List<AgricolaData.Entities.Transportista> listTransportista = new List<AgricolaData.Entities.Transportista>();
            // A null id and any id of 0 or less mean "no filter". For example, IdTransportista=0
            // lists every active carrier of the company.
            if (IdTransportista != null && IdTransportista > 0)
            {
                listTransportista = _context.Transportistas.Where(c => c.Activo == true && c.IdTransportista == IdTransportista && c.IdEmpresa == UsuariosEmpresa.IdEmpresa).ToList();
            }
            else
            {
                listTransportista = _context.Transportistas.Where(c => c.Activo == true && c.IdEmpresa == UsuariosEmpresa.IdEmpresa).ToList();
            }

            if (listTransportista != null) 
            {
                // Copies only the columns the list shows; the identification type is not carried
                // into the list items.
                viewModel.Transportistas = listTransportista.Select(c => new ItemTransportistaViewModel()
                {
                    IdTransportista = c.IdTransportista,
                    RazonSocial = c.RazonSocial,
                    Identificacion = c.Identificacion,
                    Correo = c.Correo,
                    Matricula = c.Matricula,
                    Telefono = c.Telefono,
                }).ToList();
            }
            // The combo's selection comes from the view model's own IdTransportista, not from the
            // action argument.
            ViewBag.IdTransportista = classCombos.ListarComboTransportista(viewModel.IdTransportista, UsuariosEmpresa.IdEmpresa);
            return View(viewModel);
        }

        /// <summary>
        /// Returns an empty create form; no identification type is preselected.
        /// </summary>
        public ActionResult Registrar()
        {
            ItemTransportistaViewModel viewModel = new ItemTransportistaViewModel();
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(null);
            return PartialView("Registrar", viewModel);
        }

        /// <summary>
        /// Every return path rebuilds the identification type combo or relies on an earlier
        /// rebuild, because ViewBag does not outlive a request.
        /// </summary>
        [HttpPost]
        public PartialViewResult Registrar(ItemTransportistaViewModel modelo)
        {
            string Mensaje = "";
            if (ModelState.IsValid)
            {
                try
                {
                    var crear = ClaseTransportista.CrearTransportista(modelo);
                    if (crear.Exitoso)
                    {
                        // Success and failure both clear ModelState, so the partial view
                        // re-renders from the model values rather than from the posted form
                        // values.
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado el transportista con éxito", Services.Enum.NotificationType.success);
                        ModelState.Clear();
                        // The header carries the Listar URL back to the caller together with the
                        // partial view.
                        Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(null);
                        return PartialView("Registrar", modelo);
                    }
                    else
                    {
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(null);
                        ModelState.Clear();
                        Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                        // The service's own Mensaje is appended after a line break so the reason
                        // shows inside the alert.
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el transportista.<br>" + crear.Mensaje, Services.Enum.NotificationType.error);
                        return PartialView("Registrar", modelo);
                    }


                }
                catch (Exception exp)
                {
                    // After an exception the method falls through to the shared ending below,
                    // which adds the header and returns the form.
                    TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar al transportista.<br>" + exp.Message.ToString(), Services.Enum.NotificationType.error);
                }
            }
            else
            {
                // Invalid input keeps the posted model. The notification gives a fixed message,
                // not the individual validation errors.
                ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(null);
                Mensaje = "No cumple con los campos requeridos";
                TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el transportista.<br>" + Mensaje, Services.Enum.NotificationType.error);
            }

            ModelState.Clear();
            Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
            return PartialView("Registrar", modelo);
        }

        /// <summary>
        /// True only when the user has an active company link and a carrier with this id belongs to
        /// that same company. The carrier's Activo flag is not checked, and a null id matches
        /// nothing.
        /// </summary>
        private bool PerteneceAEmpresa(long? IdTransportista)
        {
            var usuario = ClaseTransportista.ConsultaTransportista();
            var IdUsuario = usuario.IdUsuario ?? 0;
            var UsuariosEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo == true && c.IdUsuario == IdUsuario).FirstOrDefault();
            if (UsuariosEmpresa == null)
                return false;
            return _context.Transportistas.Any(c => c.IdTransportista == IdTransportista && c.IdEmpresa == UsuariosEmpresa.IdEmpresa);
        }

        /// <summary>
        /// Loads one carrier into the edit form after confirming that it belongs to the user's
        /// company. A foreign or unknown id raises HTTP 404.
        /// </summary>
        public PartialViewResult Editar(long IdTransportista)
        {
            if (!PerteneceAEmpresa(IdTransportista))
                throw new HttpException(404, "Transportista no encontrado");
            var Transportistas = _context.Transportistas.Where(c => c.Activo == true && c.IdTransportista == IdTransportista).FirstOrDefault();
            
            ItemTransportistaViewModel viewModel = new ItemTransportistaViewModel();
            viewModel.IdTransportista = Transportistas.IdTransportista;
            viewModel.RazonSocial = Transportistas.RazonSocial;
            viewModel.Identificacion = Transportistas.Identificacion;
            viewModel.Correo = Transportistas.Correo;
            viewModel.Matricula = Transportistas.Matricula;
            viewModel.Telefono = Transportistas.Telefono;
            // A carrier with no identification type gets 0, and the combo is built with that
            // selection.
            viewModel.IdTipoIdentificacion = Transportistas.IdTipoIdentificacion ?? 0;

            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(viewModel.IdTipoIdentificacion);

            return PartialView("Editar", viewModel);

        }

        //Metodo de edición 
        [HttpPost]
        public PartialViewResult Editar(ItemTransportistaViewModel modelo)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // The ownership check is repeated on post, because the id comes from the
                    // submitted form and not from the loaded record.
                    if (!PerteneceAEmpresa(modelo.IdTransportista))
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el transportista.<br>", Services.Enum.NotificationType.error);
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                        return PartialView("Editar", modelo);
                    }
                    var editar = ClaseTransportista.EditarTransportista(modelo);
                    // The success branch does not return here. It continues to the shared ending,
                    // which rebuilds the combo and returns the form with the header set.
                    if (editar.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Edición", "Se ha editado el transportista con éxito", Services.Enum.NotificationType.success);
                        ModelState.Clear();
                        Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                    }
                    else
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar el transportista.<br>", Services.Enum.NotificationType.error);
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                        ModelState.Clear();
                        Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                        return PartialView("Editar", modelo);
                    }
                }
                catch (Exception exp)
                {
                    // The exception message is shown to the user; ModelState is not cleared, so
                    // the posted values are re-rendered.
                    TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar al transportista.<br>" + exp.Message.ToString(), Services.Enum.NotificationType.error);
                    return PartialView("Editar", modelo);

                }
            }
            else
            {
                // Invalid input returns the form without a notification, so the validation
                // messages from ModelState are what the user sees.
                ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                return PartialView("Editar", modelo);
            }

            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
            return PartialView("Editar", modelo);
        }

        /// <summary>
        /// Every outcome redirects to Listar and passes its result through TempData, which survives
        /// that one redirect.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long IdTransportista)
        {

            try
            {
                // A carrier from another company is reported with the same generic error as a
                // failed delete, so the response does not show whether the id exists.
                if (!PerteneceAEmpresa(IdTransportista))
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro del transportista.", Services.Enum.NotificationType.error);
                    return RedirectToAction("Listar");
                }
                var respuesta = ClaseTransportista.EliminarTransportista(IdTransportista);
                if (!respuesta.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro del transportista.<br>" + respuesta.Mensaje, Services.Enum.NotificationType.error);
                    return RedirectToAction("Listar");
                }

                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro del transportista.", Services.Enum.NotificationType.success);
                return RedirectToAction("Listar");
            }
            catch (Exception exp)
            {
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro del transportista.<br>" + exp.Message.ToString(), Services.Enum.NotificationType.error);
                return RedirectToAction("Listar");
            }
        }

        /// <summary>
        /// The extension argument is passed unchanged to the report renderer as the format name.
        /// Only "EXCEL" gives a .xls download name; any other value is named .pdf.
        /// </summary>
        public ActionResult ReporteMaestroTransportista(string extension)
        {
            try
            {
                _logger.Info("Inicia el Reporte");
                DsReporte dsReporte = new DsReporte();
                LocalReport reportViewer = new LocalReport();
                string rutaReporte = "";

                // Unlike the other actions, the user id comes straight from the authentication
                // identity rather than from ConsultaTransportista.
                var IdUsuario = User.Identity.GetUserId<long>();
                var UsuarioXEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo == true && c.IdUsuario == IdUsuario).FirstOrDefault();

                if (UsuarioXEmpresa != null)
                {
                    // Re-reads the first link of the same company; its IdEmpresa equals
                    // UsuarioXEmpresa.IdEmpresa, so the carrier filter is the same.
                    var empresa = _context.UsuariosxEmpresas.Where(c => c.IdEmpresa == UsuarioXEmpresa.IdEmpresa).FirstOrDefault();
                    var listTransportista = _context.Transportistas.Where(c => c.Activo == true && c.IdEmpresa == empresa.IdEmpresa).ToList();
                    if (listTransportista != null)
                    {
                        foreach (var itemTemp in listTransportista)
                        {
                            // Each active carrier becomes one dataset row, and null text fields
                            // become "" before the row is added.
                            DsReporte.vwMaestroTransportistaRow TransportistaReporteRow = dsReporte.vwMaestroTransportista.NewvwMaestroTransportistaRow();
                            TransportistaReporteRow.IdTransportista = itemTemp.IdTransportista;
                            TransportistaReporteRow.RazonSocial = itemTemp?.RazonSocial ?? "";
                            TransportistaReporteRow.Identificacion = itemTemp?.Identificacion ?? "";
                            TransportistaReporteRow.Correo = itemTemp?.Correo ?? "";
                            TransportistaReporteRow.Matricula = itemTemp.Matricula ?? "";
                            TransportistaReporteRow.Telefono = itemTemp.Telefono ?? "";
                            // The identification type description is read through the carrier's
                            // TipoIdentificacion navigation property and is empty when there is
                            // none.
                            TransportistaReporteRow.NombreTipoIdentificacion = itemTemp?.TipoIdentificacion?.Descripcion ?? "";
                            dsReporte.vwMaestroTransportista.AddvwMaestroTransportistaRow(TransportistaReporteRow);
                        }
                    }
                }


                // If the user has no active company link, no rows are added and the report renders
                // with no data. The name "DsReporte" must match the dataset name used inside the
                // RDLC template.
                ReportDataSource rds = new ReportDataSource("DsReporte", dsReporte.vwMaestroTransportista.ToList());
                var nameReport = "rptMaestroTransportista.rdlc";
                var PathReport = Path.Combine(Server.MapPath("~/Plantillas"), nameReport);
                // If the template file is missing, the Index view is returned instead of a file.
                if (System.IO.File.Exists(PathReport))
                    reportViewer.ReportPath = PathReport;
                else
                    return View("Index");
                reportViewer.DataSources.Add(rds);
                //Generando el reporte
                string reportType = extension;
                string mimeType;
                string encoding;
                string fileNameExtension;
                // The same format string is written into the DeviceInfo OutputFormat element.
                string deviceInfo =
               "<DeviceInfo>" +
               "  <OutputFormat>" + reportType + "</OutputFormat>" +
               "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;

                // Render returns the file bytes and reports the MIME type, which becomes the
                // download's content type.
                renderedBytes = reportViewer.Render(
                    reportType,
                    deviceInfo,
                    out mimeType,
                    out encoding,
                    out fileNameExtension,
                    out streams,
                    out warnings);
                if (extension == "EXCEL")
                {
                    extension = ".xls";
                }
                else
                {
                    extension = ".pdf";
                }
                // The download name is fixed; only its extension depends on the requested format.
                return File(renderedBytes, mimeType, "Portafolio Transportista" + extension);
            }
            catch (System.Exception ex)
            {
                // The stack trace and message are logged, then the original exception is rethrown
                // with its stack intact.
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }
    }
}
