/*
 * Controller whose Index action returns its default view. Each instance also creates a
 * UnidadMedidaClient when it is constructed.
 */
using System;
using System.Data.Entity;
using System.Web;
using System.Web.Mvc;
using System.Security;

using NLog;

namespace ZalviDex.Controllers
{
    public class GastosPersonalesController : Controller
    {
        // GET: GastosPersonales
        Efacturity.Logic.UnidadMedida.UnidadMedidaClient ClaseUnidadMedida = new Efacturity.Logic.UnidadMedida.UnidadMedidaClient();
        public GastosPersonalesController()
        {
        }
        public ActionResult Index()
        {
            return View();
        }

    }
}
