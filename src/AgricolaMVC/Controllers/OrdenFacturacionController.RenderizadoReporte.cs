/*
 * Builds the PDF invoice for one electronic document and writes it to disk. It loads the header
 * and detail data for the document and the current user through documentosElectronicosClient, then
 * draws a Code 128 barcode of the access key into a JPEG kept in a folder per company tax id. It
 * copies the detail lines into a typed dataset and binds that dataset plus 55 named parameters to
 * the rptFactura.rdlc local report. The report is rendered as PDF and saved under a fixed folder.
 * It returns false only when the template file is missing; any exception is logged and rethrown.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web.Mvc;
using Efacturity.Models;
using ZalviDex;
using Microsoft.Reporting.WebForms;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using System.Drawing;
using System.Drawing.Imaging;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        /// <summary>
        /// Returns true once the PDF has been written. The barcode image is already saved before
        /// the template check, so a false result can still leave a JPEG behind.
        /// </summary>
        private async Task<bool> GenerarRenderizadoReporteFacturacion(long IdDocumentoCabecera)
        {
            // Declared outside the try so both catch blocks can log it; it stays empty if the
            // failure happens before the header is loaded.
            string Par_EmpresaRucSecuencial = "";
            try
            {
                LocalReport localReport = new LocalReport();
                var pathRaizBarCode = ConfigurationManager.AppSettings["pathRaizBarCode"];
                localReport.EnableExternalImages = true;
                string reportPath = "";



                // The identity user id is read as a long and sent with the document id, so the
                // data returned is tied to the logged-in user.
                long IdUserRecord = User.Identity.GetUserId<long>();
                var cabecera = new ReporteDocumentoElectronico();
                // Fills cabecera through the ref argument; every later step reads from this
                // object, including the detail list and all report parameters.
                documentosElectronicosClient.GetDatosReporteDocumentosElectronicos(ref cabecera,
                    IdDocumentoCabecera, IdUserRecord);

                // For a tax id R and sequence S this yields "R Sec: S", used only in the
                // report-error log line.
                Par_EmpresaRucSecuencial = "" + cabecera.Par_EmpresaRuc +
                                           " Sec: " + cabecera.Par_Secuencial;

                // Gives pathRaizBarCode\<tax id>\BarCode\FAC. The tax id is trimmed here only, so
                // surrounding spaces do not end up in folder names.
                string carpetaRaiz = Path.Combine(pathRaizBarCode,
                    cabecera.Par_EmpresaRuc.Trim(), "BarCode", "FAC");

                // CreateDirectory builds any missing intermediate folders too, so the whole chain
                // appears in one call.
                if (!Directory.Exists(carpetaRaiz)) Directory.CreateDirectory(carpetaRaiz);

                BarcodeLib.Barcode barcode = new BarcodeLib.Barcode();

                barcode.IncludeLabel = true;
                // Encodes the access key as a 1400x300 pixel Code 128 image, black bars on white,
                // with the human-readable label printed under the bars.
                Image img1 = barcode.Encode(BarcodeLib.TYPE.CODE128,
                    cabecera.ClaveAccesoXML,
                    Color.Black, Color.White, 1400, 300);

                // The file is named after the access key, so rendering the same document again
                // overwrites its earlier barcode image.
                var sImagenCodigoBarras = Path.Combine(carpetaRaiz,
                    $"{cabecera.ClaveAccesoXML}.jpeg");
                using (var ms = new MemoryStream())
                {
                    // Round-trips through a JPEG-encoded stream so that img2's raw format is JPEG;
                    // Save(string) with no format argument writes the raw format, which makes the
                    // bytes match the .jpeg extension.
                    img1.Save(ms, ImageFormat.Jpeg);
                    var img2 = Image.FromStream(ms);
                    // Must stay inside the using block because an Image loaded from a stream needs
                    // that stream open until it is saved.
                    img2.Save(sImagenCodigoBarras);
                }

                // Turns the local path into a file URI, the form the report's external image
                // reference expects.
                var ImagenCodigoBarras = "file:///" + sImagenCodigoBarras;


                var dsFactura = new DsReporte();
                // One vwDetalleFactura row per detail line, in the order the service returned
                // them; an empty detail list renders a report with no lines.
                foreach (var det in cabecera.DetalleDocumentoElectronico)
                {
                    var rf = dsFactura.vwDetalleFactura.NewvwDetalleFacturaRow();
                    rf.CodPrincipal = det.CodPrincipal;
                    rf.CodAuxiliar = det.CodAuxiliar;
                    // A null description is stored as an empty string; the other fields are copied
                    // unchanged.
                    rf.Descripcion = det.Descripcion ?? "";
                    rf.Cantidad = det.Cantidad;
                    rf.PrecioUnitario = det.PrecioUnitario;
                    rf.Descuento = det.Descuento;
                    rf.PorcentajeDescuento = det.PorcentajeDescuento;
                    rf.ValorIva0 = det.ValorIva0;
                    rf.ValorIva12 = det.ValorIva12;
                    rf.Tota = det.Total;
                    dsFactura.vwDetalleFactura.AddvwDetalleFacturaRow(rf);
                }

                // The template is resolved under the application's ~/Plantillas folder at run
                // time.
                reportPath = Path.Combine(Server.MapPath("~/Plantillas"), "rptFactura.rdlc");
                if (System.IO.File.Exists(reportPath))
                    localReport.ReportPath = reportPath;
                else
                    return false;
                // The name "DsReporte" must match the dataset name declared in the .rdlc, or the
                // report cannot bind its rows.
                var dsReportFactura = new ReportDataSource("DsReporte",
                    dsFactura.vwDetalleFactura.ToList());
                // The size must equal the number of slots filled below (indices 0 to 54); adding a
                // parameter means growing this array and using the next index, and every name must
                // exist in the template.
                ReportParameter[] reportParameters = new ReportParameter[55];
                // The environment text is derived from the access key by the helper; the emission
                // type is always "NORMAL" here.
                string Par_Ambiente = ZalviDex.Clases.FacturacionClass.Ambiente(cabecera.ClaveAccesoXML);
                string Par_Emision = "NORMAL";

                // The third argument false makes each parameter hidden, so it is passed to the
                // report without being shown as a prompt.
                reportParameters[0] =
                    new ReportParameter("Par_EmpresaRuc", cabecera.Par_EmpresaRuc, false);
                reportParameters[1] =
                    new ReportParameter("Par_Secuencial", cabecera.Par_Secuencial, false);
                reportParameters[2] =
                    new ReportParameter("Par_NumAutorizacion", cabecera.Par_NumAutorizacion, false);
                reportParameters[3] = new ReportParameter("Par_FechaHora",
                    cabecera.Par_FechaHora, false);
                reportParameters[4] = new ReportParameter("Par_Ambiente", Par_Ambiente, false);
                reportParameters[5] = new ReportParameter("Par_Emision", Par_Emision, false);
                reportParameters[6] = new ReportParameter("Par_EmpresaRazonSocial",
                    cabecera.Par_EmpresaRazonSocial, false);
                reportParameters[7] = new ReportParameter("Par_EmpresaNombreComercial",
                    cabecera.Par_EmpresaNombreComercial, false);
                reportParameters[8] = new ReportParameter("Par_EmpresaDireccion",
                    cabecera.Par_EmpresaDireccion, false);
                reportParameters[9] = new ReportParameter("Par_EmpresaEstablecimiento",
                    cabecera.Par_EmpresaEstablecimiento, false);
                reportParameters[10] = new ReportParameter("Par_EmpresaObligado",
                    cabecera.Par_EmpresaObligado, false);
                reportParameters[11] = new ReportParameter("Par_RazonSocialComprador",
                    cabecera.Par_RazonSocialComprador, false);
                reportParameters[12] = new ReportParameter("Par_IdentificacionComprador",
                    cabecera.Par_IdentificacionComprador, false);
                reportParameters[13] = new ReportParameter("Par_FechaEmision",
                    cabecera.Par_FechaEmision, false);
                reportParameters[14] = new ReportParameter("Par_DireccionComprador",
                    cabecera.Par_DireccionComprador, false);
                reportParameters[15] =
                    new ReportParameter("Par_NumGuia", cabecera.Par_NumGuia, false);
                // This is the only name without the Par_ prefix; it has to match the template's
                // spelling exactly.
                reportParameters[16] = new ReportParameter("Subtotal12",
                    cabecera.Subtotal12, false);
                reportParameters[17] =
                    new ReportParameter("Par_Subtotal0", cabecera.Par_Subtotal0, false);
                reportParameters[18] = new ReportParameter("Par_SubTotalNoObjeto",
                    cabecera.Par_SubTotalNoObjeto, false);
                reportParameters[19] = new ReportParameter("Par_SubtotalExentoIva",
                    cabecera.Par_SubtotalExentoIva, false);
                reportParameters[20] = new ReportParameter("Par_SubtotalSinImpuesto",
                    cabecera.Par_SubtotalSinImpuesto, false);
                reportParameters[21] =
                    new ReportParameter("Par_Descuento", cabecera.Par_Descuento, false);
                reportParameters[22] = new ReportParameter("Par_Iva12", cabecera.Par_Iva12, false);
                reportParameters[23] = new ReportParameter("Par_Total", cabecera.Par_Total, false);
                reportParameters[24] =
                    new ReportParameter("Par_Notas", cabecera.Par_Notas, false);
                // Carries the file URI of the barcode JPEG written above.
                reportParameters[25] =
                    new ReportParameter("Par_ImagenCodigoBarras", ImagenCodigoBarras, false);
                reportParameters[26] = new ReportParameter("Par_ImagenEmpresa",
                    cabecera.Par_ImagenEmpresa, false);
                reportParameters[27] =
                    new ReportParameter("Par_Correo", cabecera.Par_Correo, false);
                reportParameters[28] =
                    new ReportParameter("Par_Regimen", cabecera.Par_Regimen, false);
                reportParameters[29] = new ReportParameter("Par_FormaPago",
                    cabecera.Par_FormaPago, false);
                reportParameters[30] = new ReportParameter("Par_NombreInfo1",
                    cabecera.Par_NombreInfo1, false);
                reportParameters[31] = new ReportParameter("Par_ContenidoInfo1",
                    cabecera.Par_ContenidoInfo1, false);
                reportParameters[32] = new ReportParameter("Par_NombreInfo2",
                    cabecera.Par_NombreInfo2, false);
                reportParameters[33] = new ReportParameter("Par_ContenidoInfo2",
                    cabecera.Par_ContenidoInfo2, false);
                reportParameters[34] = new ReportParameter("Par_NombreInfo3",
                    cabecera.Par_NombreInfo3, false);
                reportParameters[35] = new ReportParameter("Par_ContenidoInfo3",
                    cabecera.Par_ContenidoInfo3, false);
                reportParameters[36] = new ReportParameter("Par_NombreInfo4",
                    cabecera.Par_NombreInfo4, false);
                reportParameters[37] = new ReportParameter("Par_ContenidoInfo4",
                    cabecera.Par_ContenidoInfo4, false);
                reportParameters[38] = new ReportParameter("Par_NombreInfo5",
                    cabecera.Par_NombreInfo5, false);
                reportParameters[39] = new ReportParameter("Par_ContenidoInfo5",
                    cabecera.Par_ContenidoInfo5, false);
                reportParameters[40] = new ReportParameter("Par_NombreInfo6",
                    cabecera.Par_NombreInfo6, false);
                reportParameters[41] = new ReportParameter("Par_ContenidoInfo6",
                    cabecera.Par_ContenidoInfo6, false);
                reportParameters[42] = new ReportParameter("Par_NombreInfo7",
                    cabecera.Par_NombreInfo7, false);
                reportParameters[43] = new ReportParameter("Par_ContenidoInfo7",
                    cabecera.Par_ContenidoInfo7, false);
                reportParameters[44] = new ReportParameter("Par_NombreInfo8",
                    cabecera.Par_NombreInfo8, false);
                reportParameters[45] = new ReportParameter("Par_ContenidoInfo8",
                    cabecera.Par_ContenidoInfo8, false);
                reportParameters[46] = new ReportParameter("Par_NombreInfo9",
                    cabecera.Par_NombreInfo9, false);
                reportParameters[47] = new ReportParameter("Par_ContenidoInfo9",
                    cabecera.Par_ContenidoInfo9, false);
                reportParameters[48] = new ReportParameter("Par_NombreInfo10",
                    cabecera.Par_NombreInfo10, false);
                reportParameters[49] = new ReportParameter("Par_ContenidoInfo10",
                    cabecera.Par_ContenidoInfo10, false);
                reportParameters[50] = new ReportParameter("Par_AgenteRetencion",
                    cabecera.Par_AgenteRetencion, false);
                reportParameters[51] = new ReportParameter("Par_ContribuyenteEspecial",
                    cabecera.Par_ContribuyenteEspecial, false);
                reportParameters[52] = new ReportParameter("Par_PorcentajeIVA",
                    cabecera.Par_PorcentajeIVA, false);
                reportParameters[53] = new ReportParameter("Par_Subtotal5",
                    cabecera.Par_Subtotal5, false);
                reportParameters[54] =
                    new ReportParameter("Par_Iva5", cabecera.Par_Iva5, false);




                // Parameters and data source have to be attached before Render, which reads both.
                localReport.SetParameters(reportParameters);
                localReport.DataSources.Add(dsReportFactura);
                var reportType = "PDF";

                //The DeviceInfo settings should be changed based on the reportType            
                //http://msdn2.microsoft.com/en-us/library/ms155397.aspx         
                string mimeType;
                string encoding;
                // This variable first carries the DeviceInfo XML as Render's second argument, then
                // is overwritten through the out parameter with the extension the renderer
                // reports.
                string fileNameExtension =
                    $"<DeviceInfo>  <OutputFormat>{reportType}</OutputFormat></DeviceInfo>";


                string[] streams;
                Warning[] warnings;

                //Render the report
                var renderedBytes = localReport.Render(
                    reportType,
                    fileNameExtension,
                    out mimeType,
                    out encoding,
                    out fileNameExtension,
                    out streams,
                    out warnings);

                // reportType is fixed to "PDF" above, so the saved file always gets ".pdf" unless
                // that value changes.
                var attachextension = "";
                if (reportType == "EXCEL")
                {
                    attachextension = ".xls";
                }
                else //You can add here more options here for-- IMAGE , Word 
                {
                    attachextension = ".pdf";
                }

                
                // Output goes to the fixed folder C:\PruebasFacturacion\pdf, created on first use.
                var dirBase= @"C:\PruebasFacturacion";
                var dirSave = dirBase + @"\pdf";
                if(!Directory.Exists(dirSave))
                    Directory.CreateDirectory(dirSave);

                // The FileContentResult only bundles the bytes with the file name <access
                // key>.pdf; it is not returned to the browser.
                var result = File(renderedBytes, mimeType,
                    $"{cabecera.ClaveAccesoXML}{attachextension}");
                // Writes the PDF to disk and silently replaces any existing file for the same
                // access key.
                System.IO.File.WriteAllBytes(dirSave+@"\"+result.FileDownloadName, result.FileContents);
                return true;
            }
            catch (ReportViewerException ex)
            {
                // Report-engine failures are logged with the inner message and the tax id and
                // sequence, then rethrown with the original stack, so the caller gets an exception
                // rather than false.
                _logger.Error("OrdenFacturacionController - ReportException:: " + ex.Message + " " +
                              ex.InnerException?.Message + "\nEmpresa " +
                              Par_EmpresaRucSecuencial + " ST: " + ex.StackTrace);
                throw;
            }
            catch (Exception exception)
            {
                // Every other failure is logged without the company details and rethrown in the
                // same way.
                _logger.Error(
                    $"Error al procesar el reporte: StackTrace {exception.StackTrace} Message: {exception.Message}");
                throw;
            }
        }
    }
}
