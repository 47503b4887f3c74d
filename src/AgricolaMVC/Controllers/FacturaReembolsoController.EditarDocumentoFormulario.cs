/*
 * Builds the edit form for a reimbursement electronic document. It loads the document model by id
 * through the documents client, then reads the signed-in user's active company link, the company,
 * the SRI "Factura" document type and that company's extra-info labels from the database context.
 * It then fills the model and ViewBag with defaults and dropdown lists before rendering the view.
 * It works through members shared by the partial controller (documentosElectronicosClient,
 * catalogosClient, classCombos, _context) and overwrites the impuestosId member, which afterwards
 * holds the tax ids read by this call.
 */
using AgricolaData;
using AgricolaData.Clases;
using AgricolaData.Entities;
using ZalviDex.Clases;
using ApoloData;
using Base.Infraestructure.Application.Core;
using Base.Infraestructure.Application.Enum;
using Efacturity.Logic;
using Efacturity.Logic.Services;
using Efacturity.Models;
using Efacturity.Models.Enum;
using Efacturity.Models.General;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        /// <summary>
        /// The id is passed unchanged to GetDatosReembolsoDocumentElectronico, which supplies the
        /// model every later step adjusts.
        /// </summary>
        public ActionResult EditarDocumentoElectronico(long id)
        {
            long IdUsuario = User.Identity.GetUserId<long>();
            DocumentoElectronicoFacturadorModel modelo = documentosElectronicosClient.GetDatosReembolsoDocumentElectronico(id);
            impuestosId = documentosElectronicosClient.getIdImpuestosList();

            // Takes the first active link between the user and a company; the company, the
            // establishment filter and the provider list all derive from it.
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo == true && c.IdUsuario == IdUsuario).FirstOrDefault();
            Empresa Empresa = _context.Empresas.Where(c => c.Activo == true && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();
            // The extra-info labels are looked up against the active SRI document type named
            // "Factura", so reimbursement documents reuse the invoice configuration.
            TipoDocumento TipoDocumento = _context.TipoDocumentos.Where(c => c.Activo == true && c.Nombre == "Factura" && c.DocumentoSri == true).FirstOrDefault();
            CamposInformacionAdicional camposInformacionAdicional = _context.CamposInformacionAdicionals.Where(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento).FirstOrDefault();

            // The 8% flag is cleared first so it ends false when no 8% tax id is configured; the
            // 5% flag has no such reset and keeps the value the loaded model carried when
            // IdImpuestoIva5 is 0.
            modelo.TieneComprobantevSubtotalIva8 = false;
            // A tax id of 0 means that rate is not set up, so the catalog client is asked whether
            // the company has products with that tax only for non-zero ids.
            if (impuestosId.IdImpuestoIva8 != 0)
            {
                modelo.TieneComprobantevSubtotalIva8 = catalogosClient.GetProductosImpuesto(Empresa.IdEmpresa, impuestosId.IdImpuestoIva8, IdUsuario);
            }
            if (impuestosId.IdImpuestoIva5 != 0)
            {
                modelo.TieneComprobantevSubtotalIva5 = catalogosClient.GetProductosImpuesto(Empresa.IdEmpresa, impuestosId.IdImpuestoIva5, IdUsuario);
            }
            // The discount percentage always starts at 0, and the decimal count falls back to 2
            // when the company has no NumDecimales, e.g. null gives 2 and 4 stays 4.
            modelo.PorcentajeDescuento = 0;
            modelo.NumeroDecimales = Empresa.NumDecimales ?? 2;
            ViewBag.IdTipoDocumentoObjetoRetencion = classCombos.ListarComboTipoDocumentoObjetoRetencion();
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();

            // Users flagged for all establishments get every establishment of the company; others
            // get a list limited to the establishment on their company link.
            if (usuarioEmpresa != null && usuarioEmpresa.TodosEstablecimientos == true)
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, Empresa.IdEmpresa);
            }
            else
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(modelo.IdEstablecimiento, Empresa.IdEmpresa, usuarioEmpresa.IdEstablecimiento);
            }

            // With a positive establishment id the point-of-sale list is filtered to that
            // establishment, e.g. 3 lists only its points of sale; null or 0 falls back to all
            // points of sale of the company.
            if (modelo.IdEstablecimiento != null && modelo.IdEstablecimiento > 0)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(modelo.IdPuntoVenta, modelo.IdEstablecimiento);
            }
            else
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(modelo.IdPuntoVenta, Empresa.IdEmpresa);
            }
            // Each of the ten labels is copied only when configured as non-empty text; blank or
            // missing settings leave the model's own label in place.
            if (camposInformacionAdicional != null)
            {
                if (camposInformacionAdicional.NombreInformacionAdicional_1 != null && camposInformacionAdicional.NombreInformacionAdicional_1 != "")
                {
                    modelo.NombreInformacionAdicional_1 = camposInformacionAdicional.NombreInformacionAdicional_1;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_2 != null && camposInformacionAdicional.NombreInformacionAdicional_2 != "")
                {
                    modelo.NombreInformacionAdicional_2 = camposInformacionAdicional.NombreInformacionAdicional_2;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_3 != null && camposInformacionAdicional.NombreInformacionAdicional_3 != "")
                {
                    modelo.NombreInformacionAdicional_3 = camposInformacionAdicional.NombreInformacionAdicional_3;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_4 != null && camposInformacionAdicional.NombreInformacionAdicional_4 != "")
                {
                    modelo.NombreInformacionAdicional_4 = camposInformacionAdicional.NombreInformacionAdicional_4;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_5 != null && camposInformacionAdicional.NombreInformacionAdicional_5 != "")
                {
                    modelo.NombreInformacionAdicional_5 = camposInformacionAdicional.NombreInformacionAdicional_5;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_6 != null && camposInformacionAdicional.NombreInformacionAdicional_6 != "")
                {
                    modelo.NombreInformacionAdicional_6 = camposInformacionAdicional.NombreInformacionAdicional_6;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_7 != null && camposInformacionAdicional.NombreInformacionAdicional_7 != "")
                {
                    modelo.NombreInformacionAdicional_7 = camposInformacionAdicional.NombreInformacionAdicional_7;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_8 != null && camposInformacionAdicional.NombreInformacionAdicional_8 != "")
                {
                    modelo.NombreInformacionAdicional_8 = camposInformacionAdicional.NombreInformacionAdicional_8;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_9 != null && camposInformacionAdicional.NombreInformacionAdicional_9 != "")
                {
                    modelo.NombreInformacionAdicional_9 = camposInformacionAdicional.NombreInformacionAdicional_9;
                }
                if (camposInformacionAdicional.NombreInformacionAdicional_10 != null && camposInformacionAdicional.NombreInformacionAdicional_10 != "")
                {
                    modelo.NombreInformacionAdicional_10 = camposInformacionAdicional.NombreInformacionAdicional_10;
                }
            }
            // Every retention detail line receives the full list of tax codes, with each combo
            // value parsed into a long id and its text used as the code.
            foreach (ItemDocumentoDetalleRetencionModel item in modelo.Items2)
            {
                item.Codigos = classCombos.ListarComboImpuesto().Select(e => new CodigoRetencionModel { IdCodigoRetencion = Convert.ToInt64(e.Value), Codigo = e.Text }).ToList();
                // Only lines that already hold a positive retention id get their display code,
                // taken from the combo entry whose parsed value matches that id.
                if (item.IdCodigoRetencion > 0)
                {
                    item.CodigoRetencion = classCombos.ListarComboImpuesto().Where(e => Convert.ToInt64(e.Value) == item.IdCodigoRetencion).FirstOrDefault().Text;
                }
            }
            ViewBag.IdTiposEmision = classCombos.ListarComboTipoEmision();
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(modelo.IdFormaPago);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(modelo.IdPersona, Empresa.IdEmpresa);
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoTipoPersona);
            // Replaces the unselected list assigned earlier with one that preselects the
            // document's current retention object type.
            ViewBag.IdTipoDocumentoObjetoRetencion = classCombos.ListarComboTipoDocumentoObjetoRetencion(modelo.IdTipoDocumentoObjetoRetencion);

            // Renders the view matching this action with the filled model; the ViewBag lists
            // travel alongside it.
            return View(modelo);
        }

    }
}
