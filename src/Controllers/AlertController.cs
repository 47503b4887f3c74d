/*
 * Serves an image upload form and builds the notification snippets that other controllers show.
 * The POST action keeps only PNG or JPEG uploads and passes each stream to FileUpload, which
 * writes it to one fixed folder under one fixed name, so each saved file replaces the one before
 * it. The Alert helpers build script strings that call Swal.fire or a page function named
 * viewMessageModal. Alert stores its string in TempData["notification"], while Alerts,
 * AlertsSimple and viewMessageModal return the string for the caller to store. Message stores
 * plain text and a CSS class under separate TempData keys.
 */
using ZalviDex.Services.Enum;
using AgricolaData.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;

namespace ZalviDex.Controllers
{
    public class AlertController : Controller
    {
        /// <summary>
        /// ACCIÓN QUE LLAMA LA VISTA CargarArchivos.
        /// </summary>
        /// <returns></returns>
        public ActionResult CargarArchivos()
        {
            ItemArchivoProductoViewModel Model = new ItemArchivoProductoViewModel();
            return View(Model);
        }

        /// <summary>
        /// The fileName argument is overwritten, so every call writes the same file and returns its
        /// full path, for example the folder joined with ImagenMantenimiento.jpg. File.Create
        /// truncates an existing file, so the last upload wins.
        /// </summary>
        public async Task<string> FileUpload(Stream fileStream, string fileName)
        {
            try
            {
                fileName = "ImagenMantenimiento.jpg";
                string path = "C:\\Users\\usuario\\Videos\\Apidescargav10\\wwwroot";
                var galleryPath = Path.Combine(path, fileName);
                // The target folder is created if it does not exist, so the first upload on a new
                // machine does not fail.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                using (var stream = System.IO.File.Create(galleryPath))
                {
                    // Copies from the stream's current position to its end, then disposes the file
                    // handle when the using block ends.
                    await fileStream.CopyToAsync(stream);
                }
                return galleryPath;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        [HttpPost]
        public async Task<ActionResult> CargarArchivos(FormCollection fc, List<HttpPostedFileBase> uploads)
        {
            ItemArchivoProductoViewModel Model = new ItemArchivoProductoViewModel();
            DateTime dt = System.DateTime.Now;
            bool isTaskSucessfulCargarLotes = false;

            long clienteID = 0;
            long vendedorID = 0;
            long user = 0;

            try
            {
                String rutaSubida = "";
                // A null list is treated as empty, so the loop runs zero times instead of
                // throwing.
                foreach (var upload in uploads ?? new List<HttpPostedFileBase>())
                {
                    // Null entries and any content type other than image/png, image/jpeg or
                    // image/jpg are skipped without a message. The content type is the one the
                    // browser sent with the file.
                    if (upload != null &&
                    (upload.ContentType == "image/png" || upload.ContentType == "image/jpeg" || upload.ContentType == "image/jpg") 
                    )
                    {
                        Stream fileStream = upload.InputStream;
                        String fileName = upload.FileName;
                        var iduser = User.Identity.GetUserId<long>();
                        var urlPath = await FileUpload(fileStream, fileName);
                        // Because all files go to the same path, rutaSubida ends as that single
                        // path whenever at least one file was saved.
                        rutaSubida = urlPath;
                    }
                }
              
                // Redirects to Home whenever the list has entries, even if none passed the type
                // filter. Only a null or empty list re-renders the form with a new model.
                if (uploads != null)
                {
                    if (uploads.Count() > 0)
                    {
                        return RedirectToAction("Index", "Home");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return View(Model);
        }

        [HttpGet]
        public ActionResult ShowAlert()
        {
            // The script is placed in TempData, and the view returned next can read it in the same
            // request.
            Alert("El tutorial ha finalizado con éxito", NotificationType.success);
            return View();
        }

        public void Alert(string message, NotificationType notificationType)
        {
            // For NotificationType.success this builds Swal.fire('SUCCESS', message, 'success'):
            // the upper-cased enum name is the title and the plain name is the icon. The message
            // sits inside single quotes exactly as passed.
            var msg = "<script language='javascript'>Swal.fire('" + notificationType.ToString().ToUpper() + "', '" + message + "','" + notificationType + "')</script>";
            TempData["notification"] = msg;
        }

        public string Alerts(string titulo, string message, NotificationType notificationType)
        {
            // Returns the script instead of storing it; BaseController assigns the result to
            // TempData["notification"].
            var msg = "<script language='javascript'>Swal.fire('" + titulo.ToUpper() + "', '" + message + "','" + notificationType + "')</script>";
            return msg;
        }

        public string AlertsSimple(string titulo, string message, NotificationType notificationType)
        {
            // The message becomes the dialog title. The dialog has no confirm button and closes
            // itself after 1500 ms.
            var msg = "<script language='javascript'>Swal.fire({title: '" + message + "',  showConfirmButton: false,  timer: 1500,icon: '" + notificationType + "'})</script>";
            return msg;
        }

        public string viewMessageModal(string titulo, string message, NotificationType notificationType)
        {
            // The third argument is the literal 'success', whatever notificationType holds.
            var msg = "<script language='javascript'>  viewMessageModal('" + titulo.ToUpper() + "', '" + message + "','success')</script>";
            return msg;
        }

        public void Message(string message, NotificationType notifyType)
        {
            // Uses the keys Notification2 and NotificationCSS, which are separate from the script
            // key that Alert uses.
            TempData["Notification2"] = message;

            // A type other than these four cases leaves NotificationCSS unset.
            switch (notifyType)
            {
                case NotificationType.success:
                    TempData["NotificationCSS"] = "alert-box success";
                    break;
                case NotificationType.error:
                    TempData["NotificationCSS"] = "alert-box errors";
                    break;
                case NotificationType.warning:
                    TempData["NotificationCSS"] = "alert-box warning";
                    break;
                case NotificationType.info:
                    TempData["NotificationCSS"] = "alert-box notice";
                    break;
            }
        }
    }
}
