/*
 * Builds the blank or proforma-prefilled invoice form for the signed-in user and renders it. The
 * user's active company link is read first, because the company derived from it scopes the product
 * catalog, the extra-field labels and every dropdown. When a proforma id is given, its header,
 * line items and totals are copied into the model. Tax flags, dates, decimals and labels come
 * next, then the dropdowns are loaded into ViewBag. The action also assigns the controller field
 * impuestosId as a side effect.
 */
using Base.Infraestructure;
using Microsoft.AspNet.Identity;
using AgricolaData.Entities;
using System;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Utilidades = Base.Infraestructure.Utilidades;
using Efacturity.Models;
using Efacturity.Logic.Services;
using AgricolaMVC.Lib;
using Efacturity.Logic.Utility;
using Efacturity.Models.General;
using EntregaMercaderiaFacturas.Models;
using Efacturity.Logic.Cotizacion;
using Agricola.Seguridad.Models;
using ZalviDex.Clases;
using ApoloData.Entities;
using ApoloData;
using ControlArchivos;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {


        
        public ActionResult RegistrarDocumento(long? IdProforma)
        {
            // The identity's user id is read as a long so it can be matched against
            // UsuariosxEmpresa.IdUsuario and passed to the catalog tax query.
            long IdUsuario = User.Identity.GetUserId<long>();
            DocumentoElectronicoModel documento = new DocumentoElectronicoModel();
            // If the user has several active company links, FirstOrDefault takes whichever one the
            // query returns first, since no ordering is applied.
            UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo == true && c.IdUsuario == IdUsuario).FirstOrDefault();
            if (usuarioEmpresa == null)
            {
                // TempData keeps the notification across the redirect, so the Home page can show
                // why the form was not opened.
                TempData["notification"] = alertController.Alerts("Registro Factura", "El usuario no pertenece a una empresa.", ZalviDex.Services.Enum.NotificationType.error);
                return RedirectToAction("Index", "Home", new { area = "" });
            }

            Empresa Empresa = _context.Empresas.Where(c => c.Activo == true && c.IdEmpresa == usuarioEmpresa.IdEmpresa).FirstOrDefault();
            // For a null IdProforma the lifted comparison yields false, so the prefill is skipped
            // and an empty form is built.
            if (IdProforma>0)
            {
                CotizacionModel cotizacionModel = cotizacionClient.GetDatosProforma(IdProforma.Value);
                documento.Descripcion = cotizacionModel.Descripcion;
                documento.CodVendedor = cotizacionModel.CodVendedor;
                documento.IdEstablecimiento = cotizacionModel.IdEstablecimiento;
                documento.IdPuntoVenta = cotizacionModel.IdPuntoVenta;
                documento.IdPersona = cotizacionModel.IdPersona;
                documento.IdFormaPago = cotizacionModel.IdFormaPago;

                // Each proforma item becomes one grid row, and each row triggers its own fetch of
                // the company's product catalog.
                foreach(ItemCotizacionCabeceraModel item in cotizacionModel.Items )
                {
                    ItemDocumentCabeceraModel itemGrid = new ItemDocumentCabeceraModel();
                    itemGrid.Productos = catalogosClient.GetProductos(Empresa.IdEmpresa);
                    item.Productos = catalogosClient.GetProductos(Empresa.IdEmpresa);
                    // The null-conditional leaves NombreProducto null when the item's product is
                    // not in the company catalog.
                    itemGrid.NombreProducto = item.Productos.FirstOrDefault(x => x.IdProducto == item.IdProducto)?.Nombre;
                    // The row's list ends up holding only the company products other than the
                    // selected one, whose name is carried separately in NombreProducto.
                    itemGrid.Productos = item.Productos.Where(x => x.IdProducto != item.IdProducto).ToList();
                    itemGrid.IdProducto = item.IdProducto;
                    // The row subtotal is recomputed here rather than copied, while Total is taken
                    // as given; for example, 3 × 10.00 − 2.00 gives 28.00.
                    itemGrid.Subtotal = item.Cantidad * item.Precio - item.Descuento;
                    itemGrid.Total = item.Total;
                    itemGrid.Descuento = item.Descuento;
                    itemGrid.ValorDescuento = item.ValorDescuento;
                    itemGrid.Ivatotal = item.Ivatotal;
                    itemGrid.Precio = item.Precio;
                    itemGrid.PrecioManual = item.PrecioManual;
                    itemGrid.Descripcion = item.Descripcion;
                    itemGrid.TienePrecioManual = item.TienePrecioManual;
                    itemGrid.Cantidad = item.Cantidad;
                    documento.Items.Add(itemGrid);
                }


                // totales
                documento.TieneComprobantevSubtotalIva14 = cotizacionModel.TieneComprobantevSubtotalIva14;
                // Header totals come straight from the proforma and are not recalculated from the
                // rows; the Iva5 flag copied here can still be overwritten by the tax check below.
                documento.TieneComprobantevSubtotalIva5 = cotizacionModel.TieneComprobantevSubtotalIva5;
                documento.ComprobantevSubtotal = cotizacionModel.ComprobantevSubtotal;
                documento.ComprobantevSubtotal12 = cotizacionModel.ComprobantevSubtotal12;
                documento.ComprobantevTotal = cotizacionModel.ComprobantevTotal;
                documento.ComprobantevSubtotal = cotizacionModel.ComprobantevSubtotal;
            }
            // An id of 0 in this result means that IVA rate is not configured, and the checks
            // below then skip it.
            impuestosId = documentosElectronicosClient.getIdImpuestosList();
          
            // The SRI invoice document type is found by its name and is used only to pick the
            // company's extra-information labels for invoices.
            TipoDocumento tipoDocumento = _context.TipoDocumentos.Where(c => c.Activo == true && c.Nombre == "Factura" && c.DocumentoSri == true).FirstOrDefault();
            CamposInformacionAdicional campos = _context.CamposInformacionAdicionals.Where(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento).FirstOrDefault();
            
            // The Iva8 flag starts false and becomes true only if the catalog reports products
            // carrying that tax for this company and user.
            documento.TieneComprobantevSubtotalIva8 = false;
            if (impuestosId.IdImpuestoIva8 != 0)
            {
                documento.TieneComprobantevSubtotalIva8 = catalogosClient.GetProductosImpuesto(Empresa.IdEmpresa, impuestosId.IdImpuestoIva8, IdUsuario);
            }
            // When the Iva5 id is 0, the flag keeps the proforma value, or its default if no
            // proforma was loaded.
            if (impuestosId.IdImpuestoIva5 != 0)
            {
                documento.TieneComprobantevSubtotalIva5 = catalogosClient.GetProductosImpuesto(Empresa.IdEmpresa, impuestosId.IdImpuestoIva5, IdUsuario);
            }
            
            documento.PorcentajeDescuento = 0;
            // Issue and due dates both default to the current server time, so the due date equals
            // the issue date until the user changes it.
            documento.FechaEmision = DateTime.Now;
            documento.FechaVencimiento = DateTime.Now;
            // A company with no decimal setting falls back to 2 decimals.
            documento.NumeroDecimales = Empresa.NumDecimales ?? 2;
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(null);
            if (usuarioEmpresa != null && usuarioEmpresa.TodosEstablecimientos==true) 
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(documento.IdEstablecimiento, Empresa.IdEmpresa, null);                 
            } else
            {
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresa(documento.IdEstablecimiento, Empresa.IdEmpresa, usuarioEmpresa.IdEstablecimiento);                    
            }
            // A preselected establishment, which can only come from the proforma, narrows the
            // points of sale to that establishment; otherwise the list covers the whole company.
            if (documento.IdEstablecimiento!=null && documento.IdEstablecimiento>0)
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVentaxEmpresa(documento.IdPuntoVenta, documento.IdEstablecimiento);   
            }
            else
            {
                ViewBag.IdPuntoVenta = classCombos.ListarComboPuntoVenta(documento.IdPuntoVenta, Empresa.IdEmpresa);   
            }
            // Without a label configuration the model keeps its default labels.
            if (campos!=null)
            {
                // Each label is copied only when it is non-empty, so blank configured names never
                // replace the model's values.
                if (campos.NombreInformacionAdicional_1 != null && campos.NombreInformacionAdicional_1 != "")
                {
                    documento.NombreInformacionAdicional_1 = campos.NombreInformacionAdicional_1;
                }
                if (campos.NombreInformacionAdicional_2 != null && campos.NombreInformacionAdicional_2 != "")
                {
                    documento.NombreInformacionAdicional_2 = campos.NombreInformacionAdicional_2;
                }
                if (campos.NombreInformacionAdicional_3 != null && campos.NombreInformacionAdicional_3 != "")
                {
                    documento.NombreInformacionAdicional_3 = campos.NombreInformacionAdicional_3;
                }
                if (campos.NombreInformacionAdicional_4 != null && campos.NombreInformacionAdicional_4 != "")
                {
                    documento.NombreInformacionAdicional_4 = campos.NombreInformacionAdicional_4;
                }
                if (campos.NombreInformacionAdicional_5 != null && campos.NombreInformacionAdicional_5 != "")
                {
                    documento.NombreInformacionAdicional_5 = campos.NombreInformacionAdicional_5;
                }
                if (campos.NombreInformacionAdicional_6 != null && campos.NombreInformacionAdicional_6 != "")
                {
                    documento.NombreInformacionAdicional_6 = campos.NombreInformacionAdicional_6;
                }
                if (campos.NombreInformacionAdicional_7 != null && campos.NombreInformacionAdicional_7 != "")
                {
                    documento.NombreInformacionAdicional_7 = campos.NombreInformacionAdicional_7;
                }
                if (campos.NombreInformacionAdicional_8 != null && campos.NombreInformacionAdicional_8 != "")
                {
                    documento.NombreInformacionAdicional_8 = campos.NombreInformacionAdicional_8;
                }
                if (campos.NombreInformacionAdicional_9 != null && campos.NombreInformacionAdicional_9 != "")
                {
                    documento.NombreInformacionAdicional_9 = campos.NombreInformacionAdicional_9;
                }
                if (campos.NombreInformacionAdicional_10 != null && campos.NombreInformacionAdicional_10 != "")
                {
                    documento.NombreInformacionAdicional_10 = campos.NombreInformacionAdicional_10;
                }
            }

            // Payment method and person combos preselect the proforma's values when one was
            // loaded, otherwise whatever the model holds by default.
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(documento.IdFormaPago);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(documento.IdPersona, Empresa.IdEmpresa);

            return View(documento);
        }
    }
}
