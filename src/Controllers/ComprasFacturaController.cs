/*
 * Declares an MVC controller that sets up an NLog logger and a MelroraData context but defines no
 * actions that use them.
 */
using MelroraData;
using System.Web;
using System.Web.Mvc;
using NLog;

namespace ZalviDex.Controllers
{
    public class ComprasFacturaController : Controller
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        private MelroraData.Context _context = new MelroraData.Context();
        public ComprasFacturaController()
        {
            _context = new Context();
        }
    }
}
