/*
 * Declares an MVC controller that defines no actions.
 */
using System.Web;
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class ArchivoP12Controller : Controller
    {
    }
}
