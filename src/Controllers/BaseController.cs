/*
 * Manages a user's electronic-signature records in Tbdatosfacturacionelectronicas: it lists the
 * latest ones, deactivates one, and registers a new one. Registration builds a configuration from
 * the posted password and uploads the file through FacturacionClass. It then validates the upload,
 * and inside a transaction it deactivates the company's active records before adding the validated
 * one. Each action reports its outcome as a script string from AlertController, stored in
 * TempData["notification"], and redirects to the GET RegistrarArchivo page. That page reads the
 * signed-in user's records through the shared _context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using MelroraData;
using Efacturity.Logic;
using Microsoft.AspNet.Identity;
using NLog;

namespace ZalviDex.Controllers
{
    public class BaseController : Controller
    {
        /// <summary>
        /// Used only by the catch block of the registration POST.
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        private MelroraData.Context _context = new MelroraData.Context();

        public BaseController()
        {
            // Replaces the context created by the field initializer. Eliminar, the list pages and
            // GetArchivosCargados share this context, while the registration POST opens its own.
            _context = new Context();
        }

        ZalviDex.Clases.FacturacionClass ClaseFacturacion = new ZalviDex.Clases.FacturacionClass();
        Efacturity.Logic.ArchivoP12Client ClaseArchivo = new Efacturity.Logic.ArchivoP12Client();
        /// <summary>
        /// Only its Alerts method is called, which returns a string and does not touch that
        /// controller's TempData.
        /// </summary>
        AlertController alertController = new AlertController();


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar (long id)
        {

            long IdUsuario = User.Identity.GetUserId<long>();
            // Matching on both the record id and the signed-in user's id limits deletion to the
            // user's own records. A record owned by someone else gets the same "not found" message
            // as a missing id.
            var ObjArchivo = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Id == id && c.IdUsuario == IdUsuario);
            if (ObjArchivo == null)
            {
                TempData["notification"] = alertController.Alerts("Firma Electrónica - Eliminar", "No se encontró la firma electrónica", ZalviDex.Services.Enum.NotificationType.error);
                return RedirectToAction("RegistrarArchivo");
            }
            // This is a soft delete: the row stays and is stamped with the time and user name, so
            // it still appears in the history as "FIRMA INACTIVADA".
            ObjArchivo.Activo = false;
            ObjArchivo.FechaEliminacion = DateTime.Now;
            ObjArchivo.UsuarioEliminacion = User.Identity.Name;

            _context.SaveChanges();

            TempData["notification"] = alertController.Alerts("Firma Electrónica - Eliminar", "Se elimino correctamente la firma electrónica", ZalviDex.Services.Enum.NotificationType.success);
            return RedirectToAction("RegistrarArchivo");

        }

        public ActionResult RegistrarArchivo()
        {
            ListItemHistoricoCargaArchivo Model = new ListItemHistoricoCargaArchivo();
            long IdUsuario = User.Identity.GetUserId<long>();
            var ObjArchivos = _context.Tbdatosfacturacionelectronicas.Where(c => c.IdUsuario == IdUsuario).ToList();
            // The items come from GetArchivosCargados, which runs its own query and keeps at most
            // five records, newest first.
            Model.Items = GetArchivosCargados(IdUsuario).Items;
            return View(Model);
        }


        /// <summary>
        /// Builds the same list as RegistrarArchivo but renders the view named after this action.
        /// </summary>
        public ActionResult RegistrarArchivoPromocion()
        {
            ListItemHistoricoCargaArchivo Model = new ListItemHistoricoCargaArchivo();
            long IdUsuario = User.Identity.GetUserId<long>();
            var ObjArchivos = _context.Tbdatosfacturacionelectronicas.Where(c => c.IdUsuario == IdUsuario).ToList();
            Model.Items = GetArchivosCargados(IdUsuario).Items;
            return View(Model);
        }


        [HttpPost]
        public async Task<ActionResult> RegistrarArchivo(FormCollection fc, HttpPostedFileBase archivoFirmaElectronica)
        {
            // A fresh context and transaction cover the deactivations and the insert, so either
            // both are saved or neither is.
            using (var context = new Context())
            {
                using (var transaction = context.Database.BeginTransaction())
                {
                    try
                    {


                        // If the form has no "clave" field, this ToString call throws and the
                        // catch block reports the generic error.
                        var password = fc["clave"].ToString();

                        if (archivoFirmaElectronica != null && !string.IsNullOrEmpty(password))
                        {
                            ArchivoP12Dto archivo = new ArchivoP12Dto();

                            // The returned configuration also supplies FkEmpresa, which later
                            // selects the records to deactivate.
                            archivo = ClaseArchivo.ConfigurarArchivoP12(password);

                            var resultado = await ClaseFacturacion.SubirArchivoP12(archivo, archivoFirmaElectronica);

                            var resultadoArchivos = await ClaseFacturacion.FirmaXmlValidador(resultado);

                            // A null validation result means the file or password was rejected.
                            // Nothing has been written to the context yet, and the rollback ends
                            // the transaction.
                            if (resultadoArchivos == null)
                            {

                                TempData["notification"] = alertController.Alerts("Firma Electrónica - Registro", "La contraseña/firma electrónica, proporcionada no son correctas",
                                    ZalviDex.Services.Enum.NotificationType.error);

                                transaction.Rollback();
                                return RedirectToAction("RegistrarArchivo");
                            }

                            // Every active record of the same company is switched off, so after
                            // commit only the new record is active for that company.
                            var listaItemDesactivados = context.Tbdatosfacturacionelectronicas.Where(c => c.Activo && c.FkEmpresa == archivo.FkEmpresa).ToList();

                            foreach (var item in listaItemDesactivados)
                            {
                                item.Activo = false;
                            }

                            context.Tbdatosfacturacionelectronicas.Add(resultadoArchivos);
                            // One SaveChanges writes the deactivations and the insert together
                            // inside the transaction.
                            context.SaveChanges();

                            transaction.Commit();

                            TempData["notification"] = alertController.Alerts("Firma Electrónica - Registro", "Se registro correctamente la firma electrónica", ZalviDex.Services.Enum.NotificationType.success);
                            return RedirectToAction("RegistrarArchivo");
                        }

                        // Reached when either the file or the password is missing.
                        TempData["notification"] = alertController.Alerts("Firma Electrónica - Registro", 
                            "Doc. firma electrónica y clave, son requeridos", ZalviDex.Services.Enum.NotificationType.error);
                        return RedirectToAction("RegistrarArchivo");
                    }
                    catch (Exception ex)
                    {
                        // Logs the message and the stack trace, then rolls back so a failed upload
                        // leaves the earlier active record unchanged.
                        _logger.Error("CARGAR FIRMA ELECTRONICA: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
                        transaction.Rollback();

                        TempData["notification"] = alertController.Alerts("Firma Electrónica - Registro", "Ocurrio un error inesperado. Intente más tarde", 
                            ZalviDex.Services.Enum.NotificationType.error);

                        return RedirectToAction("RegistrarArchivo");
                    }
                }
            }
        }

        /// <summary>
        /// Maps all of the user's records, active or not, into history rows. It sorts them by load
        /// date, newest first, and keeps five. Validity dates come from the nullable date columns,
        /// with parsing of the matching string columns as a fallback.
        /// </summary>
        public ListItemHistoricoCargaArchivo GetArchivosCargados(long IdUsuario)
        {
            var ObjArchivos = _context.Tbdatosfacturacionelectronicas.Where(c => c.IdUsuario == IdUsuario).ToList();
            ListItemHistoricoCargaArchivo Model = new ListItemHistoricoCargaArchivo();
            foreach (var archivo in ObjArchivos)
            {
                // Matches strings like "Mon Jan 15 10:30:00 GMT-05:00 …", with the literal GMT
                // followed by a +hh:mm or -hh:mm offset and the year last. AdjustToUniversal turns
                // 10:30 at -05:00 into 15:30 UTC.
                var format = "ddd MMM dd HH:mm:ss 'GMT'zzz yyyy";

                // A failed parse leaves DateTime.MinValue, which is only used when the matching
                // date column is null, and then shows as 01/01/0001 00:00.
                DateTime.TryParseExact(archivo.ValidationToString, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime _utcTime);
                DateTime.TryParseExact(archivo.ValidationFromString, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime _utcTime2);
                DateTime ValidoHasta = (DateTime)(archivo.ValidationTo != null ? archivo.ValidationTo : _utcTime);
                DateTime ValidoDesde = (DateTime)(archivo.ValidationFrom != null ? archivo.ValidationFrom : _utcTime2);


                ItemHistoricoCargaArchivo Item = new ItemHistoricoCargaArchivo();
                Item.IdArchivo = archivo.Id;
                Item.Activo = archivo.Activo ? "FIRMA ACTIVA" : "FIRMA INACTIVADA";
                // A missing creation date becomes DateTime.MinValue, so such rows sort last and
                // are the first to drop out of the top five.
                Item.FechaCarga = archivo.FechaCreacion.GetValueOrDefault();
                Item.CompanyIssuer = archivo.CompanyIssuerCommonName;

                Item.ValidoHasta = ValidoHasta.ToString("dd/MM/yyyy HH:mm");
                Item.FechaEmitido = ValidoDesde.ToString("dd/MM/yyyy HH:mm");

                Model.Items.Add(Item);
            }

            // Sorting happens after every record has been mapped, so Take(5) keeps the five most
            // recent loads.
            Model.Items = Model.Items.OrderByDescending(c => c.FechaCarga).Take(5).ToList();

            return Model;
        }
    }


}
