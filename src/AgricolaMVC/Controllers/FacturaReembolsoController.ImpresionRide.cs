/*
 * Renders an electronic reimbursement invoice to PDF files on disk and reports success as a bool.
 * ImpresionRide loads the document data through documentosElectronicosClient and writes a Code 128
 * barcode of the access key as a JPEG. It copies detail lines and reimbursement vouchers into the
 * typed DsReporte dataset and feeds them, with named parameters, into the rptFacturaReembolso.rdlc
 * template. When the data asks for POS printing, a second template gets the detail lines and a
 * shorter parameter set. A missing template returns false; other failures are logged through
 * _logger and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using AgricolaData.Datos_App;
using Base.Infraestructure;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using NLog;
using ZalviDex;
using Efacturity.Business;
using System.Configuration;
using BarcodeLib;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using Efacturity.Models;
using EfacturityServices;
using System.Security.Policy;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        /// <summary>
        /// Returns true once the main PDF, and the POS PDF when requested, are on disk. Returns
        /// false if either template file is absent. In the POS case the main PDF has already been
        /// written by the time that check runs.
        /// </summary>
        public async Task<bool> ImpresionRide(long IdDocumentoFacturaReembolsoCabecera)
        {
            // Declared outside the try so every catch block can put it in the log. It stays empty
            // if the failure happens before the report data is loaded.
            string NumeroFactura = "";
            try
            {
                var localReport = new LocalReport();
                string pathQREmpresa = ConfigurationManager.AppSettings["pathRaizBarCode"];

                localReport.EnableExternalImages = true;
                string strPathReporte = "";

                #region Barcode                 
                // The signed-in user's id, parsed as a long, is passed with the document id so the
                // client can load the report data in that user's context.
                var userId = User.Identity.GetUserId<long>();

                ReporteFacturadorDocumentoElectronico reporte = new ReporteFacturadorDocumentoElectronico();

                // Fills the reporte object passed by ref, which is the single source for every
                // dataset row and parameter below.
                documentosElectronicosClient.GetDatosReporteDocumentosReembolsoElectronicos(ref reporte, IdDocumentoFacturaReembolsoCabecera, userId);
                // Used only in log messages. For example, RUC "123" and sequence "45" give "123
                // Sec: 45".
                NumeroFactura = reporte.Par_EmpresaRuc + " Sec: " + reporte.Par_Secuencial;
                #endregion


                // The folder is per company. For example, root D:\Codes and RUC " 123 " (trimmed)
                // give D:\Codes\123\BarCode\FAC. It is created on demand so the image save below
                // has a target.
                var strRutaQR = Path.Combine(pathQREmpresa, reporte.Par_EmpresaRuc.Trim(), "BarCode", "FAC");

                if (!Directory.Exists(strRutaQR))
                    Directory.CreateDirectory(strRutaQR);

                Barcode bc = new Barcode();
                bc.IncludeLabel = true;
                // Encodes the access key as a 1400x300 Code 128 image, black on white, with the
                // key printed as a label.
                Image BarCodeImg = bc.Encode(TYPE.CODE128, reporte.ClaveAccesoXML, Color.Black, Color.White, 1400, 300);

                // The file is named after the access key, so printing the same document again
                // overwrites the same image.
                strRutaQR = Path.Combine(strRutaQR, reporte.ClaveAccesoXML + ".jpeg");
                // Writing to memory as JPEG and reloading gives the image a JPEG raw format, and
                // Image.Save(path) without a format writes it in that format.
                using (MemoryStream ms = new MemoryStream())
                {
                    BarCodeImg.Save(ms, ImageFormat.Jpeg);
                    Image img = Image.FromStream(ms);
                    img.Save(strRutaQR);
                }
                // Turns the local path into a file URL that the template can load as an external
                // image.
                String sRuta = "file:///" + strRutaQR;


                #region Generacion reporte
                // Holds the two tables handed to the report engine: detail lines and reimbursement
                // vouchers.
                DsReporte posPrint = new DsReporte();
                foreach (ReporteDocumentoElectronicoDetalle detalle in reporte.DetalleDocumentoElectronico)
                {
                    DsReporte.vwDetalleFacturaRow Nfilas = posPrint.vwDetalleFactura.NewvwDetalleFacturaRow();
                    Nfilas.CodPrincipal = detalle.CodPrincipal;
                    Nfilas.CodAuxiliar = detalle.CodAuxiliar;
                    // A null description becomes a single space, so the column always holds text.
                    Nfilas.Descripcion = detalle.Descripcion ?? " ";
                    Nfilas.Cantidad = detalle.Cantidad;
                    Nfilas.PrecioUnitario = detalle.PrecioUnitario;
                    Nfilas.Descuento = detalle.Descuento;
                    Nfilas.PorcentajeDescuento = detalle.PorcentajeDescuento;
                    Nfilas.ValorIva0 = detalle.ValorIva0;
                    Nfilas.ValorIva12 = detalle.ValorIva12;
                    Nfilas.Tota = detalle.Total;
                    posPrint.vwDetalleFactura.AddvwDetalleFacturaRow(Nfilas);
                }
                foreach (var item in reporte.Comprobantes)
                {
                    // Each voucher entry is read through the same property names as a detail line
                    // and copied into a reimbursement row.
                    DsReporte.vwDetalleRetencionRow Nfilascom = posPrint.vwDetalleRetencion.NewvwDetalleRetencionRow();
                    Nfilascom.Comprobante = item.Cantidad ?? " ";
                    Nfilascom.NumComprobante = item.ValorIva0;
                    // Rounds to two decimals with decimal's default midpoint-to-even rule. For
                    // example, 10.456 gives 10.46 and 2.345 gives 2.34.
                    Nfilascom.BaseImponibleRetencion = Math.Round(Convert.ToDecimal(item.PrecioUnitario),2);
                    Nfilascom.Impuesto = item.Descuento;
                    Nfilascom.PorcentajeRetencion = item.PorcentajeDescuento;
                    Nfilascom.ValorRetenido = Math.Round(Nfilascom.BaseImponibleRetencion + Convert.ToDecimal(item.PorcentajeDescuento), 2);
                    posPrint.vwDetalleRetencion.AddvwDetalleRetencionRow(Nfilascom);
                }


                // The template is resolved under the application's Plantillas folder. Without it
                // nothing is rendered and the method returns false.
                strPathReporte = Path.Combine(Server.MapPath("~/Plantillas"), "rptFacturaReembolso.rdlc");

                localReport.ReportPath = strPathReporte;
                if (System.IO.File.Exists(strPathReporte))
                {
                    localReport.ReportPath = strPathReporte;
                }
                else
                {
                    return false;
                }
                // The names DsReporte and DsReembolso must match the dataset names declared in the
                // template.
                var rd = new ReportDataSource("DsReporte", posPrint.vwDetalleFactura.ToList());
                var rdRetencion = new ReportDataSource("DsReembolso", posPrint.vwDetalleRetencion.ToList());

                // Two arrays are built because the templates declare different parameters. The
                // full template takes 58, including the ten info name/content pairs and the 8%
                // totals. The POS template takes 33. Every slot of both arrays is filled below.
                ReportParameter[] parameters = new ReportParameter[58];
                ReportParameter[] parametersPRINT = new ReportParameter[33];

                var fecha = DateTime.Now;
                // The environment text is derived from the access key, so both templates show the
                // environment the document was issued under.
                string Ambiente = ZalviDex.Clases.FacturacionClass.Ambiente(reporte.ClaveAccesoXML);
                string Tipo = "NORMAL";

                parameters[0] = new ReportParameter("Par_EmpresaRuc", reporte.Par_EmpresaRuc);
                parameters[1] = new ReportParameter("Par_Secuencial", reporte.Par_Secuencial);
                parameters[2] = new ReportParameter("Par_NumAutorizacion", reporte.Par_NumAutorizacion);
                parameters[3] = new ReportParameter("Par_FechaHora", reporte.Par_FechaHora);
                parameters[4] = new ReportParameter("Par_Ambiente", Ambiente);
                parameters[5] = new ReportParameter("Par_Emision", Tipo);
                parameters[6] = new ReportParameter("Par_EmpresaRazonSocial", reporte.Par_EmpresaRazonSocial);
                parameters[7] = new ReportParameter("Par_EmpresaNombreComercial", reporte.Par_EmpresaNombreComercial);
                parameters[8] = new ReportParameter("Par_EmpresaDireccion", reporte.Par_EmpresaDireccion);
                parameters[9] = new ReportParameter("Par_EmpresaEstablecimiento", reporte.Par_EmpresaEstablecimiento);
                parameters[10] = new ReportParameter("Par_EmpresaObligado", reporte.Par_EmpresaObligado);
                parameters[11] = new ReportParameter("Par_RazonSocialComprador", reporte.Par_RazonSocialComprador);
                parameters[12] = new ReportParameter("Par_IdentificacionComprador", reporte.Par_IdentificacionComprador);
                parameters[13] = new ReportParameter("Par_FechaEmision", reporte.Par_FechaEmision);
                parameters[14] = new ReportParameter("Par_DireccionComprador", reporte.Par_DireccionComprador);
                parameters[15] = new ReportParameter("Par_NumGuia", reporte.Par_NumGuia);

                parametersPRINT[0] = new ReportParameter("Par_EmpresaRuc", reporte.Par_EmpresaRuc);
                parametersPRINT[1] = new ReportParameter("Par_Secuencial", reporte.Par_Secuencial);
                parametersPRINT[2] = new ReportParameter("Par_NumAutorizacion", reporte.Par_NumAutorizacion);
                parametersPRINT[3] = new ReportParameter("Par_FechaHora", reporte.Par_FechaHora);
                parametersPRINT[4] = new ReportParameter("Par_Ambiente", Ambiente);
                parametersPRINT[5] = new ReportParameter("Par_Emision", Tipo);
                parametersPRINT[6] = new ReportParameter("Par_EmpresaRazonSocial", reporte.Par_EmpresaRazonSocial);
                parametersPRINT[7] = new ReportParameter("Par_EmpresaNombreComercial", reporte.Par_EmpresaNombreComercial);
                parametersPRINT[8] = new ReportParameter("Par_EmpresaDireccion", reporte.Par_EmpresaDireccion);
                parametersPRINT[9] = new ReportParameter("Par_EmpresaEstablecimiento", reporte.Par_EmpresaEstablecimiento);
                parametersPRINT[10] = new ReportParameter("Par_EmpresaObligado", reporte.Par_EmpresaObligado);
                parametersPRINT[11] = new ReportParameter("Par_RazonSocialComprador", reporte.Par_RazonSocialComprador);
                parametersPRINT[12] = new ReportParameter("Par_IdentificacionComprador", reporte.Par_IdentificacionComprador);
                parametersPRINT[13] = new ReportParameter("Par_FechaEmision", reporte.Par_FechaEmision);
                parametersPRINT[14] = new ReportParameter("Par_DireccionComprador", reporte.Par_DireccionComprador);
                parametersPRINT[15] = new ReportParameter("Par_NumGuia", reporte.Par_NumGuia);

                parameters[16] = new ReportParameter("Subtotal12", reporte.Subtotal12);
                parameters[17] = new ReportParameter("Par_Subtotal0", reporte.Par_Subtotal0);
                parameters[18] = new ReportParameter("Par_SubTotalNoObjeto", reporte.Par_SubTotalNoObjeto);
                parameters[19] = new ReportParameter("Par_SubtotalExentoIva", reporte.Par_SubtotalExentoIva);
                parameters[20] = new ReportParameter("Par_SubtotalSinImpuesto", reporte.Par_SubtotalSinImpuesto);
                parameters[21] = new ReportParameter("Par_Descuento", reporte.Par_Descuento);
                parameters[22] = new ReportParameter("Par_Iva12", reporte.Par_Iva12);
                parameters[23] = new ReportParameter("Par_Total", reporte.Par_Total);

                parametersPRINT[16] = new ReportParameter("Subtotal12", reporte.Subtotal12);
                parametersPRINT[17] = new ReportParameter("Par_Subtotal0", reporte.Par_Subtotal0);
                parametersPRINT[18] = new ReportParameter("Par_SubTotalNoObjeto", reporte.Par_SubTotalNoObjeto);
                parametersPRINT[19] = new ReportParameter("Par_SubtotalExentoIva", reporte.Par_SubtotalExentoIva);
                parametersPRINT[20] = new ReportParameter("Par_SubtotalSinImpuesto", reporte.Par_SubtotalSinImpuesto);
                parametersPRINT[21] = new ReportParameter("Par_Descuento", reporte.Par_Descuento);
                parametersPRINT[22] = new ReportParameter("Par_Iva12", reporte.Par_Iva12);
                parametersPRINT[23] = new ReportParameter("Par_Total", reporte.Par_Total);
                parametersPRINT[24] = new ReportParameter("Par_Notas", reporte.Par_Notas);
                parametersPRINT[25] = new ReportParameter("Par_ImagenCodigoBarras", sRuta);
                parametersPRINT[26] = new ReportParameter("Par_ImagenEmpresa", reporte.Par_ImagenEmpresa);
                parametersPRINT[27] = new ReportParameter("Par_Correo", reporte.Par_Correo);
                parametersPRINT[28] = new ReportParameter("Par_Regimen", reporte.Par_Regimen);
                parametersPRINT[29] = new ReportParameter("Par_FormaPago", reporte.Par_FormaPago);
                parametersPRINT[30] = new ReportParameter("Par_PorcentajeIVA", reporte.Par_PorcentajeIVA);
                parametersPRINT[31] = new ReportParameter("Par_Subtotal5", reporte.Par_Subtotal5);
                parametersPRINT[32] = new ReportParameter("Par_Iva5", reporte.Par_Iva5);

                parameters[24] = new ReportParameter("Par_Notas", reporte.Par_Notas);
                parameters[25] = new ReportParameter("Par_ImagenCodigoBarras", sRuta);
                parameters[26] = new ReportParameter("Par_ImagenEmpresa", reporte.Par_ImagenEmpresa);
                parameters[27] = new ReportParameter("Par_Correo", reporte.Par_Correo);
                parameters[28] = new ReportParameter("Par_Regimen", reporte.Par_Regimen);
                parameters[29] = new ReportParameter("Par_FormaPago", reporte.Par_FormaPago);
                parameters[30] = new ReportParameter("Par_NombreInfo1", reporte.Par_NombreInfo1);
                parameters[31] = new ReportParameter("Par_NombreInfo2", reporte.Par_NombreInfo2);
                parameters[32] = new ReportParameter("Par_NombreInfo3", reporte.Par_NombreInfo3);
                parameters[33] = new ReportParameter("Par_NombreInfo4", reporte.Par_NombreInfo4);
                parameters[34] = new ReportParameter("Par_NombreInfo5", reporte.Par_NombreInfo5);
                parameters[35] = new ReportParameter("Par_NombreInfo6", reporte.Par_NombreInfo6);
                parameters[36] = new ReportParameter("Par_NombreInfo7", reporte.Par_NombreInfo7);
                parameters[37] = new ReportParameter("Par_NombreInfo8", reporte.Par_NombreInfo8);
                parameters[38] = new ReportParameter("Par_NombreInfo9", reporte.Par_NombreInfo9);
                parameters[39] = new ReportParameter("Par_NombreInfo10", reporte.Par_NombreInfo10);
                parameters[40] = new ReportParameter("Par_ContenidoInfo1", reporte.Par_ContenidoInfo1);
                parameters[41] = new ReportParameter("Par_ContenidoInfo2", reporte.Par_ContenidoInfo2);
                parameters[42] = new ReportParameter("Par_ContenidoInfo3", reporte.Par_ContenidoInfo3);
                parameters[43] = new ReportParameter("Par_ContenidoInfo4", reporte.Par_ContenidoInfo4);
                parameters[44] = new ReportParameter("Par_ContenidoInfo5", reporte.Par_ContenidoInfo5);
                parameters[45] = new ReportParameter("Par_ContenidoInfo6", reporte.Par_ContenidoInfo6);
                parameters[46] = new ReportParameter("Par_ContenidoInfo7", reporte.Par_ContenidoInfo7);
                parameters[47] = new ReportParameter("Par_ContenidoInfo8", reporte.Par_ContenidoInfo8);
                parameters[48] = new ReportParameter("Par_ContenidoInfo9", reporte.Par_ContenidoInfo9);
                parameters[49] = new ReportParameter("Par_ContenidoInfo10", reporte.Par_ContenidoInfo10);
                parameters[50] = new ReportParameter("Par_AgenteRetencion", reporte.Par_AgenteRetencion);
                parameters[51] = new ReportParameter("Par_ContribuyenteEspecial", reporte.Par_ContribuyenteEspecial);
                parameters[52] = new ReportParameter("Par_PorcentajeIVA", reporte.Par_PorcentajeIVA);
                parameters[53] = new ReportParameter("Par_Subtotal5", reporte.Par_Subtotal5);
                parameters[54] = new ReportParameter("Par_Iva5", reporte.Par_Iva5);
                parameters[55] = new ReportParameter("Par_PorcentajeIVA", reporte.Par_PorcentajeIVA);
                parameters[56] = new ReportParameter("Par_Subtotal8", reporte.Par_Subtotal8);
                parameters[57] = new ReportParameter("Par_Iva8", reporte.Par_Iva8);

                // Each parameter name must exist in the template's report definition; otherwise
                // the report engine raises an error and the outer handler logs it.
                localReport.SetParameters(parameters);
                localReport.DataSources.Add(rd);
                localReport.DataSources.Add(rdRetencion);

                string ext = "PDF";
                string mime;
                string encoding;
                string extension;

                // Asks the renderer for PDF output. mime is then used for the file result, while
                // encoding, extension, streams and warnings are read but not used.
                string deviceInfo =
                 "<DeviceInfo>" +
                 "  <OutputFormat>" + ext + "</OutputFormat>" +
                 "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                //Render the report
                var renderedBytes = localReport.Render(
                    ext,
                    deviceInfo,
                    out mime,
                    out encoding,
                    out extension,
                    out streams,
                    out warnings);

                // Because ext is fixed to "PDF", the file name always ends in .pdf.
                string strExtension = "";
                if (ext == "EXCEL")
                    strExtension = ".xls";
                else
                    strExtension = ".pdf";

                // A fixed local folder receives the main PDF, named <access key>.pdf, and is
                // created if absent.
                var pdfPath = @"C:\PruebasFacturacion\pdf";

                if (!Directory.Exists(pdfPath))
                    Directory.CreateDirectory(pdfPath);

                if (!Directory.Exists(pdfPath))
                    Directory.CreateDirectory(pdfPath);

                // Controller.File here only bundles the bytes, MIME type and download name; the
                // result is never returned to the client.
                FileContentResult file = File(renderedBytes, mime, reporte.ClaveAccesoXML + strExtension);
                System.IO.File.Delete(pdfPath + "\\" + file.FileDownloadName); // Mono: el adjunto de un correo enviado puede tener abierto el PDF anterior
                // Deleting first (a no-op when the file is missing) and then writing leaves
                // exactly the latest render under the access-key name.
                System.IO.File.WriteAllBytes(pdfPath + "\\" + file.FileDownloadName, file.FileContents);

                #region ESPECIAL PRINT POS

                // The inner handler logs POS failures with the invoice reference, then rethrows.
                // The outer handlers catch the exception again and log it a second time.
                try
                {
                    // POS output is produced only when the loaded document data sets ImpresionPos.
                    if (reporte.ImpresionPos)
                    {
                        var posprintPath = Path.Combine(Server.MapPath("~/Plantillas"), "rptFacturaPOS.rdlc");

                        LocalReport posReport = new LocalReport();
                        if (System.IO.File.Exists(posprintPath))
                        {
                            posReport.ReportPath = posprintPath;
                        }
                        else
                        {
                            // Returning false here leaves the main PDF already saved. A false
                            // result therefore does not mean nothing was written.
                            return false;
                        }
                        posReport.ReportPath = posprintPath;
                        // The POS template gets the shorter parameter set and only the detail-line
                        // data source, not the reimbursement one.
                        posReport.SetParameters(parametersPRINT);
                        posReport.DataSources.Add(rd);

                        string extPOS = "PDF";
                        string mimePOS;
                        string encodingPOS;
                        string extensionPOS;

                        string deviceInfoPOS =
                         "<DeviceInfo>" +
                         "  <OutputFormat>" + extPOS + "</OutputFormat>" +
                         "</DeviceInfo>";

                        Warning[] warningsPOS;
                        string[] streamsPOS;
                        //Render the report
                        var renderedBytesPOS = posReport.Render(
                            extPOS,
                            deviceInfoPOS,
                            out mimePOS,
                            out encodingPOS,
                            out extensionPOS,
                            out streamsPOS,
                            out warningsPOS);

                        string strExtensionPos = "";
                        if (extPOS == "EXCEL")
                            strExtensionPos = ".xls";
                        else
                            strExtensionPos = ".pdf";

                        // The POS copy goes to a sibling POS folder under the same fixed root,
                        // again named <access key>.pdf.
                        var pdfPathPos = Path.Combine(@"C:\PruebasFacturacion", "POS");
                        var posPathPos = Path.Combine(@"C:\PruebasFacturacion", "POS");

                        if (!Directory.Exists(pdfPathPos))
                            Directory.CreateDirectory(pdfPathPos);

                        if (!Directory.Exists(pdfPathPos))
                            Directory.CreateDirectory(pdfPathPos);

                        FileContentResult filePOS = File(renderedBytesPOS, mimePOS, reporte.ClaveAccesoXML + strExtensionPos);
                        // WriteAllBytes overwrites any earlier POS file of the same name, so there
                        // is no separate delete step.
                        System.IO.File.WriteAllBytes(pdfPathPos + "\\" + filePOS.FileDownloadName, filePOS.FileContents);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("PosException:: " + ex.Message + ex.InnerException?.Message + " ST: " + ex.StackTrace + "\nEmpresa: " + NumeroFactura);
                    throw ex;
                }

                #endregion
                // Reached only after the main PDF, and the POS PDF if requested, have been
                // written.
                return true;
                #endregion
            }
            catch (ReportViewerException ex)
            {
                // Errors from the report engine, such as bad parameters or data sources, are
                // logged with the invoice reference. The bare throw keeps the original stack.
                _logger.Error("ReportException:: " + ex.Message + " ST: " + ex.StackTrace + "\nEmpresa " + NumeroFactura);
                throw;
            }
            catch (Exception e)
            {
                // Covers failures that are not report-engine errors, such as data loading,
                // barcode, or file I/O. This log line leaves out the invoice reference.
                _logger.Error("Error al procesar el reporte: StackTrace :" + e.Message + " ST: " + e.StackTrace);
                throw;
            }
        }
    }

}
