using System.Web.Mvc;

namespace ZalviDex.Areas.Seguridad
{
    public class SeguridadAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Seguridad";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // Administracion redirige a "IniciarSesion": es el inicio de sesión (Seguridad/Login, fuera del área).
            context.Routes.MapRoute("Seguridad_IniciarSesion", "Seguridad/Administracion/IniciarSesion",
                new { controller = "Seguridad", action = "Login" }, new[] { "ZalviDex.Controllers" });
            // Solo Administracion: /Seguridad/Login es el SeguridadController de la raíz.
            context.MapRoute("Seguridad_default", "Seguridad/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional }, new { controller = "Administracion" },
                new[] { "AgricolaMVC.Areas.Seguridad.Controllers" });
        }
    }
}
