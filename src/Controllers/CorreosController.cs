/*
 * Lists the active billing orders of the companies linked to the session user, and holds mail
 * helpers. ListarEnvio first starts EmailEnviadoAsync without awaiting it. It then reads the user
 * id from Session["_IdUsuario"] and redirects to login when the id is absent. Orders are loaded
 * only for a user found in Users, and only from companies that have an active UsuariosxEmpresas
 * link for that user. EmailEnviadoAsync sends one fixed message using the SMTP host and port from
 * AppSettings and reports success as a bool. SendEmail sets a sender and returns a
 * MailingRepositoryResponse.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaMVC.EmailServerManager;
using MelroraData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class CorreosController : Controller
    {

        #region CONSTRUCTOR
        private MelroraData.Context _context = new MelroraData.Context();

        public CorreosController()
        {
            _context = new Context();
        }
        #endregion

        #region LISTADOS MOSTRAR CORREOS ENVIO
        public ActionResult ListarEnvio()
        {
            // The returned task is not awaited, so the send runs alongside the rest of the action
            // and its result is dropped. Failures are caught inside and end as false.
            EmailEnviadoAsync();
            ListarOrdenesFacturacionViewModel Model = new ListarOrdenesFacturacionViewModel();

            #region CONTROL DE SISTEMA
            string _idUsuario = null;
            // This action identifies the user from the session value, not from User.Identity.
            if (Session["_IdUsuario"] != null)
            {
                _idUsuario = Session["_IdUsuario"].ToString();
            }
            long idUsuario = 0;
            if (_idUsuario == null)
            {
                return RedirectToAction("Login", "Seguridad", new { _mensaje = "" });
            }
            else
            {
                // TryParse leaves 0 when the value is not numeric. The user lookup below then
                // decides whether any orders are loaded.
                long.TryParse(_idUsuario, out idUsuario);
            }

            var existe = _context.Users.FirstOrDefault(c => c.Id == idUsuario);
            #endregion
            // An unknown user gets the view with an empty model rather than a redirect.
            if (existe != null)
            {
                // An order qualifies when it is active and an active UsuariosxEmpresas row links
                // this user to the order's IdEmpresa. Both conditions are part of one query.
                var ordenes = _context.OrdenFacturacions.Where(c => c.Activo == true && _context.UsuariosxEmpresas.Any(u => u.Activo && u.IdUsuario == idUsuario && u.IdEmpresa == c.IdEmpresa)).ToList();
                if (ordenes != null)
                {
                    // The projection runs in memory over the loaded list. NombreTipoArticulo is
                    // read through the TipoArticulo navigation property.
                    Model.Ordenes = ordenes.Select(c => new ItemOrdenFacturacionViewModel()
                    {
                        IdOrdenFacturacion = c.IdOrdenFacturacion,
                        IdTipoArticulo = c.IdTipoArticulo,
                        NombreTipoArticulo= c.TipoArticulo.Nombre,
                        FechaMaximaFacturacion = c.FechaMaximaFacturacion,
                        DetalleFacturas = c.DetalleFacturas,
                        CodigoOrden = c.CodigoOrden
                    }).ToList();
                }
      
            }
            return View(Model);
        }

        /// <summary>
        /// Loads the active Personas, then builds and sends a single HTML message with normal
        /// priority. It returns true after the send completes and false on any exception.
        /// </summary>
        public async Task<bool> EmailEnviadoAsync()
        {
            try
            {
           
                List<Persona> listaPerosnas = _context.Personas.Where(c => c.Activo == true).ToList();

                MailMessage correo = new MailMessage();

                correo.From = new System.Net.Mail.MailAddress("remitente@correo.example", "<SMTP_PASSWORD>", System.Text.Encoding.UTF8);

                correo.To.Add("remitente@correo.example");

                correo.Subject = "Correo de prueba";

                correo.Body = "Este es un correo de prueba desde c#";

                correo.IsBodyHtml = true;
                correo.Priority = MailPriority.Normal;

                SmtpClient smtp = new SmtpClient();

                smtp.UseDefaultCredentials = false;
                smtp.Host = System.Configuration.ConfigurationManager.AppSettings["SmtpHost"];
                // A missing or non-numeric SmtpPort setting makes int.Parse throw, which the catch
                // turns into false.
                smtp.Port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"]);
                smtp.Credentials = new System.Net.NetworkCredential("remitente@correo.example", "<SMTP_PASSWORD>");
                // The connection uses SSL with explicit credentials, not the process's default
                // credentials.
                smtp.EnableSsl = true;
                await smtp.SendMailAsync(correo);

                return true;
              
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// The Sender is assigned before the try block, so a null message throws to the caller
        /// instead of producing a failed response. Otherwise the method returns Succesful = true
        /// unless the Personas query throws, in which case the exception message is returned with
        /// Succesful = false.
        /// </summary>
        public MailingRepositoryResponse SendEmail(MailMessage emailMessage)
        {
            //Init new Property
            emailMessage.Sender = new MailAddress("servicio@correo.example", "Efacturity Mail Service");

            try
            {
                string DetallegNombreProovedor = "";
                string paqueteWorddoc4 = "";

                var perosnaEmail = _context.Personas.Where(c => c.Activo == true).ToList();

                foreach (var item in perosnaEmail)
                {

                }

                return new MailingRepositoryResponse
                {
                    Succesful = true,
                    Message = "Correo enviado correctamente"
                };
            }
            catch (Exception ex)
            {
                return new MailingRepositoryResponse
                {
                    Succesful = false,
                    Message = ex.Message
                };
            }
        }
    }
}
