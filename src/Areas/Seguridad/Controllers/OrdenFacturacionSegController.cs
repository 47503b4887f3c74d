/*
 * Empty MVC controller in the Seguridad area; it declares no actions.
 */
using System.Web.Mvc;

namespace ZalviDex.Areas.Seguridad.Controllers
{
    public class OrdenFacturacionSegController : Controller
    {
    }
}
