using System;
using System.Configuration;
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using Base.Infraestructura.Data;
using Base.Infraestructure.Security.Managers;
using Microsoft.Owin;
using ZalviDex.Clases;

namespace ZalviDex
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            // La base de datos vive en la carpeta de trabajo del host (carpeta de datos).
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.CurrentDirectory);
            ConfiguracionSQLite.CrearBaseDatosSiFalta(Path.Combine(Environment.CurrentDirectory, "zalvidex.db"), Server.MapPath("~/App_Data/zalvidex.sql"));

            // Lo que GetOwinContext().GetUserManager<T>() da en cada petición.
            OwinContext.CreatePerOwinContext(c => new BaseDbContext("DefaultConnection"));
            OwinContext.CreatePerOwinContext(BaseUserManager.Create);
            OwinContext.CreatePerOwinContext(BaseRoleManager.Create);

            // El usuario de cada petición se distingue por su id (su único claim además del nombre).
            AntiForgeryConfig.UniqueClaimTypeIdentifier = ClaimTypes.NameIdentifier;
            ValueProviderFactories.Factories.Add(new FormularioMultipartUtf8());
            AreaRegistration.RegisterAllAreas();
            // Toda acción pide haber iniciado sesión (Forms la lleva a Seguridad/Login), salvo las [AllowAnonymous].
            GlobalFilters.Filters.Add(new AuthorizeAttribute());
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            // Los documentos firmados que el SRI aún no autorizó se consultan cada MinutosAutorizacionPendientes (0: nunca).
            int minutos = int.TryParse(ConfigurationManager.AppSettings["MinutosAutorizacionPendientes"], out var m) ? m : 0;
            if (minutos > 0)
                autorizacionPendientes = new Timer(_ => AutorizarPendientes(), null, TimeSpan.FromMinutes(minutos), TimeSpan.FromMinutes(minutos));
        }

        private static Timer autorizacionPendientes;
        private static int autorizando;

        /// <summary>Una pasada de ServicioDocElectronicosClass, nunca dos a la vez.</summary>
        public static void AutorizarPendientes()
        {
            if (Interlocked.Exchange(ref autorizando, 1) == 1) return;
            try
            {
                new ServicioDocElectronicosClass().EnvioDocumentosPendientesAutorizacion(null).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetLogger("AppDomainLog").Error("Autorización de pendientes: " + ex);
            }
            finally
            {
                Interlocked.Exchange(ref autorizando, 0);
            }
        }

        // El usuario del ticket de Forms (su cookie) pasa a ser un ClaimsPrincipal cuyo NameIdentifier es su id.
        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            var cookie = Request.Cookies[FormsAuthentication.FormsCookieName];
            var ticket = Request.IsAuthenticated && cookie != null ? FormsAuthentication.Decrypt(cookie.Value) : null;
            if (ticket != null && !ticket.Expired) Context.User = UsuarioDelTicket(ticket);
        }

        public static ClaimsPrincipal UsuarioDelTicket(FormsAuthenticationTicket ticket)
        {
            return new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, ticket.Name), new Claim(ClaimTypes.NameIdentifier, ticket.UserData) }, "Forms"));
        }

        protected void Application_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            SynchronizationContext.SetSynchronizationContext(new ContextoPeticion(Context));
        }

        protected void Application_EndRequest(object sender, EventArgs e)
        {
            OwinContext.Dispose(Context.Items);
        }
    }
}
