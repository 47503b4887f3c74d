/*
 * Adds two actions to the order-billing controller: a POST that checks and submits an electronic
 * document through the documents client, and a GET that returns matching products as JSON. The
 * POST first finds the current user's active company link and company. The company's decimal
 * setting and IDs feed both the model and the dropdown lists that are rebuilt whenever the form is
 * shown again. Failed checks and client errors both end by filling the ViewBag lists again and
 * returning the same view with the posted model. Success redirects to the review page of the
 * created document.
 */
using AgricolaMVC.Controllers.Filters;
using AgricolaMVC.Controllers.Servicios;
using AgricolaMVC.ViewModels.VMCore;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.Controllers.Filters;
using ZalviDex.Models;
using ZalviDex.Reportes.Tools;
using ZalviDex.Services.Enum;
using Efacturity.Logic;
using Efacturity.Models;
using Efacturity.Models.Exceptions;
using Efacturity.Models.General;
using Microsoft.AspNet.Identity;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Web.Mvc;
using UAFE;
using UAFE.ViewModels;
using ApoloData.Clases.Constantes;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        [HttpPost]
        public ActionResult RegistrarDocumentoPrueba(DocumentoElectronicoModel modelo)
        {

            long valor = 0;
            AgricolaData.Entities.Persona _persona = new AgricolaData.Entities.Persona();
            var IdUsuario = User.Identity.GetUserId<long>();
            var _usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
            var _empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == _usuarioxEmpresa.IdEmpresa);
            // A null NumDecimales falls back to 2, and a company storing 4 gives 4. These lookups
            // run before the try block, so any exception they raise is not handled by the catch
            // below and goes to the caller.
            int decimales_a_mostrar = (int)(_empresa.NumDecimales == null ? 2 : _empresa.NumDecimales);
            modelo.NumeroDecimales = decimales_a_mostrar;

            try
            {

                // The persona lookup runs only for a positive user id, and it also requires the
                // persona to belong to that user.
                if (IdUsuario > 0)
                {
                    _persona = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona);
                }

                // A missing discount percentage becomes zero, so the client receives a concrete
                // value.
                if (modelo.PorcentajeDescuento == null)
                {
                    modelo.PorcentajeDescuento = 0.00m;
                }

                DateTime fechaEmision = modelo.FechaEmision;
                // All checks below run even after one fails, and the flag only collects the
                // result. Each failure overwrites the same TempData notification, so only the last
                // failing message is shown. For example, a missing payment form plus a missing
                // point of sale shows only the point-of-sale message.
                bool datosCorrectos = true;

                // An unbound or empty date arrives as DateTime.MinValue, so that value marks a
                // missing issue date.
                if (fechaEmision == DateTime.MinValue)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la fecha de emisión sea correcta.", NotificationType.error);
                    datosCorrectos = false;
                }
                // Zero or negative credit days are rejected as well as null.
                if (modelo.DiasCredito == null || modelo.DiasCredito <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que los días de crédito sean correctos.", NotificationType.error);
                    datosCorrectos = false;
                }
                if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la forma de pago sea correcta.", NotificationType.error);
                    datosCorrectos = false;
                }
                if (modelo.IdEstablecimiento == null || modelo.IdEstablecimiento <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que el establecimiento sea el correcto.", NotificationType.error);
                    datosCorrectos = false;
                }
                if (modelo.IdPuntoVenta == null || modelo.IdPuntoVenta <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que el punto de venta sea el correcto.", NotificationType.error);
                    datosCorrectos = false;
                }
                if (modelo.IdPersona <= 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que la persona sea la correcta.", NotificationType.error);
                    datosCorrectos = false;
                }
                if (modelo.Items.Count() == 0)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Factura debe tener al menos un item agregado.", NotificationType.error);
                    datosCorrectos = false;
                }

                // Submission needs both model-binding validity and the manual checks; otherwise
                // control falls through to show the form again with its lists rebuilt.
                if (ModelState.IsValid && datosCorrectos)
                {

                    var respuesta = documentosElectronicosClient.CrearDocumento(modelo);

                    // An unsuccessful response is turned into an exception, so the catch block
                    // logs its message, shows it to the user and redisplays the form.
                    if (!respuesta.Exitoso)
                    {
                        throw new Exception(respuesta.Mensaje);
                    }

                    TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento", NotificationType.success);
                    // The header id returned by the client decides which document the review page
                    // opens.
                    return RedirectToAction("RevisionDocumento", new { id = respuesta.IdDocumentoCabecera });


                }


                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                var _usuarioxEmpresa1 = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                if (_usuarioxEmpresa1 != null)
                {
                    if (_usuarioxEmpresa1.TodosEstablecimientos == true)
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, _usuarioxEmpresa.IdEmpresa);
                    }
                    else
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, _usuarioxEmpresa.IdEmpresa, _usuarioxEmpresa.IdEstablecimiento);
                    }
                }
                else
                {
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, _usuarioxEmpresa.IdEmpresa, _usuarioxEmpresa.IdEstablecimiento);
                }
                modelo.NumeroDecimales = decimales_a_mostrar;

                // When an establishment is chosen, the point-of-sale list is filtered by it.
                // Otherwise the list holds every point of sale of the company.
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, _empresa.IdEmpresa);
                }

                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, _empresa.IdEmpresa);

                return View(modelo);


            }
            catch (Exception e)
            {
                // The same dropdowns are rebuilt as in the normal path, except that the
                // establishment list here is always company-wide, without the per-user limit.
                _logger.Error(e.Message);
                TempData["notification"] = alertController.Alerts("Registro", e.Message, NotificationType.error);
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, _usuarioxEmpresa.IdEmpresa);
                modelo.NumeroDecimales = decimales_a_mostrar;

                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, _empresa.IdEmpresa);
                }

                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, _empresa.IdEmpresa);
                return View(modelo);
            }
        }

        [HttpGet]
        public JsonResult BuscarProducto(string texto)
        {
            try
            {

                var IdUsuario = User.Identity.GetUserId<long>();

                var _usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

                // The search is scoped to the user's active company and passes the user id along
                // to the catalog client.
                var productos = catalogosClient.GetProductosBusqueda(_usuarioxEmpresa.IdEmpresa, texto, IdUsuario);
                // Only id and name are sent back, and at most 100 entries, so large catalogs keep
                // the JSON response small.
                var resultado = productos.Select(x => new
                {
                    Id = x.IdProducto,
                    Nombre = x.Nombre
                }).Take(100).ToList();

                // AllowGet is needed because MVC blocks JSON responses to GET requests by default.
                return Json(resultado, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {

                // A bare throw rethrows the exception with its original stack trace.
                throw;
            }
        }
    }
}
