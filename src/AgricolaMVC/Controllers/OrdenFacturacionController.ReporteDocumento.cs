/*
 * Renders the printable PDF for one electronic invoice and writes it to disk. It loads the header
 * and detail data for the current user and draws a Code 128 barcode of the access key to a JPEG
 * file. It then loads the detail lines into a typed dataset, fills two parameter arrays and
 * renders rptFactura.rdlc to a PDF in a fixed folder. When the header has ImpresionPos set, it
 * also renders rptFacturaPOS.rdlc from the same data source and the shorter parameter array into a
 * second folder. It returns false when a template is missing and true once the files are written;
 * failures are logged and rethrown.
 */
using Agricola.DocumentosElectronicos.Computation;
using Agricola.Seguridad.Services;
using Agricola.Services;
using Agricola.Services.Common;
using Agricola.Services.Helps;
using AgricolaMVC.Common.Constantes;
using AgricolaMVC.DataModels;
using AgricolaMVC.DataModels.ViewModels;
using AgricolaMVC.Mappers;
using ZalviDex;
using Base.Infraestructure.Data.Services;
using Efacturity.Functions;
using Efacturity.Functions.Rules;
using Efacturity.Logic;
using Efacturity.Models;
using Efacturity.Models.Servicios;
using EfacturityReportes.EntitiesReport;
using Hangfire;
using Hangfire.Server;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Xml.Serialization;
using WebEfacturity.ServiciosClass.Core;
using WebEfacturity.ServiciosClass.Email;
using Agricola.Services.HelperCTOS;

