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
        private async Task<bool> GenerarRenderizadoReporteFacturacion(long IdDocumentoCabecera)
        {
            string Par_EmpresaRucSecuencial = "";
            try
            {
                LocalReport localReport = new LocalReport();
                var pathRaizBarCode = ConfigurationManager.AppSettings["pathRaizBarCode"];
                localReport.EnableExternalImages = true;
                string reportPath = "";



                long IdUserRecord = User.Identity.GetUserId<long>();
                var ReporteFormularioMontosPagar = new ReporteDocumentoElectronico();
                documentosElectronicosClient.GetDatosReporteDocumentosElectronicos(ref ReporteFormularioMontosPagar,
                    IdDocumentoCabecera, IdUserRecord);

                Par_EmpresaRucSecuencial = "" + ReporteFormularioMontosPagar.Par_EmpresaRuc +
                                           " Sec: " + ReporteFormularioMontosPagar.Par_Secuencial;

                string carpetaRaiz = Path.Combine(pathRaizBarCode,
                    ReporteFormularioMontosPagar.Par_EmpresaRuc.Trim(), "BarCode", "FAC");

                if (!Directory.Exists(carpetaRaiz)) Directory.CreateDirectory(carpetaRaiz);

                BarcodeLib.Barcode barcode = new BarcodeLib.Barcode();

                barcode.IncludeLabel = true;
                Image img1 = barcode.Encode(BarcodeLib.TYPE.CODE128,
                    ReporteFormularioMontosPagar.ClaveAccesoXML,
                    Color.Black, Color.White, 1400, 300);

                var sImagenCodigoBarras = Path.Combine(carpetaRaiz,
                    $"{ReporteFormularioMontosPagar.ClaveAccesoXML}.jpeg");
                using (var ms = new MemoryStream())
                {
                    img1.Save(ms, ImageFormat.Jpeg);
                    var img2 = Image.FromStream(ms);
                    img2.Save(sImagenCodigoBarras);
                }

                var ImagenCodigoBarras = "file:///" + sImagenCodigoBarras;


                var dsFactura = new DsReporte();
                foreach (var det in ReporteFormularioMontosPagar.DetalleDocumentoElectronico)
                {
                    var rf = dsFactura.vwDetalleFactura.NewvwDetalleFacturaRow();
                    rf.CodPrincipal = det.CodPrincipal;
                    rf.CodAuxiliar = det.CodAuxiliar;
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

                reportPath = Path.Combine(Server.MapPath("~/Plantillas"), "rptFactura.rdlc");
                if (System.IO.File.Exists(reportPath))
                    localReport.ReportPath = reportPath;
                else
                    return false;
                var dsReportFactura = new ReportDataSource("DsReporte",
                    dsFactura.vwDetalleFactura.ToList());
                ReportParameter[] reportParameters = new ReportParameter[55];
                string Par_Ambiente = ZalviDex.Clases.FacturacionClass.Ambiente(ReporteFormularioMontosPagar.ClaveAccesoXML);
                string Par_Emision = "NORMAL";

                reportParameters[0] =
                    new ReportParameter("Par_EmpresaRuc", ReporteFormularioMontosPagar.Par_EmpresaRuc, false);
                reportParameters[1] =
                    new ReportParameter("Par_Secuencial", ReporteFormularioMontosPagar.Par_Secuencial, false);
                reportParameters[2] =
                    new ReportParameter("Par_NumAutorizacion", ReporteFormularioMontosPagar.Par_NumAutorizacion, false);
                reportParameters[3] = new ReportParameter("Par_FechaHora",
                    ReporteFormularioMontosPagar.Par_FechaHora, false);
                reportParameters[4] = new ReportParameter("Par_Ambiente", Par_Ambiente, false);
                reportParameters[5] = new ReportParameter("Par_Emision", Par_Emision, false);
                reportParameters[6] = new ReportParameter("Par_EmpresaRazonSocial",
                    ReporteFormularioMontosPagar.Par_EmpresaRazonSocial, false);
                reportParameters[7] = new ReportParameter("Par_EmpresaNombreComercial",
                    ReporteFormularioMontosPagar.Par_EmpresaNombreComercial, false);
                reportParameters[8] = new ReportParameter("Par_EmpresaDireccion",
                    ReporteFormularioMontosPagar.Par_EmpresaDireccion, false);
                reportParameters[9] = new ReportParameter("Par_EmpresaEstablecimiento",
                    ReporteFormularioMontosPagar.Par_EmpresaEstablecimiento, false);
                reportParameters[10] = new ReportParameter("Par_EmpresaObligado",
                    ReporteFormularioMontosPagar.Par_EmpresaObligado, false);
                reportParameters[11] = new ReportParameter("Par_RazonSocialComprador",
                    ReporteFormularioMontosPagar.Par_RazonSocialComprador, false);
                reportParameters[12] = new ReportParameter("Par_IdentificacionComprador",
                    ReporteFormularioMontosPagar.Par_IdentificacionComprador, false);
                reportParameters[13] = new ReportParameter("Par_FechaEmision",
                    ReporteFormularioMontosPagar.Par_FechaEmision, false);
                reportParameters[14] = new ReportParameter("Par_DireccionComprador",
                    ReporteFormularioMontosPagar.Par_DireccionComprador, false);
                reportParameters[15] =
                    new ReportParameter("Par_NumGuia", ReporteFormularioMontosPagar.Par_NumGuia, false);
                reportParameters[16] = new ReportParameter("Subtotal12",
                    ReporteFormularioMontosPagar.Subtotal12, false);
                reportParameters[17] =
                    new ReportParameter("Par_Subtotal0", ReporteFormularioMontosPagar.Par_Subtotal0, false);
                reportParameters[18] = new ReportParameter("Par_SubTotalNoObjeto",
                    ReporteFormularioMontosPagar.Par_SubTotalNoObjeto, false);
                reportParameters[19] = new ReportParameter("Par_SubtotalExentoIva",
                    ReporteFormularioMontosPagar.Par_SubtotalExentoIva, false);
                reportParameters[20] = new ReportParameter("Par_SubtotalSinImpuesto",
                    ReporteFormularioMontosPagar.Par_SubtotalSinImpuesto, false);
                reportParameters[21] =
                    new ReportParameter("Par_Descuento", ReporteFormularioMontosPagar.Par_Descuento, false);
                reportParameters[22] = new ReportParameter("Par_Iva12", ReporteFormularioMontosPagar.Par_Iva12, false);
                reportParameters[23] = new ReportParameter("Par_Total", ReporteFormularioMontosPagar.Par_Total, false);
                reportParameters[24] =
                    new ReportParameter("Par_Notas", ReporteFormularioMontosPagar.Par_Notas, false);
                reportParameters[25] =
                    new ReportParameter("Par_ImagenCodigoBarras", ImagenCodigoBarras, false);
                reportParameters[26] = new ReportParameter("Par_ImagenEmpresa",
                    ReporteFormularioMontosPagar.Par_ImagenEmpresa, false);
                reportParameters[27] =
                    new ReportParameter("Par_Correo", ReporteFormularioMontosPagar.Par_Correo, false);
                reportParameters[28] =
                    new ReportParameter("Par_Regimen", ReporteFormularioMontosPagar.Par_Regimen, false);
                reportParameters[29] = new ReportParameter("Par_FormaPago",
                    ReporteFormularioMontosPagar.Par_FormaPago, false);
                reportParameters[30] = new ReportParameter("Par_NombreInfo1",
                    ReporteFormularioMontosPagar.Par_NombreInfo1, false);
                reportParameters[31] = new ReportParameter("Par_ContenidoInfo1",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo1, false);
                reportParameters[32] = new ReportParameter("Par_NombreInfo2",
                    ReporteFormularioMontosPagar.Par_NombreInfo2, false);
                reportParameters[33] = new ReportParameter("Par_ContenidoInfo2",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo2, false);
                reportParameters[34] = new ReportParameter("Par_NombreInfo3",
                    ReporteFormularioMontosPagar.Par_NombreInfo3, false);
                reportParameters[35] = new ReportParameter("Par_ContenidoInfo3",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo3, false);
                reportParameters[36] = new ReportParameter("Par_NombreInfo4",
                    ReporteFormularioMontosPagar.Par_NombreInfo4, false);
                reportParameters[37] = new ReportParameter("Par_ContenidoInfo4",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo4, false);
                reportParameters[38] = new ReportParameter("Par_NombreInfo5",
                    ReporteFormularioMontosPagar.Par_NombreInfo5, false);
                reportParameters[39] = new ReportParameter("Par_ContenidoInfo5",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo5, false);
                reportParameters[40] = new ReportParameter("Par_NombreInfo6",
                    ReporteFormularioMontosPagar.Par_NombreInfo6, false);
                reportParameters[41] = new ReportParameter("Par_ContenidoInfo6",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo6, false);
                reportParameters[42] = new ReportParameter("Par_NombreInfo7",
                    ReporteFormularioMontosPagar.Par_NombreInfo7, false);
                reportParameters[43] = new ReportParameter("Par_ContenidoInfo7",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo7, false);
                reportParameters[44] = new ReportParameter("Par_NombreInfo8",
                    ReporteFormularioMontosPagar.Par_NombreInfo8, false);
                reportParameters[45] = new ReportParameter("Par_ContenidoInfo8",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo8, false);
                reportParameters[46] = new ReportParameter("Par_NombreInfo9",
                    ReporteFormularioMontosPagar.Par_NombreInfo9, false);
                reportParameters[47] = new ReportParameter("Par_ContenidoInfo9",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo9, false);
                reportParameters[48] = new ReportParameter("Par_NombreInfo10",
                    ReporteFormularioMontosPagar.Par_NombreInfo10, false);
                reportParameters[49] = new ReportParameter("Par_ContenidoInfo10",
                    ReporteFormularioMontosPagar.Par_ContenidoInfo10, false);
                reportParameters[50] = new ReportParameter("Par_AgenteRetencion",
                    ReporteFormularioMontosPagar.Par_AgenteRetencion, false);
                reportParameters[51] = new ReportParameter("Par_ContribuyenteEspecial",
                    ReporteFormularioMontosPagar.Par_ContribuyenteEspecial, false);
                reportParameters[52] = new ReportParameter("Par_PorcentajeIVA",
                    ReporteFormularioMontosPagar.Par_PorcentajeIVA, false);
                reportParameters[53] = new ReportParameter("Par_Subtotal5",
                    ReporteFormularioMontosPagar.Par_Subtotal5, false);
                reportParameters[54] =
                    new ReportParameter("Par_Iva5", ReporteFormularioMontosPagar.Par_Iva5, false);




                localReport.SetParameters(reportParameters);
                localReport.DataSources.Add(dsReportFactura);
                var reportType = "PDF";

                //The DeviceInfo settings should be changed based on the reportType            
                //http://msdn2.microsoft.com/en-us/library/ms155397.aspx         
                string mimeType;
                string encoding;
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

                var attachextension = "";
                if (reportType == "EXCEL")
                {
                    attachextension = ".xls";
                }
                else //You can add here more options here for-- IMAGE , Word 
                {
                    attachextension = ".pdf";
                }

                
                var dirBase= @"C:\PruebasFacturacion";
                var dirSave = dirBase + @"\pdf";
                if(!Directory.Exists(dirSave))
                    Directory.CreateDirectory(dirSave);

                var result = File(renderedBytes, mimeType,
                    $"{ReporteFormularioMontosPagar.ClaveAccesoXML}{attachextension}");
                System.IO.File.WriteAllBytes(dirSave+@"\"+result.FileDownloadName, result.FileContents);
                return true;
            }
            catch (ReportViewerException ex)
            {
                _logger.Error("OrdenFacturacionController - ReportException:: " + ex.Message + " " +
                              ex.InnerException?.Message + "\nEmpresa " +
                              Par_EmpresaRucSecuencial + " ST: " + ex.StackTrace);
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error(
                    $"Error al procesar el reporte: StackTrace {exception.StackTrace} Message: {exception.Message}");
                throw;
            }
        }
    }
}
