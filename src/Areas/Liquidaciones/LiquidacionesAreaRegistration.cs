/*
 * Maps Liquidaciones/{controller}/{action}/{id} with Index as the default action and an optional
 * id, and searches for controllers only in the area's Controllers namespace.
 */
using System.Web.Mvc;

namespace ZalviDex.Areas.Liquidaciones
{
    public class LiquidacionesAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Liquidaciones";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute("Liquidaciones_default", "Liquidaciones/{controller}/{action}/{id}",
                new { action = "Index", id = UrlParameter.Optional },
                new[] { "ZalviDex.Areas.Liquidaciones.Controllers" });
        }
    }
}
