/*
 * Builds a PDF invoice for one electronic document and returns it as a file download. The action
 * finds the signed-in user's active company and loads the document header only if that company
 * issued or received it. Each active detail line becomes a row of a typed report dataset, with
 * amounts formatted to the company's decimal setting. Header totals, company data and buyer data
 * become 25 report parameters. The template rptFactura.rdlc under ~/Plantillas is rendered with
 * these rows and parameters, and any exception is logged and rethrown.
 */
using AgricolaData;
using AgricolaData.Entities;
using ZalviDex;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        public ActionResult ReportGenerarFacturaReport(long IdDocumentoCabecera)
        {
            try
            {
                LocalReport rptViewer = new LocalReport();
                string reporte = "";

                // The numeric user id from the identity picks the first active company link for
                // that user, so a user linked to several companies gets whichever active link the
                // query returns first.
                long IdUsuario = User.Identity.GetUserId<long>();
                UsuariosxEmpresa usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                UsuariosxEmpresa usuarioEmpresaFact = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdEmpresa == usuarioEmpresa.IdEmpresa);
                // The header must be active and belong to the user's company as issuer or as
                // receiver. Otherwise the user is redirected to the document list with an error
                // notification and no report is built.
                DocumentoCabecera DocumentoCabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera && (c.IdEmpresa == usuarioEmpresa.IdEmpresa || c.IdEmpresaReceptora == usuarioEmpresa.IdEmpresa));
                if (DocumentoCabecera == null)
                {
                    TempData["notification"] = alertController.Alerts("Error", "No existe el documento.", ZalviDex.Services.Enum.NotificationType.error);
                    return RedirectToAction("Index", "DocumentosElectronicos");
                }
                // Only active detail lines of this header are printed. An empty list still renders
                // the invoice, just with no item rows.
                List<DocumentoDetalle> DocumentoDetalles = _context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera).ToList();

                var reporteData = new ZalviDex.DsReporte();

                foreach (var item in DocumentoDetalles)
                {
                    var newRow = reporteData.vwDetalleFactura.NewvwDetalleFacturaRow();

                    // The company's NumDecimales picks the format. When it is null every amount
                    // uses "F2", so a price of 12.5 prints as "$ 12.50".
                    if (DocumentoCabecera.Empresa.NumDecimales == null)
                    {
                        newRow.Cantidad = item.Cantidad.ToString("F2");
                        newRow.PrecioUnitario = "$ " + item.Precio.ToString("F2");
                        newRow.Descuento = "$ " + item.ValorDescuento.Value.ToString("F2");
                        newRow.PorcentajeDescuento = "$ " + item.Descuento.ToString("F2");
                        newRow.ValorIva0 = "$ " + 0.ToString("F2");
                        newRow.ValorIva12 = "$ " + 0.ToString("F2");
                        newRow.Tota = "$ " + item.Total.ToString("F2");

                    }
                    else
                    {
                        // With NumDecimales = 3 the format becomes "F3", so a price of 12.5 prints
                        // as "$ 12.500". ToString uses the current culture, so the decimal
                        // separator follows the server's culture.
                        newRow.Cantidad = item.Cantidad.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                        newRow.PrecioUnitario = "$ " + item.Precio.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                        newRow.Descuento = "$ " + item.ValorDescuento.Value.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                        newRow.PorcentajeDescuento = "$ " + item.Descuento.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                        // Both IVA columns of each row are filled with a formatted zero rather
                        // than with a value from the detail line.
                        newRow.ValorIva0 = "$ " + 0.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                        newRow.ValorIva12 = "$ " + 0.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                        newRow.Tota = "$ " + item.Total.ToString("F" + DocumentoCabecera.Empresa.NumDecimales);
                    }

                    // Product codes and description come from the line's related Producto, so
                    // every detail line needs a loaded product.
                    newRow.CodPrincipal = item.Producto.Codigo;
                    newRow.CodAuxiliar = item.Producto.CodigoAuxiliar;
                    newRow.Descripcion = item.Producto.Descripcion;

                    reporteData.vwDetalleFactura.AddvwDetalleFacturaRow(newRow);
                }

                // The template is resolved on disk relative to the application root. If it is
                // missing, the action returns the Index view without any notification.
                reporte = System.IO.Path.Combine(Server.MapPath("~/Plantillas"), "rptFactura.rdlc");

                if (System.IO.File.Exists(reporte))
                {
                    rptViewer.ReportPath = reporte;
                }
                else
                {
                    return View("Index");
                }

                // The data source name "DsReporte" must match the dataset name declared in the
                // template, or the rows will not bind.
                var rds = new ReportDataSource("DsReporte", reporteData.vwDetalleFactura.ToList());
                // The array has exactly 25 slots, filled as indexes 0 to 24 below. Adding a
                // parameter means growing this size, and every name must exist in the template.
                var parameters = new ReportParameter[25];

                DateTime date = DateTime.Now;

                // The environment label is derived from the document's access key by the shared
                // billing helper, and emission is always sent as "NORMAL".
                var Ambiente = ZalviDex.Clases.FacturacionClass.Ambiente(DocumentoCabecera.ClaveAccesoXML);
                var emision = "NORMAL";

                string obligadoContabilidad = "";

                if (DocumentoCabecera.Empresa.ObligadoLlevarContabilidad == true)
                {
                    obligadoContabilidad = "SI";
                }
                else
                {
                    obligadoContabilidad = "NO";
                }

                // Nullable subtotals fall back to 0 when absent, so the report always receives a
                // number.
                decimal Subtotal12 = 0;
                if (DocumentoCabecera.ComprobantevSubtotal12 != null)
                {
                    Subtotal12 = DocumentoCabecera.ComprobantevSubtotal12 ?? 0;
                }
                decimal Subtotal0 = 0;


                // Non-nullable totals are copied only when positive. A stored value of -5 or 0 is
                // sent to the report as 0.
                if (DocumentoCabecera.ComprobantevSubtotal0 > 0)
                {
                    Subtotal0 = DocumentoCabecera.ComprobantevSubtotal0;
                }

                decimal SubtotatNoObjeto = 0;
                if (DocumentoCabecera.ComprobantevSubtotalNoIva != null)
                {
                    SubtotatNoObjeto = DocumentoCabecera.ComprobantevSubtotalNoIva ?? 0;
                }

                decimal SubtotatExentoIva = 0;
                if (DocumentoCabecera.ComprobantevSubtotalExcento != null)
                {
                    SubtotatExentoIva = DocumentoCabecera.ComprobantevSubtotalExcento ?? 0;
                }

                decimal SubtotalSinImpuesto = 0;
                if (DocumentoCabecera.ComprobantevSubSinImpuesto != null)
                {
                    SubtotalSinImpuesto = DocumentoCabecera.ComprobantevSubSinImpuesto ?? 0;
                }

                decimal Descuento = 0;

                if (DocumentoCabecera.ComprobantevDescuentoTotal > 0)
                {
                    Descuento = DocumentoCabecera.ComprobantevDescuentoTotal;
                }

                decimal Iva12 = 0;

                if (DocumentoCabecera.ComprobantevIvatotal > 0)
                {
                    Iva12 = DocumentoCabecera.ComprobantevIvatotal;
                }

                decimal Total = 0;

                if (DocumentoCabecera.ComprobantevTotal > 0)
                {
                    Total = DocumentoCabecera.ComprobantevTotal;
                }

                // Notes come from the header description, and empty text stays as "".
                string empresaNotas = "";

                if (!string.IsNullOrEmpty(DocumentoCabecera.Descripcion))
                {
                    empresaNotas = DocumentoCabecera.Descripcion;
                }

                // The buyer is looked up by the header's IdPersona and supplies name,
                // identification and address to parameters 11, 12 and 14.
                var persona = _context.Personas.FirstOrDefault(c => c.IdPersona == DocumentoCabecera.IdPersona);

                parameters[0] = (new ReportParameter("Par_EmpresaRuc", DocumentoCabecera.Empresa.Ruc.ToString(), false));
                parameters[1] = (new ReportParameter("Par_Secuencial", DocumentoCabecera.Secuencial.ToString(), false));
                parameters[2] = (new ReportParameter("Par_NumAutorizacion", DocumentoCabecera.ClaveAccesoXML, false));
                // The date-time parameter and the emission date both carry only the emission date
                // in yyyy-MM-dd form, for example 2024-03-05, without a time part.
                parameters[3] = (new ReportParameter("Par_FechaHora", DocumentoCabecera.FechaEmision.ToString("yyyy-MM-dd"), false));
                parameters[4] = (new ReportParameter("Par_Ambiente", Ambiente, false));
                parameters[5] = (new ReportParameter("Par_Emision", emision, false));
                parameters[6] = (new ReportParameter("Par_EmpresaRazonSocial", DocumentoCabecera.Empresa.RazonSocial, false));
                parameters[7] = (new ReportParameter("Par_EmpresaNombreComercial", DocumentoCabecera.Empresa.NombreComercial ?? "", false));
                parameters[8] = (new ReportParameter("Par_EmpresaDireccion", DocumentoCabecera.Empresa.Direccion, false));
                parameters[9] = (new ReportParameter("Par_EmpresaEstablecimiento", DocumentoCabecera.Establecimiento.Direccion ?? "", false));
                parameters[10] = (new ReportParameter("Par_EmpresaObligado", obligadoContabilidad, false));

                parameters[11] = (new ReportParameter("Par_RazonSocialComprador", persona.RazonSocial, false));
                parameters[12] = (new ReportParameter("Par_IdentificacionComprador", persona.Ruc, false));
                parameters[13] = (new ReportParameter("Par_FechaEmision", DocumentoCabecera.FechaEmision.ToString("yyyy-MM-dd"), false));
                parameters[14] = (new ReportParameter("Par_DireccionComprador", persona.Direccion, false));
                // The guide number is always sent empty.
                parameters[15] = (new ReportParameter("Par_NumGuia", "", false));
                // Totals are passed as plain decimal strings without the "$ " prefix or the
                // decimal setting used on the detail rows, so 15.5 is sent as "15.5".
                parameters[16] = (new ReportParameter("Subtotal12", Subtotal12.ToString(), false));
                parameters[17] = (new ReportParameter("Par_Subtotal0", Subtotal0.ToString(), false));
                parameters[18] = (new ReportParameter("Par_SubTotalNoObjeto", SubtotatNoObjeto.ToString(), false));
                parameters[19] = (new ReportParameter("Par_SubtotalExentoIva", SubtotatExentoIva.ToString(), false));
                parameters[20] = (new ReportParameter("Par_SubtotalSinImpuesto", SubtotalSinImpuesto.ToString(), false));
                parameters[21] = (new ReportParameter("Par_Descuento", Descuento.ToString(), false));
                parameters[22] = (new ReportParameter("Par_Iva12", Iva12.ToString(), false));
                parameters[23] = (new ReportParameter("Par_Total", Total.ToString(), false));
                parameters[24] = (new ReportParameter("Par_Notas", empresaNotas.ToString(), false));

                // Parameters and the data source are both set on the report before the single
                // Render call.
                rptViewer.SetParameters(parameters);
                rptViewer.DataSources.Add(rds);
                string reportType = "PDF";
                // The device info sets the output format for the PDF renderer. The renderer fills
                // in the MIME type and the other out values.
                string deviceInfo = "<DeviceInfo>" + "  <OutputFormat>" + reportType + "</OutputFormat>" + "</DeviceInfo>";

                string mimeType;
                string encoding;
                string fileNameExtension;
                Warning[] warnings;

                string[] streams;

                var renderedByte = rptViewer.Render(
                reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);

                // Because reportType is fixed to "PDF", the extension resolves to ".pdf".
                string extension = "";
                if (reportType == "EXCEL")
                {
                    extension = ".xls";
                }
                else
                {
                    extension = ".pdf";
                }

                // The download name joins the sequence number and extension, so sequence 123 gives
                // "Factura 123.pdf", served with the MIME type the renderer returned.
                return File(renderedByte, mimeType, "Factura " + DocumentoCabecera.Secuencial + extension);
            }
            catch (Exception ex)
            {
                // The stack trace and message are logged, and then the bare throw rethrows the
                // same exception with its original stack trace intact.
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }
    }
}
