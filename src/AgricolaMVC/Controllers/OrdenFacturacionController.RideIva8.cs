/*
 * Builds the printable PDF of an authorized sales invoice that carries separate IVA-8 amounts, for
 * a document header that the signed-in user's company either issued or received. The single method
 * reads the header and its active detail lines through _context. It draws a Code 128 barcode of
 * the access key to a JPEG on disk, fills a typed report dataset with one row per line, and passes
 * 54 named values to the rptFacturaNuevoIva.rdlc template before rendering it to PDF and writing
 * the bytes to a fixed folder. When the issuing company prints on point-of-sale paper, a second
 * set of 31 values drives rptFacturaPOS.rdlc and a second PDF is written. It returns false when
 * the header is not visible or a template is missing, returns true once the files are written, and
 * logs then rethrows any other exception.
 */
using AgricolaData.Entities;
using AgricolaData.Entities.Inventario;
using AgricolaMVC.Controllers;
using AgricolaMVC.Models;
using AgricolaMVC.Models.Enum;
using AgricolaMVC.Models.Models;
using AgricolaMVC.Models.ViewModels;
using AgricolaMVC.Proveedor;
using AgricolaMVC.Servicios.Clientes;
using AgricolaMVC.Utiles;
using ZalviDex;
using Lanvelix.Web.Utils;
using Base.Infraestructure;
using Efact.Models.Models.Facturacion;
using Efacturity.BaseDatos;
using Efacturity.Logic;
using Efacturity.Logic.Firma;
using Firma;
using Hangfire;
using Microsoft.AspNet.Identity;
using Microsoft.Reporting.WebForms;
using MITyC.SRI.Common.Enums;
using MITyC.SRI.CommonEx;
using MITyCLibAPI.SRI.Autorizacion.Response;
using Newtonsoft.Json;
using Projeto.Model.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using ExtensionMethods = Efacturity.Logic.ExtensionMethods;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        /// <summary>
        /// The result only reports whether files were produced: false when the header is not found
        /// for the user's company or a template file is absent, true after the PDF or PDFs are on
        /// disk. Any other failure is logged and rethrown to the caller. The header must already be
        /// authorized, because FechaAutorizacion.Value throws when it is null. Its Empresa,
        /// Establecimiento and Persona navigations, and the Persona row looked up by IdPersona, are
        /// dereferenced without checks, so a missing one ends in the logged exception path.
        /// </summary>
        public async Task<bool> ReporetGenerarFacturaIva8(long IdDocumentoCabecera)
        {
            try
            {
                // The main invoice report. Its template, 54 parameters and single data source are
                // set further down, and the report is then rendered once to PDF.
                LocalReport r = new LocalReport();
                LocalReport s = new LocalReport();

                r.EnableExternalImages = true;
                string path = "";

                // The company context comes from the first active user-company link for the
                // signed-in user. If a user has several active links, only the one the query
                // returns first is used.
                var IdUsuario = User.Identity.GetUserId<long>();
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo
                && c.IdUsuario == IdUsuario);

                var empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdEmpresa == usuarioEmpresa.IdEmpresa);

                // The header must be active, match the requested id, and have the user's company
                // as either issuer (IdEmpresa) or receiver (IdEmpresaReceptora). Everything
                // printed afterwards comes from the header's own Empresa, the issuer, so a
                // receiving user sees the issuer's decimals, logo and settings.
                DocumentoCabecera DocumentoCabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo
                                      && c.IdDocumentoCabecera == IdDocumentoCabecera && (c.IdEmpresa == usuarioEmpresa.IdEmpresa || c.IdEmpresaReceptora == usuarioEmpresa.IdEmpresa));
                // Nothing has been written to disk yet at this point, so a false result here
                // leaves no barcode or PDF behind.
                if (DocumentoCabecera == null)
                {
                    return false;
                }

                // Only active detail rows are printed. The query sets no ordering, so line order
                // on the invoice follows whatever order the database returns.
                List<DocumentoDetalle> listadoDetalle = _context.DocumentoDetalles.Where(c => c.Activo
                 && c.IdDocumentoCabecera == IdDocumentoCabecera).ToList();

                string pathBarcode = ConfigurationManager.AppSettings["pathRaizBarCode"];

                // The barcode folder is the configured root, then the issuer's trimmed RUC, then
                // BarCode, then FAC. For example, a RUC of "123 " gives root\123\BarCode\FAC, so
                // each issuer keeps its barcode images apart.
                string pathDirCodigoBarra = System.IO.Path.Combine(pathBarcode, DocumentoCabecera.Empresa.Ruc.Trim(), "BarCode", "FAC");
                string Rimpre = "";
                // The default is two decimals and is replaced only by a non-null NumDecimales.
                // This value is used for the currency format strings in the branches that allow
                // more than two places and for the IVA-8 parameters.
                int numeroDecimales = 2;
                if (DocumentoCabecera.Empresa.NumDecimales != null)
                {
                    numeroDecimales = DocumentoCabecera.Empresa.NumDecimales ?? 2;
                }

                // CreateDirectory also builds any missing intermediate folders, so the RUC and
                // BarCode levels do not need to exist beforehand.
                if (!Directory.Exists(pathDirCodigoBarra))
                {
                    Directory.CreateDirectory(pathDirCodigoBarra);
                }
                string ValorCodigoBarra = "";
                // The SRI access key is both the barcode content and the image file name.
                // Regenerating the same invoice therefore targets the same JPEG path instead of
                // adding new files.
                ValorCodigoBarra = DocumentoCabecera.ClaveAccesoXML;

                BarcodeLib.Barcode b = new BarcodeLib.Barcode();
                b.IncludeLabel = true;
                // Encodes the key as Code 128 in black on white, at 1400 by 300 pixels. The
                // human-readable label is printed under the bars because IncludeLabel is set just
                // before.
                Image img = b.Encode(BarcodeLib.TYPE.CODE128, ValorCodigoBarra, Color.Black, Color.White, 1400, 300);
                string RutaCodigoBarras = System.IO.Path.Combine(pathDirCodigoBarra, ValorCodigoBarra + ".jpeg");
                // The encoded image is first written to memory as JPEG, then read back from that
                // stream and saved to the file named after the key. The file therefore holds the
                // JPEG-encoded image and not the encoder's raw bitmap.
                using (MemoryStream memory = new MemoryStream())
                {
                    img.Save(memory, ImageFormat.Jpeg);
                    Image imagen = Image.FromStream(memory);
                    imagen.Save(RutaCodigoBarras);
                }

                string RutaLogoEmpresa = "";

                string RutaCodigoBarraseReport = "file:///" + RutaCodigoBarras;
                // The logo is optional. When RutaImagen is null or empty, RutaLogoEmpresa stays an
                // empty string and that empty value is what the template receives.
                if (DocumentoCabecera.Empresa.RutaImagen != null && DocumentoCabecera.Empresa.RutaImagen != "")
                {
                    try
                    {
                        RutaLogoEmpresa = "file:///" + DocumentoCabecera.Empresa.RutaImagen.Replace("\\", "/");
                    }
                    catch (Exception)
                    {

                        throw;
                    }
                }
                // Only the vwDetalleFactura table of the typed dataset is filled. Its rows become
                // the single data source shared by the main and POS reports.
                DsReporte dsreporte = new DsReporte();
                foreach (DocumentoDetalle item in listadoDetalle)
                {
                    var row = dsreporte.vwDetalleFactura.NewvwDetalleFacturaRow();
                    // A detail line without a Producto still gets a row. Its principal code,
                    // auxiliary code and description are all empty strings instead of causing a
                    // failure.
                    if (item.Producto != null)
                        row.CodPrincipal = item?.Producto.Codigo ?? "";
                    else
                        row.CodPrincipal = "";
                    if (item.Producto != null)
                        row.CodAuxiliar = item?.Producto.CodigoAuxiliar ?? "";
                    else
                        row.CodAuxiliar = "";
                    if (item.Producto != null)
                        row.Descripcion = item?.Producto.Nombre ?? "";
                    else
                        row.Descripcion = "";

                    // A null line discount prints as zero. Only this value needs a fallback before
                    // formatting.
                    decimal valotDescuento = 0;
                    if (item.ValorDescuento.HasValue) { valotDescuento = (decimal)item.ValorDescuento; }

                    //Editar segun la CantidadDecimales

                    if ((DocumentoCabecera.Empresa.NumDecimales ?? 2) <= 2)
                    {
                        // This branch is taken when NumDecimales is null, 1 or 2. A company set to
                        // 1 decimal therefore still prints two places here, for example 3.5
                        // becomes 3.50 with the culture's currency symbol. Cantidad is left
                        // unformatted in the current culture's default form.
                        row.Cantidad = item.Cantidad.ToString();
                        row.PrecioUnitario = item.Precio.ToString("C2");
                        row.Descuento = valotDescuento.ToString("C2");
                        row.PorcentajeDescuento = item.Descuento.ToString("C2");
                        // Both per-line IVA columns are always printed as a zero amount. No
                        // per-line tax is read from the detail row.
                        row.ValorIva0 = 0.ToString("C2");
                        row.ValorIva12 = 0.ToString("C2");
                        row.Tota = item.Total.ToString("C2");
                    }
                    else
                    {
                        row.Cantidad = item.Cantidad.ToString();
                        // This branch is reached only when NumDecimales is greater than 2, and the
                        // format becomes "C" followed by that number. For example, with 4 decimals
                        // a price of 1.5 renders as 1.5000 with the culture's currency symbol.
                        row.PrecioUnitario = item.Precio.ToString("C" + numeroDecimales.ToString());
                        row.Descuento = (valotDescuento.ToString("C" + numeroDecimales.ToString()) ?? 0.ToString("C" + numeroDecimales.ToString()));
                        row.PorcentajeDescuento = item.Descuento.ToString("C" + numeroDecimales.ToString());
                        row.ValorIva0 = 0.ToString("C" + numeroDecimales.ToString());
                        row.ValorIva12 = 0.ToString("C" + numeroDecimales.ToString());
                        row.Tota = item.Total.ToString("C" + numeroDecimales.ToString());
                    }

                    // Each formatted row is appended to the table in loop order. An empty detail
                    // list leaves the table empty, and the template then receives a data source
                    // with no rows.
                    dsreporte.vwDetalleFactura.AddvwDetalleFacturaRow(row);
                }
                // Templates are resolved under the application's ~/Plantillas folder. A missing
                // file returns false after the barcode JPEG has been written but before any PDF is
                // produced.
                path = Path.Combine(Server.MapPath("~/Plantillas"), "rptFacturaNuevoIva.rdlc");
                if (System.IO.File.Exists(path))
                {
                    r.ReportPath = path;
                }
                else
                {
                    return false;
                }
                // The name "DsReporte" has to match the dataset name declared in the RDLC
                // templates. The same data source object is attached to the POS report later on.
                ReportDataSource reportDataSource = new ReportDataSource("DsReporte", dsreporte.vwDetalleFactura.ToList());
                // par feeds the main template and Parametros feeds the POS template. Every index
                // of par, 0 through 53, and of Parametros, 0 through 30, is assigned on every path
                // below. Adding a parameter means growing the matching array and filling the new
                // slot on all branches.
                ReportParameter[] par = new ReportParameter[54];
                ReportParameter[] Parametros = new ReportParameter[31];
                DateTime fecha = DateTime.Now;
                // The environment label shown on the invoice is derived from the access key by the
                // shared facturation helper, not read from configuration.
                string ambiente = ZalviDex.Clases.FacturacionClass.Ambiente(DocumentoCabecera.ClaveAccesoXML);
                // The emission type is printed as the fixed text NORMAL on every invoice.
                string tipoEmision = "NORMAL";
                string OblgConta = "";
                // The text is SI only when the flag is present and true. Both a null flag and
                // false print NO.
                if (DocumentoCabecera.Empresa.ObligadoLlevarContabilidad != null)
                    if ((bool)DocumentoCabecera.Empresa.ObligadoLlevarContabilidad)
                    {
                        OblgConta = "SI";
                    }
                    else
                    {
                        OblgConta = "NO";
                    }
                else
                {
                    OblgConta = "NO";
                }
                // The nullable subtotals (IVA, no-IVA, exempt and without-tax) are copied whenever
                // they have a value, including zero or negative values.
                decimal subtotaliva = 0;
                if (DocumentoCabecera.ComprobantevSubtotal12 != null)
                {
                    subtotaliva = (decimal)DocumentoCabecera.ComprobantevSubtotal12;
                }
                // The non-nullable amounts (zero-rate subtotal, discount, IVA total and grand
                // total) are copied only when they are greater than zero. A negative stored value
                // therefore prints as zero.
                decimal subtotalou = 0;
                if (DocumentoCabecera.ComprobantevSubtotal0 > 0)
                {
                    subtotalou = DocumentoCabecera.ComprobantevSubtotal0;
                }
                decimal subimponible = 0;
                if (DocumentoCabecera.ComprobantevSubtotalNoIva != null)
                {
                    subimponible = (decimal)DocumentoCabecera.ComprobantevSubtotalNoIva;
                }
                decimal subcero = 0;
                if (DocumentoCabecera.ComprobantevSubtotalExcento != null)
                {
                    subcero = (decimal)DocumentoCabecera.ComprobantevSubtotalExcento;
                }
                decimal subdescuento = 0;
                if (DocumentoCabecera.ComprobantevSubSinImpuesto != null)
                {
                    subdescuento = (decimal)DocumentoCabecera.ComprobantevSubSinImpuesto;
                }
                decimal tdescuento = 0;
                if (DocumentoCabecera.ComprobantevDescuentoTotal > 0)
                {
                    tdescuento = DocumentoCabecera.ComprobantevDescuentoTotal;
                }
                decimal tiva = 0;
                if (DocumentoCabecera.ComprobantevIvatotal > 0)
                {
                    tiva = DocumentoCabecera.ComprobantevIvatotal;
                }
                decimal total = 0;
                if (DocumentoCabecera.ComprobantevTotal > 0)
                {
                    total = DocumentoCabecera.ComprobantevTotal;
                }
                string notas = "";
                // Any non-empty description becomes the notes text. A null Descripcion also passes
                // this test, so notas then holds null.
                if (DocumentoCabecera.Descripcion != "")
                {
                    notas = DocumentoCabecera.Descripcion;
                }
                else
                {
                    notas = "";
                }
                // The RIMPE regime line is printed only for companies that have a RIMPE taxpayer
                // type. The text is the fixed prefix followed by the active type's description in
                // upper case. Companies without a type get an empty Par_Regimen.
                if (DocumentoCabecera.Empresa.IdTipoContribuyenteRimpe != null)
                {
                    var tipoRimpre = _context.TipoContribuyenteRimpes.FirstOrDefault(c => c.Activo
                     && c.IdTipoContribuyenteRimpe == DocumentoCabecera.Empresa.IdTipoContribuyenteRimpe);
                    Rimpre = "CONTRIBUYENTE RÉGIMEN RIMPE - " + tipoRimpre.Descripcion.ToUpper();
                }
                // The buyer's name and identification come from this Persona lookup by IdPersona.
                // The buyer's address and e-mail are read further down through the header's
                // Persona navigation.
                var cliente = _context.Personas.FirstOrDefault(c => c.IdPersona == DocumentoCabecera.IdPersona);
                // Slots 0 to 15 carry the issuer, buyer, authorization and document identity.
                // Parametros repeats the same names and values for the POS template.
                par[0] = new ReportParameter("Par_EmpresaRuc", DocumentoCabecera.Empresa.Ruc.ToString(), false);
                par[1] = new ReportParameter("Par_Secuencial", DocumentoCabecera.Secuencial.ToString(), false);
                par[2] = new ReportParameter("Par_NumAutorizacion", DocumentoCabecera.ClaveAccesoXML, false);
                // The authorization timestamp is printed with the current culture's default date
                // and time format. A header without FechaAutorizacion fails here.
                par[3] = new ReportParameter("Par_FechaHora", DocumentoCabecera.FechaAutorizacion.Value.ToString(), false);
                par[4] = new ReportParameter("Par_Ambiente", ambiente, false);
                par[5] = new ReportParameter("Par_Emision", tipoEmision, false);
                par[6] = new ReportParameter("Par_EmpresaRazonSocial", DocumentoCabecera.Empresa.RazonSocial, false);
                par[7] = new ReportParameter("Par_EmpresaNombreComercial", DocumentoCabecera.Empresa.NombreComercial ?? "", false);
                par[8] = new ReportParameter("Par_EmpresaDireccion", DocumentoCabecera.Empresa.Direccion, false);
                par[9] = new ReportParameter("Par_EmpresaEstablecimiento", DocumentoCabecera.Establecimiento.Direccion ?? "", false);
                par[10] = new ReportParameter("Par_EmpresaObligado", OblgConta, false);
                par[11] = new ReportParameter("Par_RazonSocialComprador", cliente.RazonSocial, false);
                par[12] = new ReportParameter("Par_IdentificacionComprador", cliente.Ruc, false);
                // The emission date is always printed as day-month-year, with two-digit day and
                // month and a four-digit year, separated by hyphens, whatever the culture.
                par[13] = new ReportParameter("Par_FechaEmision", DocumentoCabecera.FechaEmision.ToString("dd-MM-yyyy"), false);
                par[14] = new ReportParameter("Par_DireccionComprador", DocumentoCabecera.Persona.Direccion, false);
                // The referral guide number is always passed empty.
                par[15] = new ReportParameter("Par_NumGuia", "", false);

                // The POS parameter set duplicates slots 0 to 15 exactly, so both templates show
                // the same header data.
                Parametros[0] = new ReportParameter("Par_EmpresaRuc", DocumentoCabecera.Empresa.Ruc.ToString(), false);
                Parametros[1] = new ReportParameter("Par_Secuencial", DocumentoCabecera.Secuencial.ToString(), false);
                Parametros[2] = new ReportParameter("Par_NumAutorizacion", DocumentoCabecera.ClaveAccesoXML, false);
                Parametros[3] = new ReportParameter("Par_FechaHora", DocumentoCabecera.FechaAutorizacion.Value.ToString(), false);
                Parametros[4] = new ReportParameter("Par_Ambiente", ambiente, false);
                Parametros[5] = new ReportParameter("Par_Emision", tipoEmision, false);
                Parametros[6] = new ReportParameter("Par_EmpresaRazonSocial", DocumentoCabecera.Empresa.RazonSocial, false);
                Parametros[7] = new ReportParameter("Par_EmpresaNombreComercial", DocumentoCabecera.Empresa.NombreComercial ?? "", false);
                Parametros[8] = new ReportParameter("Par_EmpresaDireccion", DocumentoCabecera.Empresa.Direccion, false);
                Parametros[9] = new ReportParameter("Par_EmpresaEstablecimiento", DocumentoCabecera.Establecimiento.Direccion ?? "", false);
                Parametros[10] = new ReportParameter("Par_EmpresaObligado", OblgConta, false);
                Parametros[11] = new ReportParameter("Par_RazonSocialComprador", cliente.RazonSocial, false);
                Parametros[12] = new ReportParameter("Par_IdentificacionComprador", cliente.Ruc, false);
                Parametros[13] = new ReportParameter("Par_FechaEmision", DocumentoCabecera.FechaEmision.ToString("dd-MM-yyyy"), false);
                Parametros[14] = new ReportParameter("Par_DireccionComprador", DocumentoCabecera.Persona.Direccion, false);
                Parametros[15] = new ReportParameter("Par_NumGuia", "", false);

                // The money totals follow the same decimal rule as the detail rows: two places
                // when NumDecimales is null or at most 2, otherwise the company's own count.
                if ((DocumentoCabecera.Empresa.NumDecimales ?? 2) <= 2)
                {
                    par[16] = new ReportParameter("Subtotal12", subtotaliva.ToString("C2"), false);
                    par[17] = new ReportParameter("Par_Subtotal0", subtotalou.ToString("C2"), false);
                    par[18] = new ReportParameter("Par_SubTotalNoObjeto", subimponible.ToString("C2"), false);
                    par[19] = new ReportParameter("Par_SubtotalExentoIva", subcero.ToString("C2"), false);
                    par[20] = new ReportParameter("Par_SubtotalSinImpuesto", subdescuento.ToString("C2"), false);
                    par[21] = new ReportParameter("Par_Descuento", tdescuento.ToString("C2"), false);
                    // In this slot Par_iva8 takes the header's overall IVA total
                    // (ComprobantevIvatotal).
                    par[22] = new ReportParameter("Par_iva8", tiva.ToString("C2"), false);
                    // Par_Iva12 is the literal text 0.00, without currency formatting, whatever
                    // the decimal setting.
                    par[23] = new ReportParameter("Par_Iva12", "0.00", false);
                    par[24] = new ReportParameter("Par_Total", total.ToString("C2"), false);

                    Parametros[16] = new ReportParameter("Subtotal12", subtotaliva.ToString("C2"), false);
                    Parametros[17] = new ReportParameter("Par_Subtotal0", subtotalou.ToString("C2"), false);
                    Parametros[18] = new ReportParameter("Par_SubTotalNoObjeto", subimponible.ToString("C2"), false);
                    Parametros[19] = new ReportParameter("Par_SubtotalExentoIva", subcero.ToString("C2"), false);
                    Parametros[20] = new ReportParameter("Par_SubtotalSinImpuesto", subdescuento.ToString("C2"), false);
                    Parametros[21] = new ReportParameter("Par_Descuento", tdescuento.ToString("C2"), false);
                    Parametros[22] = new ReportParameter("Par_iva8", tiva.ToString("C2"), false);
                    Parametros[23] = new ReportParameter("Par_Iva12", "0.00", false);
                    Parametros[24] = new ReportParameter("Par_Total", total.ToString("C2"), false);
                }
                else
                {
                    // Same totals as the two-decimal branch, formatted with numeroDecimales, for
                    // example C3 for a company set to 3 decimals.
                    par[16] = new ReportParameter("Subtotal12", subtotaliva.ToString("C" + numeroDecimales.ToString()), false);
                    par[17] = new ReportParameter("Par_Subtotal0", subtotalou.ToString("C" + numeroDecimales.ToString()), false);
                    par[18] = new ReportParameter("Par_SubTotalNoObjeto", subimponible.ToString("C" + numeroDecimales.ToString()), false);
                    par[19] = new ReportParameter("Par_SubtotalExentoIva", subcero.ToString("C" + numeroDecimales.ToString()), false);
                    par[20] = new ReportParameter("Par_SubtotalSinImpuesto", subdescuento.ToString("C" + numeroDecimales.ToString()), false);
                    par[21] = new ReportParameter("Par_Descuento", tdescuento.ToString("C" + numeroDecimales.ToString()), false);
                    par[22] = new ReportParameter("Par_iva8", tiva.ToString("C" + numeroDecimales.ToString()), false);
                    par[23] = new ReportParameter("Par_Iva12", "0.00", false);
                    par[24] = new ReportParameter("Par_Total", total.ToString("C" + numeroDecimales.ToString()), false);

                    Parametros[16] = new ReportParameter("Subtotal12", subtotaliva.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[17] = new ReportParameter("Par_Subtotal0", subtotalou.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[18] = new ReportParameter("Par_SubTotalNoObjeto", subimponible.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[19] = new ReportParameter("Par_SubtotalExentoIva", subcero.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[20] = new ReportParameter("Par_SubtotalSinImpuesto", subdescuento.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[21] = new ReportParameter("Par_Descuento", tdescuento.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[22] = new ReportParameter("Par_iva8", tiva.ToString("C" + numeroDecimales.ToString()), false);
                    Parametros[23] = new ReportParameter("Par_Iva12", "0.00", false);
                    Parametros[24] = new ReportParameter("Par_Total", total.ToString("C" + numeroDecimales.ToString()), false);
                }
                // Slots 25 to 29 carry the notes, the two image URIs, the buyer e-mail and the
                // RIMPE text. In this array Par_Correo passes the e-mail as stored, while the POS
                // set replaces a null e-mail with an empty string.
                par[25] = new ReportParameter("Par_Notas", notas, false);
                par[26] = new ReportParameter("Par_ImagenCodigoBarras", RutaCodigoBarraseReport, false);
                par[27] = new ReportParameter("Par_ImagenEmpresa", RutaLogoEmpresa, false);
                par[28] = new ReportParameter("Par_Correo", DocumentoCabecera.Persona.Correo, false);
                par[29] = new ReportParameter("Par_Regimen", Rimpre, false);
                // Payment method goes in the last slot, 53. The null-conditional chain turns a
                // header without a FormaPago into an empty string.
                par[53] = new ReportParameter("Par_FormaPago", DocumentoCabecera?.FormaPago?.Nombre ?? "", false);

                Parametros[25] = new ReportParameter("Par_Notas", notas, false);
                Parametros[26] = new ReportParameter("Par_ImagenCodigoBarras", RutaCodigoBarraseReport, false);
                Parametros[27] = new ReportParameter("Par_ImagenEmpresa", RutaLogoEmpresa, false);
                Parametros[28] = new ReportParameter("Par_Correo", DocumentoCabecera.Persona.Correo ?? "", false);
                Parametros[29] = new ReportParameter("Par_Regimen", Rimpre, false);
                // Payment method fills the last POS slot, 30, which completes the 31 POS values.
                // The POS set carries no additional-info, agent or IVA-8 slots.
                Parametros[30] = new ReportParameter("Par_FormaPago", DocumentoCabecera?.FormaPago?.Nombre ?? "", false);

                // The SRI invoice document type is found by its exact name, Factura, among active
                // SRI types. Its id is then dereferenced in the next query, so that row must
                // exist.
                var TipoDocumentoFactura = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true
               && c.Nombre == "Factura");

                // Additional-information labels are configured per issuing company and document
                // type. Without such a configuration every label and content slot is sent empty.
                var camposInfoAdicional = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo
                && c.IdEmpresa == DocumentoCabecera.IdEmpresa && c.IdTipoDocumento == TipoDocumentoFactura.IdTipoDocumento);

                if (camposInfoAdicional != null)
                {
                    // Slots 30 to 39 take the ten configured labels in order. Each null or empty
                    // label becomes an empty string, so the template always receives all ten
                    // names.
                    if (camposInfoAdicional.NombreInformacionAdicional_1 != null && camposInfoAdicional.NombreInformacionAdicional_1 != "")
                    {
                        par[30] = new ReportParameter("Par_NombreInfo1", camposInfoAdicional.NombreInformacionAdicional_1, false);
                    }
                    else
                    {
                        par[30] = new ReportParameter("Par_NombreInfo1", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_2 != null && camposInfoAdicional.NombreInformacionAdicional_2 != "")
                    {
                        par[31] = new ReportParameter("Par_NombreInfo2", camposInfoAdicional.NombreInformacionAdicional_2, false);
                    }
                    else
                    {
                        par[31] = new ReportParameter("Par_NombreInfo2", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_3 != null && camposInfoAdicional.NombreInformacionAdicional_3 != "")
                    {
                        par[32] = new ReportParameter("Par_NombreInfo3", camposInfoAdicional.NombreInformacionAdicional_3, false);
                    }
                    else
                    {
                        par[32] = new ReportParameter("Par_NombreInfo3", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_4 != null && camposInfoAdicional.NombreInformacionAdicional_4 != "")
                    {
                        par[33] = new ReportParameter("Par_NombreInfo4", camposInfoAdicional.NombreInformacionAdicional_4, false);
                    }
                    else
                    {
                        par[33] = new ReportParameter("Par_NombreInfo4", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_5 != null && camposInfoAdicional.NombreInformacionAdicional_5 != "")
                    {
                        par[34] = new ReportParameter("Par_NombreInfo5", camposInfoAdicional.NombreInformacionAdicional_5, false);
                    }
                    else
                    {
                        par[34] = new ReportParameter("Par_NombreInfo5", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_6 != null && camposInfoAdicional.NombreInformacionAdicional_6 != "")
                    {
                        par[35] = new ReportParameter("Par_NombreInfo6", camposInfoAdicional.NombreInformacionAdicional_6, false);
                    }
                    else
                    {
                        par[35] = new ReportParameter("Par_NombreInfo6", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_7 != null && camposInfoAdicional.NombreInformacionAdicional_7 != "")
                    {
                        par[36] = new ReportParameter("Par_NombreInfo7", camposInfoAdicional.NombreInformacionAdicional_7, false);
                    }
                    else
                    {
                        par[36] = new ReportParameter("Par_NombreInfo7", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_8 != null && camposInfoAdicional.NombreInformacionAdicional_8 != "")
                    {
                        par[37] = new ReportParameter("Par_NombreInfo8", camposInfoAdicional.NombreInformacionAdicional_8, false);
                    }
                    else
                    {
                        par[37] = new ReportParameter("Par_NombreInfo8", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_9 != null && camposInfoAdicional.NombreInformacionAdicional_9 != "")
                    {
                        par[38] = new ReportParameter("Par_NombreInfo9", camposInfoAdicional.NombreInformacionAdicional_9, false);
                    }
                    else
                    {
                        par[38] = new ReportParameter("Par_NombreInfo9", "", false);
                    }
                    if (camposInfoAdicional.NombreInformacionAdicional_10 != null && camposInfoAdicional.NombreInformacionAdicional_10 != "")
                    {
                        par[39] = new ReportParameter("Par_NombreInfo10", camposInfoAdicional.NombreInformacionAdicional_10, false);
                    }
                    else
                    {
                        par[39] = new ReportParameter("Par_NombreInfo10", "", false);
                    }

                    // The printed contents for the labels are stored per configuration, per header
                    // and per document type. Only the first active match is used.
                    var valoresCamposAdinsionales = _context.CabeceraCamposInformacionAdicionals.FirstOrDefault
                        (c => c.Activo && c.IdCamposInformacionAdicional == camposInfoAdicional.IdCamposInformacionAdicional
                        && c.IdCabecera == DocumentoCabecera.IdDocumentoCabecera && c.IdTipoDocumento == TipoDocumentoFactura.IdTipoDocumento);

                    if (valoresCamposAdinsionales != null)
                    {
                        // Slots 40 to 49 mirror the ten labels: content N goes to slot 39 plus N,
                        // and null or empty content becomes an empty string.
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_1 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_1 != "")
                        {
                            par[40] = new ReportParameter("Par_ContenidoInfo1", valoresCamposAdinsionales.ContenidoInformacionAdicional_1, false);
                        }
                        else
                        {
                            par[40] = new ReportParameter("Par_ContenidoInfo1", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_2 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_2 != "")
                        {
                            par[41] = new ReportParameter("Par_ContenidoInfo2", valoresCamposAdinsionales.ContenidoInformacionAdicional_2, false);
                        }
                        else
                        {
                            par[41] = new ReportParameter("Par_ContenidoInfo2", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_3 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_3 != "")
                        {
                            par[42] = new ReportParameter("Par_ContenidoInfo3", valoresCamposAdinsionales.ContenidoInformacionAdicional_3, false);
                        }
                        else
                        {
                            par[42] = new ReportParameter("Par_ContenidoInfo3", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_4 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_4 != "")
                        {
                            par[43] = new ReportParameter("Par_ContenidoInfo4", valoresCamposAdinsionales.ContenidoInformacionAdicional_4, false);
                        }
                        else
                        {
                            par[43] = new ReportParameter("Par_ContenidoInfo4", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_5 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_5 != "")
                        {
                            par[44] = new ReportParameter("Par_ContenidoInfo5", valoresCamposAdinsionales.ContenidoInformacionAdicional_5, false);
                        }
                        else
                        {
                            par[44] = new ReportParameter("Par_ContenidoInfo5", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_6 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_6 != "")
                        {
                            par[45] = new ReportParameter("Par_ContenidoInfo6", valoresCamposAdinsionales.ContenidoInformacionAdicional_6, false);
                        }
                        else
                        {
                            par[45] = new ReportParameter("Par_ContenidoInfo6", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_7 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_7 != "")
                        {
                            par[46] = new ReportParameter("Par_ContenidoInfo7", valoresCamposAdinsionales.ContenidoInformacionAdicional_7, false);
                        }
                        else
                        {
                            par[46] = new ReportParameter("Par_ContenidoInfo7", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_8 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_8 != "")
                        {
                            par[47] = new ReportParameter("Par_ContenidoInfo8", valoresCamposAdinsionales.ContenidoInformacionAdicional_8, false);
                        }
                        else
                        {
                            par[47] = new ReportParameter("Par_ContenidoInfo8", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_9 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_9 != "")
                        {
                            par[48] = new ReportParameter("Par_ContenidoInfo9", valoresCamposAdinsionales.ContenidoInformacionAdicional_9, false);
                        }
                        else
                        {
                            par[48] = new ReportParameter("Par_ContenidoInfo9", "", false);
                        }
                        if (valoresCamposAdinsionales.ContenidoInformacionAdicional_10 != null && valoresCamposAdinsionales.ContenidoInformacionAdicional_10 != "")
                        {
                            par[49] = new ReportParameter("Par_ContenidoInfo10", valoresCamposAdinsionales.ContenidoInformacionAdicional_10, false);
                        }
                        else
                        {
                            par[49] = new ReportParameter("Par_ContenidoInfo10", "", false);
                        }
                    }
                    else
                    {
                        // A configuration with no saved contents for this invoice keeps its labels
                        // but sends all ten contents empty.
                        par[40] = new ReportParameter("Par_ContenidoInfo1", "", false);
                        par[41] = new ReportParameter("Par_ContenidoInfo2", "", false);
                        par[42] = new ReportParameter("Par_ContenidoInfo3", "", false);
                        par[43] = new ReportParameter("Par_ContenidoInfo4", "", false);
                        par[44] = new ReportParameter("Par_ContenidoInfo5", "", false);
                        par[45] = new ReportParameter("Par_ContenidoInfo6", "", false);
                        par[46] = new ReportParameter("Par_ContenidoInfo7", "", false);
                        par[47] = new ReportParameter("Par_ContenidoInfo8", "", false);
                        par[48] = new ReportParameter("Par_ContenidoInfo9", "", false);
                        par[49] = new ReportParameter("Par_ContenidoInfo10", "", false);
                    }
                }
                else
                {
                    // Without a configuration, all twenty label and content slots from 30 to 49
                    // are sent empty. This keeps every slot of par filled.
                    par[30] = new ReportParameter("Par_NombreInfo1", "", false);
                    par[31] = new ReportParameter("Par_NombreInfo2", "", false);
                    par[32] = new ReportParameter("Par_NombreInfo3", "", false);
                    par[33] = new ReportParameter("Par_NombreInfo4", "", false);
                    par[34] = new ReportParameter("Par_NombreInfo5", "", false);
                    par[35] = new ReportParameter("Par_NombreInfo6", "", false);
                    par[36] = new ReportParameter("Par_NombreInfo7", "", false);
                    par[37] = new ReportParameter("Par_NombreInfo8", "", false);
                    par[38] = new ReportParameter("Par_NombreInfo9", "", false);
                    par[39] = new ReportParameter("Par_NombreInfo10", "", false);

                    par[40] = new ReportParameter("Par_ContenidoInfo1", "", false);
                    par[41] = new ReportParameter("Par_ContenidoInfo2", "", false);
                    par[42] = new ReportParameter("Par_ContenidoInfo3", "", false);
                    par[43] = new ReportParameter("Par_ContenidoInfo4", "", false);
                    par[44] = new ReportParameter("Par_ContenidoInfo5", "", false);
                    par[45] = new ReportParameter("Par_ContenidoInfo6", "", false);
                    par[46] = new ReportParameter("Par_ContenidoInfo7", "", false);
                    par[47] = new ReportParameter("Par_ContenidoInfo8", "", false);
                    par[48] = new ReportParameter("Par_ContenidoInfo9", "", false);
                    par[49] = new ReportParameter("Par_ContenidoInfo10", "", false);
                }

                // The withholding-agent resolution is printed only when it is set to something
                // other than null, empty or "0". Those three cases all leave the line blank.
                if (DocumentoCabecera.Empresa.NumeroResolucion == null || DocumentoCabecera.Empresa.NumeroResolucion == "" ||
                    DocumentoCabecera.Empresa.NumeroResolucion == "0")
                {
                    par[50] = new ReportParameter("Par_AgenteRetencion", "", false);
                }
                else
                {
                    par[50] = new ReportParameter("Par_AgenteRetencion", DocumentoCabecera.Empresa.NumeroResolucion, false);
                }

                // The IVA-8 tax and subtotal fall back to zero when the header has no value for
                // them.
                decimal IvaTotal8 = 0;
                decimal ivaSubtotall8 = 0;
                if (DocumentoCabecera.ComprobantevIvatotalIva8 != null)
                {
                    IvaTotal8 = (decimal)DocumentoCabecera.ComprobantevIvatotalIva8;
                }
                if (DocumentoCabecera.ComprobantevSubtotalIva8 != null)
                {
                    ivaSubtotall8 = (decimal)DocumentoCabecera.ComprobantevSubtotalIva8;
                }

                // Unlike the other totals, these two always use numeroDecimales, not the
                // two-decimal branch. A company set to 1 decimal therefore gets C1 here, for
                // example 0.5 instead of 0.50.
                par[51] = new ReportParameter("Par_iva8", IvaTotal8.ToString("C" + numeroDecimales.ToString()), false);
                par[52] = new ReportParameter("Par_SubTotal8", ivaSubtotall8.ToString("C" + numeroDecimales.ToString()), false);
                // All 54 parameters are applied in one call, and only then is the detail data
                // source attached.
                r.SetParameters(par);
                r.DataSources.Add(reportDataSource);

                string reportType = "PDF";

                String mimeType;


                String encoding;

                String fileNameExtension;

                Warning[] warnings;
                string[] streams;
                byte[] renderedBytes;
                // The device info asks the renderer for the same output format that is passed as
                // the first argument of Render.
                string deviceInfo =
                    "<DeviceInfo>" +
                    "  <OutputFormat>" + reportType + "</OutputFormat>" +
                    "</DeviceInfo>";
                //Render the report
                renderedBytes = r.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);
                string extencion = "";
                // With reportType fixed to PDF, the extension always resolves to .pdf. The EXCEL
                // branch is reached only if that constant changes.
                if (reportType == "EXCEL")
                {
                    extencion = ".xls";
                }
                else
                {
                    extencion = ".pdf";
                }

                // The main PDF is written to this fixed local folder, which is created on first
                // use if it does not exist.
                string filename = @"C:\PruebasFacturacion\pdf";

                if (!Directory.Exists(filename))
                {
                    Directory.CreateDirectory(filename);
                }

                if (!Directory.Exists(filename))
                {
                    Directory.CreateDirectory(filename);
                }
                // File() is used here only to pair the rendered bytes with the name, access key
                // plus extension. The result is not returned to the browser; its bytes are written
                // to disk.
                FileContentResult arch = File(renderedBytes, mimeType, DocumentoCabecera.ClaveAccesoXML + extencion);

                // WriteAllBytes replaces any earlier PDF with the same access-key name, so
                // regenerating an invoice overwrites its previous file.
                System.IO.File.WriteAllBytes(filename + "\\" + arch.FileDownloadName, arch.FileContents);

                // The POS step runs only after the main PDF has been saved. Its exceptions are
                // rethrown to the outer handler, which logs them.
                try
                {
                    // The POS copy is produced only when ImpresionPos is true. Both null and false
                    // skip it, and the method still returns true.
                    if (DocumentoCabecera.Empresa.ImpresionPos == true)
                    {
                        LocalReport rPOS = new LocalReport();
                        LocalReport sPOS = new LocalReport();
                        string pathPOS = System.IO.Path.Combine(Server.MapPath("~/Plantillas"), "rptFacturaPOS.rdlc");
                        if (System.IO.File.Exists(pathPOS))
                        {
                            rPOS.ReportPath = pathPOS;
                        }
                        else
                        {
                            // A missing POS template returns false even though the main PDF has
                            // already been written. A false result does not always mean that
                            // nothing was produced.
                            return false;
                        }

                        rPOS.ReportPath = pathPOS;
                        // The POS template receives the 31-value set built alongside par, together
                        // with the same detail rows as the main report.
                        rPOS.SetParameters(Parametros);
                        rPOS.DataSources.Add(reportDataSource);

                        string reportTypePos = "PDF";

                        String mimeTypePos;


                        String encodingPos;

                        String fileNameExtensionPos;

                        Warning[] warningsPos;
                        string[] streamsPos;
                        byte[] renderedBytesPos;
                        // POS rendering uses the same PDF device settings as the main report.
                        string deviceInfoPos =
                            "<DeviceInfo>" +
                            "  <OutputFormat>" + reportTypePos + "</OutputFormat>" +
                            "</DeviceInfo>";
                        //Render the report
                        renderedBytesPos = rPOS.Render(reportTypePos, deviceInfoPos, out mimeTypePos, out encodingPos, out fileNameExtensionPos, out streamsPos, out warningsPos);
                        string extencionPOS = "";
                        if (reportTypePos == "EXCEL")
                        {
                            extencionPOS = ".xls";
                        }
                        else
                        {
                            extencionPOS = ".pdf";
                        }

                        // POS PDFs go into a POS subfolder of the same fixed root and are named by
                        // access key as well. A POS file can therefore share its name with the
                        // main PDF because the two sit in different folders.
                        string filenamePOS = System.IO.Path.Combine(@"C:\PruebasFacturacion", "POS");
                        string filenamePOS2 = System.IO.Path.Combine(@"C:\PruebasFacturacion", "POS");

                        if (!Directory.Exists(filenamePOS))
                        {
                            Directory.CreateDirectory(filenamePOS);
                        }

                        if (!Directory.Exists(filenamePOS))
                        {
                            Directory.CreateDirectory(filenamePOS);
                        }
                        FileContentResult archpos = File(renderedBytesPos, mimeTypePos, DocumentoCabecera.ClaveAccesoXML + extencionPOS);

                        // This writes the POS PDF and overwrites any earlier file with the same
                        // name in that folder.
                        System.IO.File.WriteAllBytes(filenamePOS + "\\" + archpos.FileDownloadName, archpos.FileContents);
                    }
                }
                catch (Exception)
                {

                    throw;
                }

                // Reached after the main PDF, and the POS PDF when enabled, have both been written
                // to disk.
                return true;
            }
            catch (Exception ex)
            {
                // The stack trace and message are logged together. The bare throw then passes the
                // original exception, with its stack intact, up to the caller.
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }
    }
}
