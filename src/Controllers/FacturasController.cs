/*
 * Serves a page listing active companies to a signed-in user. It reads the user id from session
 * and sends anyone without one to the Login action of the Seguridad controller.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using MelroraData;
using Base.Infraestructure.Data.Repositories;
using Efacturity.Logic.DataMaestraCuenta;
using Efacturity.Logic.InventarioPlanificador;
using NLog;
using System;
using System.Linq;
using System.Web.Configuration;
using System.Web.Mvc;
using ZalviDex.Services.Enum;

namespace ZalviDex.Controllers
{
    public class FacturasController : Controller
    {
        private NLog.Logger _logger = LogManager.GetLogger("AppDomainLog");
        private Context _context = new Context();

        public FacturasController()
        {
            _context = new Context();
        }

        public ActionResult Listar()
        {
            ListarEmpresaViewModel modelo = new ListarEmpresaViewModel();

            string IdUsuario = null;
            long IdUser = 0;
            if (Session["_IdUsuario"] != null)
                IdUsuario = Session["_IdUsuario"].ToString();
            // Session is the only sign-in check here: a missing "_IdUsuario" entry means no user,
            // whatever else the request carries.
            if (IdUsuario == null)
                return RedirectToAction("Login", "Seguridad", new { Exito = "" });

            long.TryParse(IdUsuario, out IdUser);

            // Only companies with Activo set are listed, and each view item carries just the
            // company id.
            var lstEmpresas = _context.Empresas.Where(c => c.Activo == true).ToList();
            if (lstEmpresas != null)
                modelo.Empresas = lstEmpresas.Select(c => new ItemEmpresaViewModel
                {
                    IdEmpresa = c.IdEmpresa
                }).ToList();

            return View(modelo);
        }
    }
}
