/*
 * Handles the POST of an edited reimbursement invoice for the logged-in user's active company. It
 * reads the company's decimal precision and passes the model to the document service only when
 * model validation passes. On success it redirects to the review page for the returned document
 * header. On any other outcome it rebuilds every dropdown and per-line list the form needs and
 * shows the posted model again. Any exception is logged, and the user is sent to the index with a
 * generic support notice.
 */
using AgricolaData.Entities;
using Efacturity.Logic;
using Efacturity.Models;
using Efacturity.Models.General;
using ETRModel;
using Microsoft.AspNet.Identity;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using ZalviDex.Services.exceptions;
using Efacturity.Models.Identificacion;
using XAdES_BES;
using ZalviDex.Services.Enum;
using ZalviDex.Services.Validators;
using Agricola.Seguridad.Models;
using ApoloWeb.Models;
using ApoloData;
using ZalviDex.Services.Clases;
using System.Net.Http;
using ApoloWeb.Controllers;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        #region Edicion



        /// <summary>
        /// Takes the posted form model and returns either a redirect or the same edit view, which
        /// re-renders with the values the user submitted.
        /// </summary>
        [HttpPost]
        public ActionResult EditarDocumentoElectronico(DocumentoElectronicoFacturadorModel modelo)
        {
            Persona p = new Persona();
            var IdUsuario = User.Identity.GetUserId<long>();

            var usuarioxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            var empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa).FirstOrDefault();
            // Precision defaults to 2 and is replaced only when the company sets NumDecimales; for
            // example, NumDecimales = 4 gives 4.
            int decimales = 2;
            if (empresa.NumDecimales != null)
            {
                decimales = empresa.NumDecimales.Value;
            }
            try
            {
                modelo.NumeroDecimales = decimales;
                var ValidacionSelected = string.IsNullOrEmpty(System.Web.Configuration.WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]) || Convert.ToBoolean(System.Web.Configuration.WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]);
                var telefonoSoporte = System.Web.Configuration.WebConfigurationManager.AppSettings["TelefonoSoporte"] ?? "0900000000";
                if (IdUsuario > 0)
                {
                    // The person is looked up only for a positive user id and must match both that
                    // user and the posted IdPersona.
                    p = _context.Personas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona).FirstOrDefault();
                }

                if (ModelState.IsValid)
                {
                    // The service's Exitoso flag alone decides between the redirect and
                    // re-rendering the form.
                    var result = documentosElectronicosClient.EditarDocumentoReembolso(modelo);
                    if (result.Exitoso)
                    {

                        TempData["notification"] = alertController.Alerts("Edicion", "Se edito correctamente el Documento", ZalviDex.Services.Enum.NotificationType.success);
                        return RedirectToAction("RevisionDocumento", "FacturaReembolso", new { id = result.IdDocumentoCabecera });
                    }

                    // The service's own message is shown, then execution falls through to rebuild
                    // the view.
                    TempData["notification"] = alertController.Alerts("Edicion Factura", result.Mensaje, ZalviDex.Services.Enum.NotificationType.error);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Edicion Factura", "Revise que los datos ingresados sean correctos.", ZalviDex.Services.Enum.NotificationType.error);
                }
                // Both failure paths reach this point, because the view needs its ViewBag lists
                // filled again before it can re-render.
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                if (usuarioxEmpresa != null)
                {
                    // Users flagged for all establishments see every establishment of the company;
                    // otherwise the list is limited to the user's assigned establishment.
                    if (usuarioxEmpresa.TodosEstablecimientos == true)
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa);
                    }
                    else ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa, usuarioxEmpresa.IdEstablecimiento);

                }
                else ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa, usuarioxEmpresa.IdEstablecimiento);
                // The precision is set on the model again so the re-rendered view formats amounts
                // with it.
                modelo.NumeroDecimales = decimales;
                // When a positive establishment is selected, the point-of-sale list is narrowed to
                // it; otherwise the whole company's points of sale are listed.
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa);
                ViewBag.IdTiposEmision = classCombos.ListarComboTipoEmision();

                ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion();
                ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona();
                ViewBag.IdTipoDocumentoObjetoRetencion = classCombos.ListarComboTipoDocumentoObjetoRetencion();

                // For each line, the company catalog is loaded, the line's product name is taken
                // from it, and then that product is removed from the options. For example, catalog
                // {1,2,3} with IdProducto 2 keeps the name of product 2 and leaves options {1,3}.
                foreach (var item in modelo.Items)
                {
                    item.Productos =  catalogosClient.GetProductos(empresa.IdEmpresa);
                    item.NombreProducto = item.Productos.FirstOrDefault(x => x.IdProducto ==  item.IdProducto).Nombre;
                    item.Productos =  item.Productos.Where(x=>x.IdProducto !=  item.IdProducto).ToList();
                }

                foreach (var item in modelo.Items2)
                {
                    // Retention codes come from the tax combo: each option's Value is parsed to
                    // Int64 as the id and its Text becomes the code. For a positive id, the
                    // matching option's text is stored as the selected code.
                    item.Codigos = classCombos.ListarComboImpuesto(null,false).Select(e => new CodigoRetencionModel { IdCodigoRetencion = Convert.ToInt64(e.Value), Codigo = e.Text }).ToList();
                    if (item.IdCodigoRetencion > 0) item.CodigoRetencion = classCombos.ListarComboImpuesto(null, false).FirstOrDefault(e => Convert.ToInt64(e.Value) == item.IdCodigoRetencion).Text;
                }
                return View(modelo);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, with a fixed prefix. The redirect passes
                // an empty message, so the notice in TempData is what the user sees.
                _log.Error("OrdenFacturacion - RegistrarDocumento: " + ex.Message);
                TempData["notification"] = alertController.Alerts("Registro", "Hubo un error. Notificar al área de Soporte.", ZalviDex.Services.Enum.NotificationType.error);
                return RedirectToAction("Index", "FacturaReembolso", new { message = "" });
            }
        }
        #endregion
    }
}
