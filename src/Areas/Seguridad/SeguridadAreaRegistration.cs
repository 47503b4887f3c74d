using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace ZalviDex.Areas.Seguridad
{
    public class SeguridadAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Seguridad";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // Administracion redirige a "IniciarSesion": es el inicio de sesión (Seguridad/Login, fuera del área).
            // Solo para las peticiones: los enlaces al inicio de sesión siguen siendo /Seguridad/Login.
            context.Routes.MapRoute("Seguridad_IniciarSesion", "Seguridad/Administracion/IniciarSesion",
                new { controller = "Seguridad", action = "Login" }, new { entrante = new SoloPeticiones() }, new[] { "ZalviDex.Controllers" });
            // Solo Administracion: /Seguridad/Login es el SeguridadController de la raíz.
            context.MapRoute("Seguridad_default", "Seguridad/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }, new { controller = "Administracion" },
                new[] { "AgricolaMVC.Areas.Seguridad.Controllers" });
        }

        private class SoloPeticiones : IRouteConstraint
        {
            public bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
            {
                return routeDirection == RouteDirection.IncomingRequest;
            }
        }
    }
}
