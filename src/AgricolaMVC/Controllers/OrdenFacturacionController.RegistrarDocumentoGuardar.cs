/*
 * Handles the POST that submits an electronic invoice built on the billing-order screen. It
 * resolves the signed-in user's active company, then stops early if the company's invoice plan has
 * expired and checking is enabled. Otherwise it sends the model to the documents client and, on
 * success, redirects to the review page. On a failed save or invalid input it rebuilds every
 * dropdown the form needs and shows the same view again with the entered data and an error
 * notification.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.Models;
using ZalviDex.Services;
using ZalviDex.Services.Enum;
using ZalviDex.ViewModels;
using ZalviDex.ViewModels.General;
using ZalviDex.ViewModels.Maestros;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using System.Data.Entity;
using ExcelDataReader;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Efacturity.Logic;
using AgricolaData.Models;
using ApoloData;
using ZalviDex.ViewModels.Maestro;
using NLog;
using ApoloData.Utils.AuthUtils;
using ZalviDex.ViewModels.Apolo;
using Efacturity.Models;
using System.Xml.Serialization;
using Efacturity.Models.General;
using Hangfire;
using System.Data.SqlClient;
using System.Configuration;
using Base.Infraestructure.Services.Security;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        /// <summary>
        /// Returns one of three outcomes: a redirect to Home when the plan is expired, a redirect
        /// to RevisionDocumento after a successful save, or the redisplayed form. Any exception
        /// inside the try block leads instead to a redirect to the documents index.
        /// </summary>
        [HttpPost]
        public ActionResult RegistrarDocumento(DocumentoElectronicoModel modelo)
        {
            Persona persona = new Persona();
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
            Empresa empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == usuario.IdEmpresa).FirstOrDefault();
            // Falls back to 2 decimals when the company has no value set.
            int NumDecimales = empresa.NumDecimales ?? 2;

            try
            {
                modelo.NumeroDecimales = NumDecimales;

                // Plan checking is on when the setting is missing or empty; otherwise the text is
                // parsed, so "false" turns it off. Text that is not a boolean makes
                // Convert.ToBoolean throw, which the catch block turns into the generic error
                // redirect.
                bool VerificarCantidadDocumentos = String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VerificarCantidadDocumentos"]) || Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["VerificarCantidadDocumentos"]);
                // The support phone is appended to the expired-plan message, with a default number
                // used when the setting is absent.
                string telefonoSoporte = System.Configuration.ConfigurationManager.AppSettings["TelefonoSoporte"] ?? "0990000000";

                if (IdUsuario > 0)
                {
                    // Needs the person to belong to this user and match the posted IdPersona;
                    // yields null when nothing matches.
                    persona = _context.Personas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdPersona == modelo.IdPersona).FirstOrDefault();
                }

                // Counts the company's authorized invoices against its plan; only the PlanCaducado
                // flag is used here.
                ConteoDocumentosUsuarios ConteoDocumentos = conteoDocumentosClass.ConteoDocumentosAutorizados(empresa.IdEmpresa, TipoDocumentoPlan.Factura);

                if (ConteoDocumentos.PlanCaducado && VerificarCantidadDocumentos)
                {
                    TempData["notification"] = alertController.Alerts("Registro Factura", conteoDocumentosClass.getMensajePlanCaducado() + telefonoSoporte, NotificationType.error);
                    return RedirectToAction("Index", "Home", new { area = "" });
                }

                if (ModelState.IsValid)
                {
                    // The client call does the actual creation; its result carries the success
                    // flag, the error message and the new header id.
                    var result = documentosElectronicosClient.CrearDocumento(modelo);

                    if (result.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se registro correctamente el Documento", NotificationType.success);
                        return RedirectToAction("RevisionDocumento", new { id = result.IdDocumentoCabecera });
                    }
                    else
                    {
                        TempData["notification"] = alertController.Alerts("Registro Factura", result.Mensaje, NotificationType.error);
                    }
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro Factura", "Revise que los datos ingresados sean correctos.", NotificationType.error);
                }

                // Reached only on a failed save or an invalid model, so the form can be shown
                // again with its lists filled.
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                if (usuario != null)
                {
                    if (usuario.TodosEstablecimientos.GetValueOrDefault())
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuario.IdEmpresa);
                    }
                    else
                    {
                        ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuario.IdEmpresa, usuario.IdEstablecimiento);
                    }
                }
                else
                {
                    ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, usuario.IdEmpresa, usuario.IdEstablecimiento);
                }

                modelo.NumeroDecimales = NumDecimales;

                // With an establishment chosen, points of sale are listed for that establishment;
                // otherwise they are listed for the whole company.
                if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, empresa.IdEmpresa);
                }

                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
                // The person list is built with no preselected value.
                ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, empresa.IdEmpresa);

                // Each item line gets the company's full product list with its chosen product
                // removed, and that product's name is kept in NombreProducto. The catalog is
                // fetched once per item.
                foreach (var item in modelo.Items)
                {
                    item.Productos = catalogosClient.GetProductos(empresa.IdEmpresa);
                    item.NombreProducto = item.Productos.FirstOrDefault(x => x.IdProducto == item.IdProducto)?.Nombre;
                    item.Productos = item.Productos.Where(x => x.IdProducto != item.IdProducto).ToList();
                }

                return View(modelo);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                _log.Error($"OrdenFacturacion - RegistrarDocumento: {e.Message}");
                TempData["notification"] = alertController.Alerts("Registro", "Hubo un error. Notificar al área de Soporte.", NotificationType.error);
                return RedirectToAction("Index", "DocumentosElectronicos", new { area = "" });
            }
        }
    }
}
