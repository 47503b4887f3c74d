/*
 * Serves the billing-order form: one action stamps a numbered sequence onto an existing document,
 * and the rest answer the form's calls for products, prices, subtotals, tax totals and the
 * creation of persons and products. Most actions first resolve the signed-in user's company
 * through a UsuariosxEmpresas link and pass its IdEmpresa to catalogosClient,
 * documentosElectronicosClient or the combo builders. The GET actions for persons and products
 * fill ViewBag combo lists and return partial views. Their POST counterparts hand the posted model
 * to a creation service and return its answer as JSON. Feedback for full-page actions travels in
 * TempData["notification"].
 */
using ZalviDex.Clases;
using ZalviDex.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using PelteNex.AgricolaSBUSD;
using Efacturity.Infraestructure.Util;
using Efacturity.LogicNubeSeguridad.FacturaElectronicaService;
using Efacturity.Models;
using Microsoft.AspNet.Identity;
using PelteNex.AgricolaSBUSD.FacturaElectronica;
using ZalviDex.Services.Enum;
using Efacturity.Logic;
using Efacturity.Logic.Productos;
using Efacturity.Logic.General.ConversionTablas;
using Efacturity.Models.General;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {

        [HttpPost]
        public ActionResult OrdenAgregarSecuencia(DocumentoElectronicoModel modelo)
        {
            try
            {
                UnidadMedida getUnidades = _context.UnidadMedidas
                    .FirstOrDefault(c => c.Activo == true && c.Nombre == "Unidad");

                long IdUsuario = User.Identity.GetUserId<long>();
                UsuariosxEmpresa getLocalEmisor = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                // The document is accepted only when the user's company is either its issuer or
                // its receiver; any other id behaves as not found and sends the user back to the
                // order list.
                DocumentoCabecera getDocumento = _context.DocumentoCabecera
                    .FirstOrDefault(c => c.IdDocumentoCabecera == modelo.IdDocumentoCabecera && (c.IdEmpresa == getLocalEmisor.IdEmpresa || c.IdEmpresaReceptora == getLocalEmisor.IdEmpresa));
                if (getDocumento == null)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "No existe el documento.", ZalviDex.Services.Enum.NotificationType.error);
                    return RedirectToAction("ListarOrdenes");
                }
                Establecimiento getEstablecimiento = _context.Establecimientos
                    .FirstOrDefault(c => c.Activo && c.IdEstablecimiento == modelo.IdEstablecimiento);
                PuntoVenta getPuntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.Activo && c.IdPuntoVenta == modelo.IdPuntoVenta);

                // The plan check is made against the receiving company, the same company whose
                // sequence counter is consumed below.
                ConteoDocumentosUsuarios documentoUsuario = conteoDocumentosClass.ConteoDocumentosAutorizados(getDocumento.IdEmpresaReceptora.GetValueOrDefault(), TipoDocumentoPlan.DOCUMENTO);
                // Checking is on when the setting is absent or empty; otherwise the string is
                // parsed with Convert.ToBoolean, so "false" turns it off and any text that isn't a
                // boolean throws and lands in the catch block.
                var verificar = string.IsNullOrEmpty(WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]) || Convert.ToBoolean(WebConfigurationManager.AppSettings["VerificarCantidadDocumentos"]);
                // A fixed fallback number is appended to the expired-plan message when no support
                // phone is configured.
                var TelefonoSoporte = (WebConfigurationManager.AppSettings["TelefonoSoporte"] ?? "0900000000");
                if (documentoUsuario.PlanCaducado && verificar)
                {
                    TempData["notification"] = alertController.Alerts("Registro Agregar Secuencia",
                       conteoDocumentosClass.getMensajePlanCaducado() + TelefonoSoporte, NotificationType.error);

                    return RedirectToAction("Index", "Home", new { id = "" });
                }

                // The counter row is matched on document type, receiving company, establishment
                // and point of sale, so each point of sale keeps its own running number per
                // document type.
                var getSecuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo &&
                                                                    c.IdTipoDocumento == getDocumento.IdTipoDocumento &&
                                                                    c.IdEmpresa == getDocumento.IdEmpresaReceptora &&
                                                                    c.IdEstablecimiento == modelo.IdEstablecimiento &&
                                                                    c.IdPuntoVenta == modelo.IdPuntoVenta);
                if (getSecuencia != null)
                {
                    // A document that already carries a number is never renumbered; it falls
                    // through to the error view, as does the case where no counter row exists.
                    if (getDocumento.Secuencial == null || getDocumento.Secuencial == "")
                    {
                        // For example, establishment code 001, point of sale code 002 and counter
                        // 45 give "001-002-000000045", since D9 left-pads the counter with zeros
                        // to nine digits.
                        getDocumento.Secuencial = getEstablecimiento.Codigo + "-" + getPuntoVenta.Codigo + "-" + getSecuencia.SecuenciaDocumento.ToString("D9");
                        getDocumento.IdFormaPago = modelo.IdFormaPago;
                        getDocumento.IdEstablecimiento = modelo.IdEstablecimiento;
                        getDocumento.IdPuntoVenta = modelo.IdPuntoVenta;
                        getDocumento.FechaEmision = DateTime.Now;
                        getDocumento.Activo = true;
                        getDocumento.FechaModificacion = DateTime.Now;
                        getDocumento.UsuarioModificacion = "SYSTEM";
                        // The counter advances only after its current value has been used, and the
                        // single SaveChanges below writes the document and the counter together.
                        getSecuencia.SecuenciaDocumento = getSecuencia.SecuenciaDocumento + 1;

                        _context.SaveChanges();

                        TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento",
                            ZalviDex.Services.Enum.NotificationType.success);

                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimiento(modelo.IdEstablecimiento, getDocumento.IdEmpresaReceptora);
                        ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);

                        // Redirecting after the save means a browser refresh repeats the GET
                        // rather than this POST; the success notice survives the redirect because
                        // it is held in TempData.
                        return RedirectToAction("OrdenAgregarSecuencia", new
                        {
                            id = modelo.IdDocumentoCabecera
                        });
                    }
                }
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimiento(modelo.IdEstablecimiento, getDocumento.IdEmpresaReceptora);
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.",
                    ZalviDex.Services.Enum.NotificationType.error);
                return View(modelo);
            }
            catch (Exception error)
            {
                // Any exception in the steps above is logged with its stack trace, and the posted
                // model is shown again with a generic support message.
                _logger.Error("OrdenFacturacion - OrdenAgregarSecuencia " + error.Message + " ST: " + error.StackTrace);
                base.TempData["notification"] = alertController.Alerts("Registro", "Hubo un error. Notificar al área de Soporte", ZalviDex.Services.Enum.NotificationType.error);
                return View(modelo);
            }

        }

        [HttpPost]
        public JsonResult GetProductos(DateTime? Fecha)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa getLocalEmisor = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            // The company's product catalogue is fetched for this user and returned as JSON
            // without further filtering.
            var productos = catalogosClient.GetProductos(getLocalEmisor.IdEmpresa, IdUsuario);
            return Json(productos);
        }

        [HttpPost]
        public JsonResult GetPrecioProducto(long id)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa getLocalEmisor = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            // The whole catalogue is fetched and the product is picked out in memory by
            // IdProducto.
            var productos = catalogosClient.GetProductos(getLocalEmisor.IdEmpresa, IdUsuario);
            var producto = productos.FirstOrDefault(x => x.IdProducto == id);
            // A null PrecioManual is sent as its type's default value.
            return Json(new { Costo = producto.Precio, PrecioManual = producto.PrecioManual.GetValueOrDefault() });
        }
        [HttpPost]
        public JsonResult CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            // First, unlike the FirstOrDefault lookups elsewhere, throws InvalidOperationException
            // when the user has no active company link.
            var result = documentosElectronicosClient.CalcularSubtotalProducto(data, _context.UsuariosxEmpresas.First(c => c.Activo && c.IdUsuario == IdUsuario).IdEmpresa);

            return Json(result);
        }

        [HttpPost]
        public JsonResult CalcularTotalesIva(List<ItemDocumentCabeceraModel> items)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            // Item totals and tax are computed by the service for the user's company; this action
            // only resolves the company and relays the result.
            var result = documentosElectronicosClient.CalcularTotalesItems(items, _context.UsuariosxEmpresas.First(c => c.Activo && c.IdUsuario == IdUsuario).IdEmpresa);

            return Json(result);
        }

        [HttpGet]
        public ActionResult RegistrarPersona()
        {
            ItemPersonaViewModel itemPersonaViewModel = new ItemPersonaViewModel();
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona();
            ViewBag.IdRegimen = classCombos.ListarComboRegimen();
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion();

            return PartialView("_RegistrarPersona", itemPersonaViewModel);
        }

        [HttpPost]
        public JsonResult RegistrarPersona(ItemPersonaViewModel modelo)
        {
            try
            {
                RegistroPersonaRespuestaModel respuesta = documentosElectronicosClient.CrearPersona(modelo);

                return Json(respuesta);
            }
            catch (Exception e)
            {
                // The message is stored before rethrowing; throw; keeps the original stack trace
                // and leaves the error response to the framework.
                TempData["MensajeError"] = "Error al Registrar Persona.";
                throw;
            }
        }
        public ActionResult RegistrarProducto()
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            // This lookup matches the user's first company link whether or not it is active.
            UsuariosxEmpresa getLocalEmisor = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            ItemProductoViewModel itemProductoViewModel = new ItemProductoViewModel();
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo();
            // Units of measure are listed for the user's company with nothing preselected.
            ViewBag.IdUnidadMedida = classCombos.ListarComboTipoUnidadMedida(null, getLocalEmisor.IdEmpresa);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto();
            return PartialView("_RegistrarProducto", itemProductoViewModel);
        }

        [HttpPost]
        public JsonResult RegistrarProducto(ItemProductoViewModel modelo)
        {
            // No company or user is resolved here; the model goes straight to
            // ClaseProducto.CrearProducto and its result is serialized unchanged.
            var result = ClaseProducto.CrearProducto(modelo);
            return Json(result);
        }
    }
}
