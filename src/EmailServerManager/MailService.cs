using AgricolaData.ViewModel.EmailViewModels;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;

namespace ZalviDex.EmailServerManager
{
    public class MailService
    {
        public readonly RenderizadorVistas mailService = new RenderizadorVistas();

        /// <summary>
        /// Envía al nuevo usuario sus credenciales de acceso.
        /// </summary>
        public async Task SendWelcomeEmail(string email, Credenciales credenciales)
        {
            using (MailMessage mail = new MailMessage())
            {
                mail.From = new MailAddress("noreply@facturacion.example", "ZalviDex");
                mail.To.Add(email);
                mail.Subject = "Bienvenido a ZalviDex";
                mail.Body = "<h1>Bienvenido a ZalviDex</h1><p>Sus credenciales de acceso son:</p>"
                    + "<p>Usuario: " + HttpUtility.HtmlEncode(credenciales.UserName) + "</p>"
                    + "<p>Contraseña: " + HttpUtility.HtmlEncode(credenciales.Password) + "</p>";
                mail.IsBodyHtml = true;
                using (SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"], int.Parse(ConfigurationManager.AppSettings["SmtpPort"])))
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                    smtp.EnableSsl = true;
                    await smtp.SendMailAsync(mail);
                }
            }
        }
    }

    public class RenderizadorVistas
    {
        /// <summary>
        /// Renderiza la vista de viewPath con el modelo y devuelve el HTML.
        /// </summary>
        public string RenderViewToString(Controller controller, string viewName, string viewPath, object model, HttpContext context)
        {
            // Un contexto armado a mano, sin petición del host detrás, no le sirve a Razor: se usa uno del sitio. Tampoco hay
            // contexto (null) cuando se llama después de un await: bajo Mono la continuación no recupera HttpContext.Current.
            if (context == null || ((IServiceProvider)context).GetService(typeof(HttpWorkerRequest)) == null)
            {
                context = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
                HttpContext.Current = context;
            }
            var ruta = new RouteData();
            ruta.Values["controller"] = controller.GetType().Name.Replace("Controller", "");
            ruta.Values["action"] = viewName;
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(context), ruta, controller);
            controller.ViewData.Model = model;
            ViewEngineResult vista = ViewEngines.Engines.FindPartialView(controller.ControllerContext, viewPath);
            using (var escritor = new StringWriter())
            {
                vista.View.Render(new ViewContext(controller.ControllerContext, vista.View, controller.ViewData, controller.TempData, escritor), escritor);
                vista.ViewEngine.ReleaseView(controller.ControllerContext, vista.View);
                return escritor.ToString();
            }
        }
    }
}