namespace AgricolaMVC.Controllers
{
    /// <summary>
    /// OrdenFacturacionController para la orden de facturacion.
    /// </summary>
    public partial class OrdenFacturacionController : Controller
    {
        /// <summary>
        /// Builds the invoice PDF for the document header IdDocumentoCabecera. The output goes only
        /// to disk as files named after the access key; the caller gets just a success flag. A
        /// false result can come after some files already exist: the barcode image, and in the POS
        /// case the main PDF too.
        /// </summary>
        async Task<Boolean> DocumentosElectronicosReporte(long IdDocumentoCabecera)
        {
            // Declared outside the try so the ReportViewerException handler can log it. It stays
            // empty if the failure happens before the header data is loaded.
            string NombreEmpresa = "";
                try
                {
                    Microsoft.Reporting.WebForms.LocalReport localReport = new Microsoft.Reporting.WebForms.LocalReport();
                    // Root folder for barcode images, read from the pathRaizBarCode app setting.
                    // If the setting is absent the value is null, and the Path.Combine below
                    // throws.
                    string pathRaizBarCode = ConfigurationManager.AppSettings["pathRaizBarCode"];
                    localReport.EnableExternalImages = true;
                    string path = "";
                    long idUsuario = 0;
                    // Parses the signed-in identity's user id as a long; it is passed with the
                    // document id to scope the data lookup.
                    idUsuario = User.Identity.GetUserId<long>();
                    Efacturity.Models.ReporteDocumentoElectronico cabecera = new Efacturity.Models.ReporteDocumentoElectronico();
                    // The client fills cabecera by reference, header fields and
                    // DetalleDocumentoElectronico together. Everything below reads from this
                    // object.
                    documentosElectronicosClient.GetDatosReporteDocumentosElectronicos(ref cabecera, IdDocumentoCabecera, idUsuario);
                    // Company label for log messages only, in the form "<RUC> Sec: <secuencial>".
                    NombreEmpresa = cabecera.Par_EmpresaRuc + " Sec: " + cabecera.Par_Secuencial;

                    // Barcode folder layout is <root>\<trimmed RUC>\BarCode\FAC. Trimming keeps
                    // padded RUC values from producing different folder names.
                    string PathBarcode = Path.Combine(pathRaizBarCode, cabecera.Par_EmpresaRuc.Trim() + "", "BarCode", "FAC");

                    // CreateDirectory builds any missing intermediate folders, so a fresh company
                    // RUC needs no setup.
                    if (!Directory.Exists(PathBarcode))
                    {
                        Directory.CreateDirectory(PathBarcode);
                    }

                    // IncludeLabel prints the encoded text beneath the bars.
                    BarcodeLib.Barcode b = new BarcodeLib.Barcode()
                    {
                        IncludeLabel = true,
                    };

                    // Encodes the access key as Code 128, black on white, at 1400 by 300 pixels.
                    System.Drawing.Image img = b.Encode(BarcodeLib.TYPE.CODE128, cabecera.ClaveAccesoXML, System.Drawing.Color.Black, System.Drawing.Color.White, 1400, 300);
                    // One image per access key. Rendering the same document again overwrites its
                    // earlier barcode file.
                    string SavePath1 = Path.Combine(PathBarcode, cabecera.ClaveAccesoXML + ".jpeg");

                    // The image is first encoded to JPEG in memory, then reloaded and saved to the
                    // path. The reloaded image carries the JPEG format, which matches the .jpeg
                    // extension.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        img.Save(ms, ImageFormat.Jpeg);
                        Image tempReceived = Image.FromStream(ms);
                        tempReceived.Save(SavePath1);
                    }

                    // The report resolves the image through this URL. SavePath1 must be an
                    // absolute path, so pathRaizBarCode must be absolute for the link to point at
                    // the saved file.
                    string urlImage = "file:///"+ SavePath1;

                    // Only the vwDetalleFactura table of this typed dataset is used as report
                    // data.
                    ZalviDex.DsReporte ds = new ZalviDex.DsReporte();

                    // Adds one dataset row per detail line. With no details the report still
                    // renders, just with an empty detail table.
                    foreach (var detalle in cabecera.DetalleDocumentoElectronico)
                    {

                        ZalviDex.DsReporte.vwDetalleFacturaRow Record = ds.vwDetalleFactura.NewvwDetalleFacturaRow();

                        Record.CodPrincipal = detalle.CodPrincipal;
                        Record.CodAuxiliar = detalle.CodAuxiliar;
                        // Description is the only field given a fallback, a single space in place
                        // of null. The other values are copied unchanged.
                        Record.Descripcion = detalle.Descripcion ?? " ";
                        Record.Cantidad = detalle.Cantidad;
                        Record.PrecioUnitario = detalle.PrecioUnitario;
                        Record.Descuento = detalle.Descuento;
                        Record.PorcentajeDescuento = detalle.PorcentajeDescuento;
                        Record.ValorIva0 = detalle.ValorIva0;
                        Record.ValorIva12 = detalle.ValorIva12;
                        // The dataset column is named Tota and receives the line Total.
                        Record.Tota =  detalle.Total;
                       
                        ds.vwDetalleFactura.AddvwDetalleFacturaRow(Record);
                    }

                    // The template is looked up in the application's Plantillas folder on the
                    // server.
                    path = Path.Combine(Server.MapPath("~/Plantillas"), "rptFactura.rdlc");
                    localReport.ReportPath = path;
                    // A missing template ends the method with false before any PDF is written,
                    // although the barcode image has already been saved.
                    if (System.IO.File.Exists(path))
                    {
                        localReport.ReportPath = path;
                    }
                    else
                    {
                        return false;
                    }

                    // "DsReporte" must match the dataset name declared inside the .rdlc. This same
                    // ReportDataSource object is also attached to the POS report below.
                    ReportDataSource rd = new ReportDataSource("DsReporte", ds.vwDetalleFactura.ToList());
                    // Every slot is filled below: 0 to 57 for the main report and 0 to 32 for the
                    // POS report. Adding a parameter means growing the array and giving it a free
                    // index.
                    ReportParameter[] rpts = new ReportParameter[58];
                    ReportParameter[] rptsPOS = new ReportParameter[33];

                    DateTime fechaEmision = DateTime.Now;
                    // Par_Ambiente is derived from the access key by this helper rather than read
                    // from the header.
                    string AmbienteSRI = ZalviDex.Clases.FacturacionClass.Ambiente(cabecera.ClaveAccesoXML);
                    // The emission type shown on the document is fixed to NORMAL.
                    string TipoEmision = "NORMAL";
                    // Header and buyer fields occupy indices 0 to 15. Each name must match a
                    // parameter declared in rptFactura.rdlc.
                    rpts[0] = new ReportParameter("Par_EmpresaRuc", cabecera.Par_EmpresaRuc);
                    rpts[1] = new ReportParameter("Par_Secuencial", cabecera.Par_Secuencial);
                    rpts[2] = new ReportParameter("Par_NumAutorizacion", cabecera.Par_NumAutorizacion);
                    rpts[3] = new ReportParameter("Par_FechaHora", cabecera.Par_FechaHora);
                    rpts[4] = new ReportParameter("Par_Ambiente", AmbienteSRI);
                    rpts[5] = new ReportParameter("Par_Emision", TipoEmision);
                    rpts[6] = new ReportParameter("Par_EmpresaRazonSocial", cabecera.Par_EmpresaRazonSocial);
                    rpts[7] = new ReportParameter("Par_EmpresaNombreComercial", cabecera.Par_EmpresaNombreComercial);
                    rpts[8] = new ReportParameter("Par_EmpresaDireccion", cabecera.Par_EmpresaDireccion);
                    rpts[9] = new ReportParameter("Par_EmpresaEstablecimiento", cabecera.Par_EmpresaEstablecimiento);
                    rpts[10] = new ReportParameter("Par_EmpresaObligado", cabecera.Par_EmpresaObligado);
                    rpts[11] = new ReportParameter("Par_RazonSocialComprador", cabecera.Par_RazonSocialComprador);
                    rpts[12] = new ReportParameter("Par_IdentificacionComprador", cabecera.Par_IdentificacionComprador);
                    rpts[13] = new ReportParameter("Par_FechaEmision", cabecera.Par_FechaEmision);
                    rpts[14] = new ReportParameter("Par_DireccionComprador", cabecera.Par_DireccionComprador);
                    rpts[15] = new ReportParameter("Par_NumGuia", cabecera.Par_NumGuia);

                    // Indices 0 to 23 of the POS array mirror the main array name for name, so
                    // both layouts show the same header and totals.
                    rptsPOS[0] = new ReportParameter("Par_EmpresaRuc", cabecera.Par_EmpresaRuc);
                    rptsPOS[1] = new ReportParameter("Par_Secuencial", cabecera.Par_Secuencial);
                    rptsPOS[2] = new ReportParameter("Par_NumAutorizacion", cabecera.Par_NumAutorizacion);
                    rptsPOS[3] = new ReportParameter("Par_FechaHora", cabecera.Par_FechaHora);
                    rptsPOS[4] = new ReportParameter("Par_Ambiente", AmbienteSRI);
                    rptsPOS[5] = new ReportParameter("Par_Emision", TipoEmision);
                    rptsPOS[6] = new ReportParameter("Par_EmpresaRazonSocial", cabecera.Par_EmpresaRazonSocial);
                    rptsPOS[7] = new ReportParameter("Par_EmpresaNombreComercial", cabecera.Par_EmpresaNombreComercial);
                    rptsPOS[8] = new ReportParameter("Par_EmpresaDireccion", cabecera.Par_EmpresaDireccion);
                    rptsPOS[9] = new ReportParameter("Par_EmpresaEstablecimiento", cabecera.Par_EmpresaEstablecimiento);
                    rptsPOS[10] = new ReportParameter("Par_EmpresaObligado", cabecera.Par_EmpresaObligado);
                    rptsPOS[11] = new ReportParameter("Par_RazonSocialComprador", cabecera.Par_RazonSocialComprador);
                    rptsPOS[12] = new ReportParameter("Par_IdentificacionComprador", cabecera.Par_IdentificacionComprador);
                    rptsPOS[13] = new ReportParameter("Par_FechaEmision", cabecera.Par_FechaEmision);
                    rptsPOS[14] = new ReportParameter("Par_DireccionComprador", cabecera.Par_DireccionComprador);
                    rptsPOS[15] = new ReportParameter("Par_NumGuia", cabecera.Par_NumGuia);



                    // Totals at 16 to 23 are passed as the header already supplies them; no
                    // arithmetic is done here.
                    rpts[16] = new ReportParameter("Subtotal12", cabecera.Subtotal12);
                    rpts[17] = new ReportParameter("Par_Subtotal0", cabecera.Par_Subtotal0);
                    rpts[18] = new ReportParameter("Par_SubTotalNoObjeto", cabecera.Par_SubTotalNoObjeto);
                    rpts[19] = new ReportParameter("Par_SubtotalExentoIva", cabecera.Par_SubtotalExentoIva);
                    rpts[20] = new ReportParameter("Par_SubtotalSinImpuesto", cabecera.Par_SubtotalSinImpuesto);
                    rpts[21] = new ReportParameter("Par_Descuento", cabecera.Par_Descuento);
                    rpts[22] = new ReportParameter("Par_Iva12", cabecera.Par_Iva12);
                    rpts[23] = new ReportParameter("Par_Total", cabecera.Par_Total);

                    rptsPOS[16] = new ReportParameter("Subtotal12", cabecera.Subtotal12);
                    rptsPOS[17] = new ReportParameter("Par_Subtotal0", cabecera.Par_Subtotal0);
                    rptsPOS[18] = new ReportParameter("Par_SubTotalNoObjeto", cabecera.Par_SubTotalNoObjeto);
                    rptsPOS[19] = new ReportParameter("Par_SubtotalExentoIva", cabecera.Par_SubtotalExentoIva);
                    rptsPOS[20] = new ReportParameter("Par_SubtotalSinImpuesto", cabecera.Par_SubtotalSinImpuesto);
                    rptsPOS[21] = new ReportParameter("Par_Descuento", cabecera.Par_Descuento);
                    rptsPOS[22] = new ReportParameter("Par_Iva12", cabecera.Par_Iva12);
                    rptsPOS[23] = new ReportParameter("Par_Total", cabecera.Par_Total);

                    // POS indices 24 to 32 carry notes, barcode URL, logo, email, regime, payment
                    // form, IVA percentage and the 5% subtotal and tax. The POS layout gets none
                    // of the additional-info pairs, withholding flags or 8% fields.
                    rptsPOS[24] = new ReportParameter("Par_Notas", cabecera.Par_Notas);
                    rptsPOS[25] = new ReportParameter("Par_ImagenCodigoBarras", urlImage);
                    rptsPOS[26] = new ReportParameter("Par_ImagenEmpresa", cabecera.Par_ImagenEmpresa);
                    rptsPOS[27] = new ReportParameter("Par_Correo", cabecera.Par_Correo);
                    rptsPOS[28] = new ReportParameter("Par_Regimen", cabecera.Par_Regimen);
                    rptsPOS[29] = new ReportParameter("Par_FormaPago", cabecera.Par_FormaPago);
                    rptsPOS[30] = new ReportParameter("Par_PorcentajeIVA", cabecera.Par_PorcentajeIVA);
                    rptsPOS[31] = new ReportParameter("Par_Subtotal5", cabecera.Par_Subtotal5);
                    rptsPOS[32] = new ReportParameter("Par_Iva5", cabecera.Par_Iva5);

                    // Main indices 24 to 29 match POS 24 to 29. From index 30 on, the two arrays
                    // diverge.
                    rpts[24] = new ReportParameter("Par_Notas", cabecera.Par_Notas);
                    rpts[25] = new ReportParameter("Par_ImagenCodigoBarras", urlImage);
                    rpts[26] = new ReportParameter("Par_ImagenEmpresa", cabecera.Par_ImagenEmpresa);
                    rpts[27] = new ReportParameter("Par_Correo", cabecera.Par_Correo);
                    rpts[28] = new ReportParameter("Par_Regimen", cabecera.Par_Regimen);
                    rpts[29] = new ReportParameter("Par_FormaPago", cabecera.Par_FormaPago);
                    // Ten additional-info names occupy indices 30 to 39. Their contents occupy 40
                    // to 49, so name N sits at 29+N and content N at 39+N.
                    rpts[30] = new ReportParameter("Par_NombreInfo1", cabecera.Par_NombreInfo1);
                    rpts[31] = new ReportParameter("Par_NombreInfo2", cabecera.Par_NombreInfo2);
                    rpts[32] = new ReportParameter("Par_NombreInfo3", cabecera.Par_NombreInfo3);

                    rpts[33] = new ReportParameter("Par_NombreInfo4", cabecera.Par_NombreInfo4);
                    rpts[34] = new ReportParameter("Par_NombreInfo5", cabecera.Par_NombreInfo5);
                    rpts[35] = new ReportParameter("Par_NombreInfo6", cabecera.Par_NombreInfo6);
                    rpts[36] = new ReportParameter("Par_NombreInfo7", cabecera.Par_NombreInfo7);
                    rpts[37] = new ReportParameter("Par_NombreInfo8", cabecera.Par_NombreInfo8);
                    rpts[38] = new ReportParameter("Par_NombreInfo9", cabecera.Par_NombreInfo9);
                    rpts[39] = new ReportParameter("Par_NombreInfo10", cabecera.Par_NombreInfo10);

                    rpts[40] = new ReportParameter("Par_ContenidoInfo1", cabecera.Par_ContenidoInfo1);
                    rpts[41] = new ReportParameter("Par_ContenidoInfo2", cabecera.Par_ContenidoInfo2);
                    rpts[42] = new ReportParameter("Par_ContenidoInfo3", cabecera.Par_ContenidoInfo3);
                    rpts[43] = new ReportParameter("Par_ContenidoInfo4", cabecera.Par_ContenidoInfo4);
                    rpts[44] = new ReportParameter("Par_ContenidoInfo5", cabecera.Par_ContenidoInfo5);

                    rpts[45] = new ReportParameter("Par_ContenidoInfo6", cabecera.Par_ContenidoInfo6);
                    rpts[46] = new ReportParameter("Par_ContenidoInfo7", cabecera.Par_ContenidoInfo7);
                    rpts[47] = new ReportParameter("Par_ContenidoInfo8", cabecera.Par_ContenidoInfo8);
                    rpts[48] = new ReportParameter("Par_ContenidoInfo9", cabecera.Par_ContenidoInfo9);
                    rpts[49] = new ReportParameter("Par_ContenidoInfo10", cabecera.Par_ContenidoInfo10);

                    // Withholding-agent and special-contributor labels, passed only to the main
                    // report.
                    rpts[50] = new ReportParameter("Par_AgenteRetencion", cabecera.Par_AgenteRetencion);
                    rpts[51] = new ReportParameter("Par_ContribuyenteEspecial", cabecera.Par_ContribuyenteEspecial);

                    // IVA percentage and the 5% and 8% subtotal and tax groups, taken from the
                    // header as given.
                    rpts[52] = new ReportParameter("Par_PorcentajeIVA", cabecera.Par_PorcentajeIVA);
                    rpts[53] = new ReportParameter("Par_Subtotal5", cabecera.Par_Subtotal5);
                    rpts[54] = new ReportParameter("Par_Iva5", cabecera.Par_Iva5);

                    rpts[55] = new ReportParameter("Par_PorcentajeIVA", cabecera.Par_PorcentajeIVA);
                    rpts[56] = new ReportParameter("Par_Subtotal8", cabecera.Par_Subtotal8);
                    rpts[57] = new ReportParameter("Par_Iva8", cabecera.Par_Iva8);

                    // Parameters and the data source must both be attached before Render is
                    // called.
                    localReport.SetParameters(rpts);
                    localReport.DataSources.Add(rd);

                    var reportType = "PDF";
                    string mimeType;
                    string encoding;
                    string fileNameExtension;
                    // Device info sets only the output format, matching the format requested from
                    // Render.
                    string deviceInfo =
                    "<DeviceInfo>" +
                    "  <OutputFormat>" + reportType + "</OutputFormat>" +
                    "</DeviceInfo>";

                    Warning[] warnings;
                    string[] streams;


                    byte[] renderedBytes;
                    //Render the report
                    renderedBytes = localReport.Render(
                       reportType,
                        deviceInfo,
                        out mimeType,
                        out encoding,
                        out fileNameExtension,
                        out streams,
                        out warnings);


                    var fileNameExtensionTemp = "";

                    // reportType is fixed to "PDF" above, so the extension here is .pdf; the EXCEL
                    // branch applies only if that value changes.
                    if (reportType == "EXCEL")
                    {
                        fileNameExtensionTemp = ".xls";
                    }
                    else
                    {
                        fileNameExtensionTemp = ".pdf";
                    }

                    // Main PDFs go to this fixed folder on the server's C: drive, not under the
                    // application root.
                    string pathTemp = @"C:\PruebasFacturacion\pdf";

                    if (!Directory.Exists(pathTemp))
                    {
                        Directory.CreateDirectory(pathTemp);
                    }

                    if (!Directory.Exists(pathTemp))
                        Directory.CreateDirectory(pathTemp);

                    // File() is used only to pair the bytes with a download name of <access
                    // key>.pdf. The result is never returned to the browser.
                    var temp = File(renderedBytes, mimeType, cabecera.ClaveAccesoXML + fileNameExtensionTemp);


                    // WriteAllBytes replaces any existing PDF for the same access key.
                    System.IO.File.WriteAllBytes(pathTemp + "\\" + temp.FileDownloadName, temp.FileContents);

                    // Wraps only the POS step, so POS failures are logged with the PosException
                    // prefix. The rethrown exception reaches the outer generic handler and is
                    // logged a second time there.
                    try
                    {
                        // POS output is produced only when the loaded header has ImpresionPos set.
                        if (cabecera.ImpresionPos)
                        {
                            string pathPOS = Path.Combine(Server.MapPath("~/Plantillas"), "rptFacturaPOS.rdlc");
                            Microsoft.Reporting.WebForms.LocalReport localReportPOS = new Microsoft.Reporting.WebForms.LocalReport();

                            if (System.IO.File.Exists(pathPOS))
                            {
                                localReportPOS.ReportPath = pathPOS;
                            }
                            else
                            {
                                // Returning false here happens after the main PDF has already been
                                // written.
                                return false;
                            }

                            localReportPOS.ReportPath = pathPOS;

                            localReportPOS.SetParameters(rptsPOS);
                            // Reuses the ReportDataSource built for the main report, so both
                            // layouts list the same detail rows.
                            localReportPOS.DataSources.Add(rd);

                            var reportTypePOS = "PDF";
                            string mimeTypePOS;
                            string encodingPOS;
                            string fileNameExtensionPOS;
                            string deviceInfoPOS =
                            "<DeviceInfo>" +
                            "  <OutputFormat>" + reportTypePOS + "</OutputFormat>" +
                            "</DeviceInfo>";

                            Warning[] warningsPOS;
                            string[] streamsPOS;
                            byte[] renderedBytesPOS;


                            //Render the report
                            renderedBytesPOS = localReportPOS.Render(
                               reportTypePOS,
                                deviceInfoPOS,
                                out mimeTypePOS,
                                out encodingPOS,
                                out fileNameExtensionPOS,
                                out streamsPOS,
                                out warningsPOS);

                            var fileNameExtensionTempPOS = "";

                            if (reportTypePOS == "EXCEL")
                            {
                                fileNameExtensionTempPOS = ".xls";
                            }
                            else
                            {
                                fileNameExtensionTempPOS = ".pdf";
                            }

                            // pathTempPOS and pathPOSZ hold the same value,
                            // C:\PruebasFacturacion\POS. The folder is created through one and the
                            // file is written through the other.
                            string pathTempPOS = Path.Combine(@"C:\PruebasFacturacion", "POS");

                            string pathPOSZ = Path.Combine(@"C:\PruebasFacturacion", "POS");

                            if (!Directory.Exists(pathTempPOS))
                            {
                                Directory.CreateDirectory(pathTempPOS);
                            }

                            if (!Directory.Exists(pathTempPOS))
                                Directory.CreateDirectory(pathTempPOS);

                            // The POS file name equals the main PDF's name. The two do not collide
                            // because they are written to different folders.
                            FileContentResult temp1 = File(renderedBytesPOS, mimeTypePOS, cabecera.ClaveAccesoXML + fileNameExtensionTempPOS);


                            // Overwrites any earlier POS PDF for the same access key.
                            System.IO.File.WriteAllBytes(pathPOSZ + "\\" + temp1.FileDownloadName, temp1.FileContents);
                        }
                    }
                    catch(Exception ex)
                    {
                        // The null-conditional inner message adds nothing when there is no inner
                        // exception, because concatenating null yields an empty string. The
                        // company label is appended to identify the document.
                        _logger.Error("PosException:: "+ ex.Message + ex.InnerException?.Message +" ST: " +ex.StackTrace+"\nEmpresa: "+NombreEmpresa);

                        throw ex;
                    }

                    // Reached after the main PDF is written and, when ImpresionPos is set, the POS
                    // PDF as well.
                    return true;

                }


                catch (Microsoft.Reporting.WebForms.ReportViewerException ex)
                {
                    // ReportViewer errors, such as parameter or data source mismatches with the
                    // template, are logged with the company label. A bare throw keeps the original
                    // stack trace.
                    _logger.Error("ReportException:: " + ex.Message + " ST: "+ ex.StackTrace + "\nEmpresa "+ NombreEmpresa);


                    throw;
                }
                catch (Exception ex)
                {
                  // Every other failure is logged without the company label and rethrown,
                  // including exceptions rethrown from the POS handler above.
                  _logger.Error("Error al procesar el reporte: StackTrace :" + ex.Message +" ST: "+ ex.StackTrace);
                    throw;
                }
        }
    }
}
