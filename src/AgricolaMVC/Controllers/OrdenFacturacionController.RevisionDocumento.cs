/*
 * Two GET actions of a partial MVC controller build the view model and dropdown lists for one
 * electronic document. RevisionDocumento gets the document's data from
 * documentosElectronicosClient and redirects with an alert when nothing comes back. Otherwise it
 * copies the company's configured additional-information labels and this document's saved values
 * onto the model, then fills the ViewBag lists and renders the view. OrdenAgregarSecuencia gets
 * billing-order data from the same client, reads the matching DocumentoCabecera row and builds its
 * establishment, point-of-sale and payment-method lists from that row. Both use fields shared
 * across the partial class: _context for queries, classCombos for list building, and
 * documentosElectronicosClient, alertController and _logger.
 */
using ApoloData;
using AgricolaData.Entities;
using Efacturity.Logic;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.SessionState;
using ZalviDex.Clases;
using Efacturity.Models;
using ZalviDex.Controllers;
using ZalviDex.Services.Enum;
using ExcelDataReader;

namespace AgricolaMVC.Controllers {
	public partial class OrdenFacturacionController : Controller
    {
		#region Views
		/// <summary>
		/// Documentos Electronicos- Ver Documentos
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		[HttpGet]
        public ActionResult RevisionDocumento(long id)
        {
            try
            {
                // A null result is treated as a document that cannot be edited. The user goes to
                // the DocumentosElectronicos index, and the error alert is put in TempData so it
                // survives the redirect.
                DocumentoElectronicoModel Model = documentosElectronicosClient.GetDatosDocumentElectronico(id);
                if (Model == null)
                {
                    TempData["notification"] = alertController.Alerts("Error", "No se puede editar documentos ya autorizados.", NotificationType.error);
                    return RedirectToAction("Index", "DocumentosElectronicos");
                }
                Persona persona = new Persona();
                CabeceraCamposInformacionAdicional cabecera = new CabeceraCamposInformacionAdicional();
                // GetUserId<long> reads the signed-in user's id as a long. The first active
                // UsuariosxEmpresa row for that user supplies the company that picks the
                // additional-information configuration and scopes the customer list.
                long IdUsuario = User.Identity.GetUserId<long>();
                UsuariosxEmpresa usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                //Campos de informacion Adicional
                CamposInformacionAdicional campos = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa && c.IdTipoDocumento == 2);

                // The configuration row for document type 2 of the user's company holds up to ten
                // field names. The header row with the same type and this document's
                // IdDocumentoCabecera holds their contents. If either row is missing, every
                // additional-information slot keeps what the client returned.
                if (campos != null)
                {
                    cabecera = _context.CabeceraCamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == 2 && c.IdCabecera == Model.IdDocumentoCabecera);
                    if (cabecera != null)
                    {
                        // Each slot is copied only when its configured name is neither null nor
                        // empty, and then both label and content are overwritten together. For
                        // example, with only names 1 and 3 set, slots 2 and 4 through 10 keep the
                        // client's values.
                        if (campos.NombreInformacionAdicional_1 != null && campos.NombreInformacionAdicional_1 != "")
                        {
                            Model.NombreInformacionAdicional_1 = campos.NombreInformacionAdicional_1;
                            Model.InformacionAdicional_1 = cabecera.ContenidoInformacionAdicional_1;
                        }
                        if (campos.NombreInformacionAdicional_2 != null && campos.NombreInformacionAdicional_2 != "")
                        {
                            Model.NombreInformacionAdicional_2 = campos.NombreInformacionAdicional_2;
                            Model.InformacionAdicional_2 = cabecera.ContenidoInformacionAdicional_2;
                        }
                        if (campos.NombreInformacionAdicional_3 != null && campos.NombreInformacionAdicional_3 != "")
                        {
                            Model.NombreInformacionAdicional_3 = campos.NombreInformacionAdicional_3;
                            Model.InformacionAdicional_3 = cabecera.ContenidoInformacionAdicional_3;
                        }
                        if (campos.NombreInformacionAdicional_4 != null && campos.NombreInformacionAdicional_4 != "")
                        {
                            Model.NombreInformacionAdicional_4 = campos.NombreInformacionAdicional_4;
                            Model.InformacionAdicional_4 = cabecera.ContenidoInformacionAdicional_4;
                        }
                        if (campos.NombreInformacionAdicional_5 != null && campos.NombreInformacionAdicional_5 != "")
                        {
                            Model.NombreInformacionAdicional_5 = campos.NombreInformacionAdicional_5;
                            Model.InformacionAdicional_5 = cabecera.ContenidoInformacionAdicional_5;
                        }
                        if (campos.NombreInformacionAdicional_6 != null && campos.NombreInformacionAdicional_6 != "")
                        {
                            Model.NombreInformacionAdicional_6 = campos.NombreInformacionAdicional_6;
                            Model.InformacionAdicional_6 = cabecera.ContenidoInformacionAdicional_6;
                        }
                        if (campos.NombreInformacionAdicional_7 != null && campos.NombreInformacionAdicional_7 != "")
                        {
                            Model.NombreInformacionAdicional_7 = campos.NombreInformacionAdicional_7;
                            Model.InformacionAdicional_7 = cabecera.ContenidoInformacionAdicional_7;
                        }
                        if (campos.NombreInformacionAdicional_8 != null && campos.NombreInformacionAdicional_8 != "")
                        {
                            Model.NombreInformacionAdicional_8 = campos.NombreInformacionAdicional_8;
                            Model.InformacionAdicional_8 = cabecera.ContenidoInformacionAdicional_8;
                        }
                        if (campos.NombreInformacionAdicional_9 != null && campos.NombreInformacionAdicional_9 != "")
                        {
                            Model.NombreInformacionAdicional_9 = campos.NombreInformacionAdicional_9;
                            Model.InformacionAdicional_9 = cabecera.ContenidoInformacionAdicional_9;
                        }
                        if (campos.NombreInformacionAdicional_10 != null && campos.NombreInformacionAdicional_10 != "")
                        {
                            Model.NombreInformacionAdicional_10 = campos.NombreInformacionAdicional_10;
                            Model.InformacionAdicional_10 = cabecera.ContenidoInformacionAdicional_10;
                        }
                    }
                }
                // The person is looked up only for a positive id; with 0 or less the empty Persona
                // created above stays in place.
                if (Model.IdPersona > 0) {
                    persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == Model.IdPersona);
                }
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
                // Establishments are listed for the document's own company, with the document's
                // establishment preselected.
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, Model.IdEmpresa); 
                // A positive establishment narrows the point-of-sale list to that establishment. A
                // null or zero establishment falls back to listing the points of sale of the
                // document's company.
                if (Model.IdEstablecimiento != null && Model.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
                }else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
                }
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(Model.IdFormaPago);
                // Customers are listed for the signed-in user's company, taken from
                // usuarioxEmpresa, not for the document's IdEmpresa.
                ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);

                return View(Model);
            }
            catch (Exception E)
            {
                // Only the exception message is logged. The TempData alert is set before the bare
                // throw, which keeps the original stack trace and lets the exception reach MVC's
                // error handling, so the alert appears only on a later request that reads
                // TempData.
                _logger.Error("OrdenFacturación - RevisiónDocumento: " + E.Message);
                TempData["notification"] = alertController.Alerts("Error", "Hubo un error al consultar la factura. Notificar al área de soporte", NotificationType.error);
                throw;
            }           
        }
      
        /// <summary>
        /// Orden Facturacion- Orden Agregar Secuencial
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult OrdenAgregarSecuencia(long id)
        {
            // Here the data comes from the order-billing call of the client. The DocumentoCabecera
            // row matched by the model's header id supplies the receiving company, the
            // establishment and the payment method used for the lists below.
            DocumentoElectronicoModel Model = documentosElectronicosClient.GetDatosDocumentOrdenFacturacion(id);
            DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == Model.IdDocumentoCabecera);
            Persona persona = new Persona();
            long IdUsuario = User.Identity.GetUserId<long>();
            UsuariosxEmpresa usuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            if (Model.IdPersona > 0)
            {
                persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == Model.IdPersona);
            }
            // Both branches list the establishments of the header's receiving company. The model's
            // establishment is only the preselected value, and a null one leaves nothing selected.
            if (Model.IdEstablecimiento != null)
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimiento(Model.IdEstablecimiento, documento.IdEmpresaReceptora);
                
            }
            else
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimiento(null, documento.IdEmpresaReceptora);
            }
            // Points of sale are scoped to the establishment stored on the header row, not the
            // model's. Only the preselected value comes from the model.
            if (Model.IdPuntoVenta != null)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, documento.IdEstablecimiento);

            }else
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(null,documento.IdEstablecimiento);
            }
            // The payment method to preselect comes from the header row rather than the model.
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(documento.IdFormaPago);          
            return View(Model);
        }
        #endregion
    }
}
