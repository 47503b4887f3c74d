/*
 * Handles sign-in and sign-out with Forms Authentication, using ASP.NET Identity for the
 * credential check. A valid login writes an encrypted forms cookie carrying the user id, then
 * stores the user id, active company and user name in session. Logout clears both the cookie and
 * the session.
 */
using Base.Infraestructure.Data.Security.ViewModels;
using Base.Infraestructure.Security.Managers;
using MelroraData;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace ZalviDex.Controllers
{
    /// <summary>Inicio y cierre de sesión.</summary>
    public class SeguridadController : Controller
    {
        private Context _context = new Context();

        public BaseUserManager UserManager => HttpContext.GetOwinContext().GetUserManager<BaseUserManager>();

        /// <summary>El formulario; los redireccionamientos por sesión vencida traen _mensaje, Exito o mensajeSesion.</summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult Login(string _mensaje = null, string Exito = null, string mensajeSesion = null)
        {
            // Shows the first non-empty message: with _mensaje null and Exito "OK", the view gets
            // "OK"; if all three are empty, it gets null.
            ViewBag.Mensaje = new[] { _mensaje, Exito, mensajeSesion }.FirstOrDefault(m => !string.IsNullOrEmpty(m));
            return View(new LoginViewModel());
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Login(LoginViewModel model)
        {
            if (!ModelState.IsValid) return View(model);
            // Only the user name is trimmed, so " admin " finds "admin"; an unknown name and a
            // wrong password give the same error.
            var usuario = await UserManager.FindByNameAsync(model.Usuario.Trim());
            if (usuario == null || !await UserManager.CheckPasswordAsync(usuario, model.Contrasena))
            {
                ModelState.AddModelError("", "Usuario o contraseña incorrectos.");
                return View(model);
            }

            // El ticket lleva el id del usuario; Global.asax lo pone como NameIdentifier del usuario de cada petición.
            var ticket = new FormsAuthenticationTicket(1, usuario.UserName, DateTime.Now, DateTime.Now.Add(FormsAuthentication.Timeout), false, usuario.Id.ToString());
            // No Expires is set, so the browser drops the cookie when it closes, matching the
            // non-persistent ticket; Path must equal FormsCookiePath for
            // FormsAuthentication.SignOut to remove it.
            Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true, Path = FormsAuthentication.FormsCookiePath });

            Session["_IdUsuario"] = usuario.Id;
            // Takes the first active company link: a user without one gets null, and with several
            // links the choice depends on the database's row order.
            Session["_IdEmpresa"] = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == usuario.Id).Select(c => (long?)c.IdEmpresa).FirstOrDefault();
            Session["_UserName"] = usuario.UserName;
            return RedirectToAction("Index", "Home", new { area = "" });
        }

        public ActionResult Logout()
        {
            FormsAuthentication.SignOut();
            // SignOut expires the forms cookie; Abandon discards the session values set at login
            // once this request ends.
            Session.Abandon();
            return RedirectToAction("Login");
        }
    }
}
