/*
 * Builds the review form for an existing reimbursement invoice. The document is fetched through
 * documentosElectronicosClient, and a null result sends the user back to the index. Otherwise the
 * model is filled in three steps: the additional-information labels the user's company has set up
 * for document type 2 are matched with the values saved against the document header, the customer
 * record is looked up, and the ViewBag dropdown lists are built. Any failure is logged, a
 * notification is put in TempData, and the exception is rethrown.
 */
using AgricolaData.Entities;
using AgricolaMVC.Controllers;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.Services.Enum;
using ApoloData;
using Efacturity.Logic;
using Efacturity.Models;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNet.Identity;
using System;
using System.Data;
using System.Data.Entity.Validation;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;
using static System.Exception;
using Exception = System.Exception;
using File = System.IO.File;
using Newtonsoft.Json;
using AgricolaMVC.Services;
using Twilio.Http;
using Microsoft.Reporting.WebForms;
using ZalviDex.WSDTECWebService;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {




        #region Editar FACTURA
        /// <summary>
        /// GET action that takes the document id. It returns either the filled review view or a
        /// redirect to the index.
        /// </summary>
        [HttpGet]
        public ActionResult RevisionDocumento(long id)
        {
            // Every step, including the client call and the database lookups, runs inside this
            // try. A failure anywhere ends up in the catch below, which logs it and then rethrows
            // it.
            try
            {
                //Consultar Datos
                DocumentoElectronicoFacturadorModel Model = documentosElectronicosClient.GetDatosReembolsoDocumentElectronico(id);
                // A null model stops the request before any database work. The error notification
                // goes into TempData, so it survives the redirect to FacturaReembolso/Index.
                if (Model == null)
                {
                    TempData["notification"] = alertController.Alerts("Error", "No se puede editar documentos ya autorizados.", NotificationType.error);
                    return RedirectToAction("Index", "FacturaReembolso");

                }
                Persona persona = new Persona();

                //Datos Cabecera InformacionAdicicional ---------------------------------------
                CabeceraCamposInformacionAdicional cabeceraCamposInformacionAdicional = new CabeceraCamposInformacionAdicional();
                // The signed-in user's id is read as a long. It is used to find the user's active
                // company assignment, and that company decides which additional-information setup
                // and customer list apply.
                long IdUsuario = User.Identity.GetUserId<long>();

                //-----USUARIO X EMPRESA
                UsuariosxEmpresa usuarioxEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();
                //----COLOCAR CAMPOS DE INFORMACION ADICIONAL-------
                CamposInformacionAdicional campos = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdEmpresa == usuarioxEmpresa.IdEmpresa && c.IdTipoDocumento == 2).FirstOrDefault();//CAMPOS INFORMACION ADICIONAL
                // campos holds the company's labels for up to ten additional-information slots on
                // document type 2. Model values are changed only when this setup exists and the
                // document header also has a matching active content row.
                if (campos != null)
                {
                    // The content row is matched on the same document type 2 and on the model's
                    // IdDocumentoCabecera, so the saved values belong to this document's header.
                    cabeceraCamposInformacionAdicional = _context.CabeceraCamposInformacionAdicionals.Where(c => c.Activo && c.IdTipoDocumento == 2 && c.IdCabecera == Model.IdDocumentoCabecera).FirstOrDefault();
                    if (cabeceraCamposInformacionAdicional != null)
                    {
                        // Each of the ten slots below follows the same rule. When the configured
                        // label is non-empty, the label and its saved content are copied together.
                        // When it is null or empty, that slot keeps whatever the client returned.
                        // Example: label 1 is "Lote" and label 2 is empty, so only slot 1 gets its
                        // name and content.
                        if (campos.NombreInformacionAdicional_1 != null && campos.NombreInformacionAdicional_1 != "")
                        {
                            Model.NombreInformacionAdicional_1 = campos.NombreInformacionAdicional_1;
                            Model.InformacionAdicional_1 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_1;
                        }

                        if (campos.NombreInformacionAdicional_2 != null && campos.NombreInformacionAdicional_2 != "")
                        {
                            Model.NombreInformacionAdicional_2 = campos.NombreInformacionAdicional_2;
                            Model.InformacionAdicional_2 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_2;
                        }
                        if (campos.NombreInformacionAdicional_3 != null && campos.NombreInformacionAdicional_3 != "")
                        {
                            Model.NombreInformacionAdicional_3 = campos.NombreInformacionAdicional_3;
                            Model.InformacionAdicional_3 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_3;
                        }

                        if (campos.NombreInformacionAdicional_4 != null && campos.NombreInformacionAdicional_4 != "")
                        {
                            Model.NombreInformacionAdicional_4 = campos.NombreInformacionAdicional_4;
                            Model.InformacionAdicional_4 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_4;
                        }
                        if (campos.NombreInformacionAdicional_5 != null && campos.NombreInformacionAdicional_5 != "")
                        {
                            Model.NombreInformacionAdicional_5 = campos.NombreInformacionAdicional_5;
                            Model.InformacionAdicional_5 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_5;
                        }
                        if (campos.NombreInformacionAdicional_6 != null && campos.NombreInformacionAdicional_6 != "")
                        {
                            Model.NombreInformacionAdicional_6 = campos.NombreInformacionAdicional_6;
                            Model.InformacionAdicional_6 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_6;
                        }
                        if (campos.NombreInformacionAdicional_7 != null && campos.NombreInformacionAdicional_7 != "")
                        {
                            Model.NombreInformacionAdicional_7 = campos.NombreInformacionAdicional_7;
                            Model.InformacionAdicional_7 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_7;
                        }
                        if (campos.NombreInformacionAdicional_8 != null && campos.NombreInformacionAdicional_8 != "")
                        {
                            Model.NombreInformacionAdicional_8 = campos.NombreInformacionAdicional_8;
                            Model.InformacionAdicional_8 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_8;
                        }
                        if (campos.NombreInformacionAdicional_9 != null && campos.NombreInformacionAdicional_9 != "")
                        {
                            Model.NombreInformacionAdicional_9 = campos.NombreInformacionAdicional_9;
                            Model.InformacionAdicional_9 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_9;
                        }
                        if (campos.NombreInformacionAdicional_10 != null && campos.NombreInformacionAdicional_10 != "")
                        {
                            Model.NombreInformacionAdicional_10 = campos.NombreInformacionAdicional_10;
                            Model.InformacionAdicional_10 = cabeceraCamposInformacionAdicional.ContenidoInformacionAdicional_10;
                        }
                    }
                }


                //INFORMACION PERSONA
                if (Model.IdPersona > 0)
                {
                    persona = _context.Personas.Where(c => c.Activo && c.IdPersona == Model.IdPersona).FirstOrDefault();
                }

                // The company dropdown is built with no preselected value.
                ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(Model.IdEstablecimiento, Model.IdEmpresa, null);
                // The point-of-sale list depends on the establishment. When IdEstablecimiento has
                // a value above zero, the list is filtered by that establishment. When it is null
                // or 0, the company-wide list for Model.IdEmpresa is used instead.
                if (Model.IdEstablecimiento != null && Model.IdEstablecimiento > 0)
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(Model.IdPuntoVenta, Model.IdEstablecimiento);
                }
                else
                {
                    ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(Model.IdPuntoVenta, Model.IdEmpresa);
                }
                ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(Model.IdFormaPago);
                // The customer dropdown is filtered by the signed-in user's company, not by
                // Model.IdEmpresa. The document's IdPersona is passed as the selected value.
                ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, usuarioxEmpresa.IdEmpresa);



                // Renders the view that matches this action's name, passing the model filled in
                // above.
                return View(Model);
            }

            catch (Exception ex)
            {
                // Only the exception message goes into the log, prefixed with the action name, so
                // the stack trace is not written there.
                _logger.Error("OrdenFacturación - RevisiónDocumento: " + ex.Message);
                TempData["notification"] = alertController.Alerts("Error", "Hubo un error al consultar la factura. Notificar al área de soporte", NotificationType.error);
                // A bare throw rethrows the exception and keeps its original stack trace. The
                // request therefore still fails through the MVC error pipeline, and the TempData
                // notification set just before is left for a later request to show.
                throw;


            }
        }
        #endregion
    }
}
