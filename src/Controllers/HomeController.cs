/*
 * Serves the home page by rendering the Index view with no model.
 */
using System.Web.Mvc;

namespace ZalviDex.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
