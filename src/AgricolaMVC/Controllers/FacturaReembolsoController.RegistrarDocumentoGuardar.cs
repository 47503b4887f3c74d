/*
 * Handles the posted reimbursement-invoice form and computes access keys. RegistrarDocumento first
 * resolves the signed-in user's active company link and the company. It redirects away when the
 * document plan has expired. Otherwise it asks documentosElectronicosClient to create the document
 * and redirects to the review page on success. On failure or invalid input it rebuilds every
 * dropdown the view needs and shows the form again. ClaveAcceso is a separate helper that joins
 * the key fields and appends a modulo-11 check digit.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.Models;
using ZalviDex.Models.Common;
using ZalviDex.Services.Enum;
using Base.Comun.Util;
using Base.Infraestructure.Data.DbEnum;
using Efacturity.Logic;
using Efacturity.Models;
using Efacturity.Models.General;
using ExcelDataReader;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using static ZalviDex.Models.Common.Constante;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        /// <summary>
        /// There are four outcomes. An expired plan redirects to Home. A successful creation
        /// redirects to RevisionDocumento with the new header id. Any exception redirects to the
        /// reimbursement Index. Everything else returns the same view with the posted model.
        /// Notifications go through TempData so they survive the redirect.
        /// </summary>
        [HttpPost]
        public ActionResult RegistrarDocumento(Efacturity.Models.DocumentoElectronicoFacturadorModel modelo)
        {
            var p = new Persona();
            long IdUsuario = User.Identity.GetUserId<long>();
            var usuarioxEmpresa = _context.UsuariosxEmpresas
                .FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa);
            // Uses the company's decimal places, or 2 when NumDecimales is null. The value is
            // copied onto the model so the redisplayed form keeps the same precision.
            var NumeroDecimales = empresa.NumDecimales ?? 2;
            try
            {
                modelo.NumeroDecimales = NumeroDecimales;
                // A missing or empty setting turns the plan check on. Any other value goes through
                // Convert.ToBoolean, so text other than true or false throws FormatException and
                // lands in the catch block.
                bool verificarCantidadDocumentos = string.IsNullOrEmpty(System.Web.Configuration.WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]) ? true :
                    System.Convert.ToBoolean(System.Web.Configuration.WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]);
                // This support phone is appended to the expired-plan message. A built-in fallback
                // is used when the setting is absent.
                var telfSoporte = System.Web.Configuration.WebConfigurationManager.AppSettings["TelefonoSoporte"] ?? "0990000000";
                if (IdUsuario > 0)
                {
                    p = _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona);
                }

                // Only PlanCaducado is read from the count, and it blocks registration only while
                // verificarCantidadDocumentos is true.
                var conteo = conteoDocumentosClass.ConteoDocumentosAutorizados(empresa.IdEmpresa, TipoDocumentoPlan.Factura);

                if (conteo.PlanCaducado && verificarCantidadDocumentos)
                {
                    TempData["notification"] = alertController.Alerts("Registro Factura", conteoDocumentosClass.getMensajePlanCaducado() + telfSoporte, NotificationType.error);
                    return RedirectToAction("Index", "Home", new { MenuActivo = "" });
                }

                if (ModelState.IsValid)
                {
                    // Exitoso decides the path. On failure, Mensaje is shown as it is. On success,
                    // IdDocumentoCabecera becomes the id of the review page.
                    var documento = documentosElectronicosClient.CrearDocumentoReembolso(modelo, null);
                    if (documento.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento", NotificationType.success);
                        return RedirectToAction("RevisionDocumento", "FacturaReembolso", new { id = documento.IdDocumentoCabecera });
                    }
                    else
                    {
                        TempData["notification"] = alertController.Alerts("Registro Factura", documento.Mensaje, NotificationType.error);
                    }
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro Factura", "Revise que los datos ingresados sean correctos.", NotificationType.error);
                }


                // From here on the form is shown again, so every ViewBag list must be rebuilt,
                // because MVC does not keep them between requests.
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
                if (usuarioxEmpresa != null)
                {
                    if (usuarioxEmpresa.TodosEstablecimientos == true)
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa);
                    }
                    else
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa, usuarioxEmpresa.IdEstablecimiento);
                    }
                }
                else
                {
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuarioxEmpresa.IdEmpresa, usuarioxEmpresa.IdEstablecimiento);
                }
                modelo.NumeroDecimales = NumeroDecimales;
                // When an establishment above zero is chosen, points of sale are filtered by it.
                // Otherwise all points of sale of the company are offered.
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }

                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa);
                ViewBag.IdTiposEmision = classCombos.ListarComboTipoEmision();
                ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion();
                ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona();
                ViewBag.IdTipoDocumentoObjetoRetencion = classCombos.ListarComboTipoDocumentoObjetoRetencion();
                // The product catalogue is fetched again for each line. The line's display name is
                // taken from its selected product, and that product is then removed from the
                // line's own options.
                foreach (var item in modelo.Items)
                {
                    item.Productos = catalogosClient.GetProductos(empresa.IdEmpresa);
                    item.NombreProducto = item.Productos.FirstOrDefault(x => x.IdProducto == item.IdProducto).Nombre;
                    item.Productos = item.Productos.Where(x => x.IdProducto != item.IdProducto).ToList();
                }

                foreach (var item in modelo.Items2)
                {
                    // Retention-code options come from the tax combo, with each option's Value
                    // converted to a long id and its Text used as the code. A line whose
                    // IdCodigoRetencion is above zero also gets the text of its matching option.
                    item.Codigos = classCombos.ListarComboImpuesto(null, false).Select(e => new CodigoRetencionModel() { IdCodigoRetencion = Convert.ToInt64(e.Value), Codigo = e.Text }).ToList();
                    if (item.IdCodigoRetencion > 0)
                    {
                        item.CodigoRetencion = classCombos.ListarComboImpuesto(null, false).FirstOrDefault(e => Convert.ToInt64(e.Value) == item.IdCodigoRetencion).Text;
                    }
                }

                return View(modelo);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The user sees a generic support notice.
                _log.Error("OrdenFacturacion - RegistrarDocumento: " + ex.Message);
                TempData["notification"] = alertController.Alerts("Registro", "Hubo un error. Notificar al área de Soporte.", NotificationType.error);
                return RedirectToAction("Index", "FacturaReembolso", new { MenuActivo = "" });
            }
        }
        /// <summary>
        /// Concatenates the fields in order, appends a constant "1", then weights the digits
        /// 7,6,5,4,3,2 and starts again at 7. The check digit is 11 minus the weighted sum modulo
        /// 11, where 11 becomes 0 and 10 becomes 1. Example: fields joined to "12" give v "121";
        /// the sum is 1·7+2·6+1·5 = 24, 24 mod 11 = 2 and 11−2 = 9, so the result is "1219". Any
        /// non-digit character makes Convert.ToInt32 throw, and the exception is rethrown
        /// unchanged.
        /// </summary>
        public string ClaveAcceso(string fecha, string tipoComprobante, string rucEmpresa, string producionPrueba, string estab, string ptoEmi, string secuencial, string idcod)
        {
            try
            {
                int N = 0;
                int f = 7;
                string v = (fecha + tipoComprobante + rucEmpresa + producionPrueba + estab + ptoEmi + secuencial + idcod) + "1";
                char[] n = v.ToCharArray();
                foreach (var d in n)
                {
                    N += Convert.ToInt32(d.ToString()) * f;
                    f--;
                    if (f == 1)
                    {
                        f = 7;
                    }
                }
                int RstDiv = N % 11;
                RstDiv = 11 - RstDiv;
                if (RstDiv == 11)
                {
                    RstDiv = 0;
                }

                if (RstDiv == 10)
                {
                    RstDiv = 1;
                }

                return v = "" + v + RstDiv;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
