/*
 * Builds and shows a blank invoice-entry form for the signed-in user. It finds the user's active
 * company link, then the company, the SRI "Factura" document type and the company's
 * additional-information labels for that type. It fills a new model with defaults and loads the
 * dropdown lists into ViewBag before rendering. If the user has no active company link, it puts an
 * error notification in TempData and redirects to Home instead. The fields it uses (_context, the
 * service clients, classCombos and impuestosId) belong to the rest of the partial class.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Efacturity.Models;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        public ActionResult RegistrarDocumento()
        {
            // The identity's user id is read as a long so it can be compared directly with the
            // IdUsuario columns below.
            long IdUsuario = User.Identity.GetUserId<long>();
            DocumentoElectronicoFacturadorModel m = new DocumentoElectronicoFacturadorModel();

            // The tax id list is stored in the class field rather than a local, and its IVA 8 and
            // IVA 5 ids decide which product lookups run further down.
            impuestosId = documentosElectronicosClient.getIdImpuestosList();

            // Only an active link counts; if several match, FirstOrDefault takes one with no
            // explicit ordering.
            var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            if (usuarioEmpresa == null) { TempData["notification"] = alertController.Alerts("Registro Factura", "El usuario no pertenece a una empresa.", ZalviDex.Services.Enum.NotificationType.error); return RedirectToAction("Index", "Home"); }

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);

            // The invoice type is matched by its literal name together with the SRI flag.
            var TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Factura" && c.DocumentoSri == true);

            // Label configuration is per company and per document type; a null result simply
            // leaves the ten label slots unset.
            var InformaciomAdicional = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento);

            m.TieneComprobantevSubtotalIva8 = false;
            // An id of zero means that tax rate is not configured, so the product lookup is
            // skipped and the flag stays false.
            if (impuestosId.IdImpuestoIva8 != 0) {
                m.TieneComprobantevSubtotalIva8 = catalogosClient.GetProductosImpuesto(Empresa.IdEmpresa, impuestosId.IdImpuestoIva8, IdUsuario);
            }

            // Same rule as the IVA 8 case, but no explicit false is set first, so the IVA 5 flag
            // keeps the model's default when the id is zero.
            if (impuestosId.IdImpuestoIva5 != 0) {
                m.TieneComprobantevSubtotalIva5 = catalogosClient.GetProductosImpuesto(Empresa.IdEmpresa, impuestosId.IdImpuestoIva5, IdUsuario);
            }

            m.PorcentajeDescuento = 0;

            m.FechaEmision = DateTime.Now;
            m.FechaVencimiento = DateTime.Now;
            // Falls back to two decimals when the company has no value, e.g. a null NumDecimales
            // gives 2.
            m.NumeroDecimales = Empresa.NumDecimales ?? 2;

            ViewBag.IdTipoDocumentoObjetoRetencion = classCombos.ListarComboTipoDocumentoObjetoRetencion();

            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
            // Users allowed all establishments get the full company list; otherwise the list is
            // restricted to the establishment on their company link.
            if (usuarioEmpresa != null && usuarioEmpresa.TodosEstablecimientos == true)
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(m.IdEstablecimiento, Empresa.IdEmpresa);
            }
            else
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(m.IdEstablecimiento, Empresa.IdEmpresa, usuarioEmpresa.IdEstablecimiento);
            }

            // When the model carries a positive establishment id, the point-of-sale list is
            // filtered by it; otherwise it covers the whole company.
            if (m.IdEstablecimiento != null && m.IdEstablecimiento > 0)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(m.IdPuntoVenta, m.IdEstablecimiento);
            }
            else
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(m.IdPuntoVenta, Empresa.IdEmpresa);
            }

            // Informacion Adicional
            if (InformaciomAdicional != null)
            {

                // Only non-empty labels are copied, so a blank configured name leaves the model's
                // value untouched; the same rule repeats for all ten slots.
                if (InformaciomAdicional.NombreInformacionAdicional_1 != null && InformaciomAdicional.NombreInformacionAdicional_1 != "")
                {
                    m.NombreInformacionAdicional_1 = InformaciomAdicional.NombreInformacionAdicional_1;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_2 != null && InformaciomAdicional.NombreInformacionAdicional_2 != "")
                {
                    m.NombreInformacionAdicional_2 = InformaciomAdicional.NombreInformacionAdicional_2;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_3 != null && InformaciomAdicional.NombreInformacionAdicional_3 != "")
                {
                    m.NombreInformacionAdicional_3 = InformaciomAdicional.NombreInformacionAdicional_3;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_4 != null && InformaciomAdicional.NombreInformacionAdicional_4 != "")
                {
                    m.NombreInformacionAdicional_4 = InformaciomAdicional.NombreInformacionAdicional_4;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_5 != null && InformaciomAdicional.NombreInformacionAdicional_5 != "")
                {
                    m.NombreInformacionAdicional_5 = InformaciomAdicional.NombreInformacionAdicional_5;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_6 != null && InformaciomAdicional.NombreInformacionAdicional_6 != "")
                {
                    m.NombreInformacionAdicional_6 = InformaciomAdicional.NombreInformacionAdicional_6;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_7 != null && InformaciomAdicional.NombreInformacionAdicional_7 != "")
                {
                    m.NombreInformacionAdicional_7 = InformaciomAdicional.NombreInformacionAdicional_7;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_8 != null && InformaciomAdicional.NombreInformacionAdicional_8 != "")
                {
                    m.NombreInformacionAdicional_8 = InformaciomAdicional.NombreInformacionAdicional_8;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_9 != null && InformaciomAdicional.NombreInformacionAdicional_9 != "")
                {
                    m.NombreInformacionAdicional_9 = InformaciomAdicional.NombreInformacionAdicional_9;
                }

                if (InformaciomAdicional.NombreInformacionAdicional_10 != null && InformaciomAdicional.NombreInformacionAdicional_10 != "")
                {
                    m.NombreInformacionAdicional_10 = InformaciomAdicional.NombreInformacionAdicional_10;
                }
            }

            ViewBag.IdTiposEmision = classCombos.ListarComboTipoEmision();
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(m.IdFormaPago);
            // Suppliers are limited to the user's company, and null means nothing is preselected.
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(null, Empresa.IdEmpresa);
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion();
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona();
            ViewBag.IdTipoDocumentoObjetoRetencion = classCombos.ListarComboTipoDocumentoObjetoRetencion();
            // The view receives the prepared model together with every ViewBag list set above.
            return View(m);
        }


    }
}
