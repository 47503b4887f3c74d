/*
 * Builds, sends and completes the SRI processing of a reimbursement invoice. GenerarXmlReembolso
 * writes the unsigned XML, named by the access key, and records its path in TbrutasXml. None of
 * these methods sets RutaFirmado, which the send and authorize steps read. EnviarComprobanteSri
 * posts the signed bytes to reception. ConsultarAutorizacion or EnviarComprobanteAutorizar then
 * fetch the authorization and pass it to Autorizar. Autorizar writes the authorized XML, stamps
 * the date and gets the RIDE through GenerarPdfAsync.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic;
using Efacturity.Logic.General;
using WebApiRest.Services;
using ZalviDex.Clases;

namespace AgricolaMVC.Controllers
{
    /// <summary>
    /// El envío de una factura de reembolso al SRI (EnviarDocumentoManualSri_FacturaReembolso): su XML (factura 1.1.0 con
    /// reembolsos, codDocReembolso 41), la recepción y la autorización, y lo que queda de la autorización (XML autorizado, fecha, RIDE).
    /// </summary>
    public partial class FacturaReembolsoController
    {
        private RespuestaRecepcionSri respuestaRecepcion;
        private RespuestaAutorizacionSri respuestaAutorizacionSri;
        /// <summary>
        /// There is one CSriws per controller instance, shared by sending, ConsultarAutorizacion
        /// and EnviarComprobanteAutorizar. The last of these finds its document through this
        /// object's ClaveAccesoEnviada.
        /// </summary>
        private readonly CSriws cSriws = new CSriws();

        /// <summary>Escribe el XML sin firmar de la factura de reembolso y registra su ruta en TbrutasXml.</summary>
        private async Task GenerarXmlReembolso(DocumentoFacturaReembolsoCabecera d, string claveAcceso)
        {
            // Lines and supporting receipts are each loaded once. The invoice totals in t come
            // from the lines only, while the reimbursement totals below are summed from the
            // receipts.
            var lineas = documentosElectronicosClient.LineasReembolso(new System.Collections.Generic.List<long> { d.IdDocumentoFacturaReembolsoCabecera });
            var comprobantes = documentosElectronicosClient.ComprobantesReembolso(d.IdDocumentoFacturaReembolsoCabecera);
            var t = DocumentosElectronicosClient.TotalesReembolso(lineas);
            string V(decimal valor) => DocElectLiquidacionCompraClass.V(valor);
            // A null tax counts as rate 0, and "0.##" drops trailing zeros, so 12 is written "12"
            // and 0 is written "0".
            string Tarifa(Impuesto i) => (i?.Tarifa ?? 0m).ToString("0.##", CultureInfo.InvariantCulture);
            // An identification type of 1 to 5 maps to "0" plus (type+3), so 1 gives "04" and 5
            // gives "08". Otherwise the id length decides: 13 characters give "04", 10 give "05",
            // and anything else gives "06". The buyer is always passed null, so only its length
            // counts.
            string TipoIdentificacion(string id, long? tipo) => tipo >= 1 && tipo <= 5 ? "0" + (tipo + 3) : id.Length == 13 ? "04" : id.Length == 10 ? "05" : "06";
            // The RUC is trimmed so that stray spaces do not change the length test in
            // TipoIdentificacion.
            string ruc = d.Persona.Ruc.Trim();

            // totalConImpuestos groups lines by tax id. Each group's base is the sum of SubTotal,
            // and its tax is the sum of Total−SubTotal; for example, subtotals 10 and 20 with
            // totals 11.2 and 22.4 give base 30 and value 3.6. Each receipt's NumComprobante is
            // cut at fixed positions, characters 0–2, 4–6 and 8 onward, so "001-002-000000123"
            // yields 001, 002 and 000000123. A shorter number makes Substring throw. IdTipoPersona
            // 2 gives "02" and any other value gives "01".
            var factura = new XElement("factura", new XAttribute("id", "comprobante"), new XAttribute("version", "1.1.0"),
                DocElectLiquidacionCompraClass.InfoTributaria(d.Empresa, claveAcceso, "01", d.Secuencial),
                new XElement("infoFactura",
                    new XElement("fechaEmision", d.FechaEmision.ToString("dd/MM/yyyy")),
                    new XElement("dirEstablecimiento", d.Establecimiento?.Direccion ?? d.Empresa.Direccion ?? ""),
                    new XElement("obligadoContabilidad", d.Empresa.ObligadoLlevarContabilidad == true ? "SI" : "NO"),
                    new XElement("tipoIdentificacionComprador", TipoIdentificacion(ruc, null)),
                    new XElement("razonSocialComprador", d.Persona.RazonSocial),
                    new XElement("identificacionComprador", ruc),
                    new XElement("direccionComprador", d.Persona.Direccion ?? ""),
                    new XElement("totalSinImpuestos", V(t.ComprobantevSubtotal)),
                    new XElement("totalDescuento", V(t.ComprobantevDescuentoTotal)),
                    new XElement("codDocReembolso", "41"),
                    new XElement("totalComprobantesReembolso", V(comprobantes.Sum(c => c.BaseImponible + c.ValorImpuesto))),
                    new XElement("totalBaseImponibleReembolso", V(comprobantes.Sum(c => c.BaseImponible))),
                    new XElement("totalImpuestoReembolso", V(comprobantes.Sum(c => c.ValorImpuesto))),
                    new XElement("totalConImpuestos", lineas.GroupBy(c => c.Producto?.Impuesto?.IdImpuesto).Select(g => new XElement("totalImpuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", g.First().Producto?.Impuesto?.Codigo ?? "0"),
                        new XElement("baseImponible", V(g.Sum(c => c.SubTotal))),
                        new XElement("tarifa", Tarifa(g.First().Producto?.Impuesto)),
                        new XElement("valor", V(g.Sum(c => c.Total - c.SubTotal)))))),
                    new XElement("propina", "0.00"),
                    new XElement("importeTotal", V(t.ComprobantevTotal)),
                    new XElement("moneda", "DOLAR"),
                    new XElement("pagos", new XElement("pago",
                        new XElement("formaPago", d.FormaPago?.Codigo ?? "20"),
                        new XElement("total", V(t.ComprobantevTotal)),
                        new XElement("plazo", (d.DiasCredito ?? 0).ToString()),
                        new XElement("unidadTiempo", "dias")))),
                new XElement("detalles", lineas.Select(l => new XElement("detalle",
                    new XElement("codigoPrincipal", l.Producto?.Codigo ?? ""),
                    new XElement("descripcion", l.DetalleDocumento ?? l.Producto?.Nombre ?? ""),
                    new XElement("cantidad", l.Cantidad.ToString("0.######", CultureInfo.InvariantCulture)),
                    new XElement("precioUnitario", l.Precio.ToString("0.######", CultureInfo.InvariantCulture)),
                    new XElement("descuento", V(l.ValorDescuento ?? 0)),
                    new XElement("precioTotalSinImpuesto", V(l.SubTotal)),
                    new XElement("impuestos", new XElement("impuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", l.Producto?.Impuesto?.Codigo ?? "0"),
                        new XElement("tarifa", Tarifa(l.Producto?.Impuesto)),
                        new XElement("baseImponible", V(l.SubTotal)),
                        new XElement("valor", V(l.Total - l.SubTotal))))))),
                new XElement("reembolsos", comprobantes.Select(c => new XElement("reembolsoDetalle",
                    new XElement("tipoIdentificacionProveedorReembolso", TipoIdentificacion(c.IdentificacionProveedor, c.IdTipoIdentificacion)),
                    new XElement("identificacionProveedorReembolso", c.IdentificacionProveedor),
                    new XElement("codPaisPagoProveedorReembolso", "593"),
                    new XElement("tipoProveedorReembolso", c.IdTipoPersona == 2 ? "02" : "01"),
                    new XElement("codDocReembolso", c.TipoDocumento?.Codigo ?? "01"),
                    new XElement("estabDocReembolso", c.NumComprobante.Substring(0, 3)),
                    new XElement("ptoEmiDocReembolso", c.NumComprobante.Substring(4, 3)),
                    new XElement("secuencialDocReembolso", c.NumComprobante.Substring(8)),
                    new XElement("fechaEmisionDocReembolso", c.FechaEmision.ToString("dd/MM/yyyy")),
                    new XElement("numeroautorizacionDocReemb", c.NumeroAutorizacion),
                    new XElement("detalleImpuestos", new XElement("detalleImpuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", c.Impuesto?.Codigo ?? "0"),
                        new XElement("tarifa", Tarifa(c.Impuesto)),
                        new XElement("baseImponibleReembolso", V(c.BaseImponible)),
                        new XElement("impuestoReembolso", V(c.ValorImpuesto))))))));
            // The email block is added only for a non-blank address and always goes after the
            // reimbursements element.
            if (!string.IsNullOrWhiteSpace(d.Persona.Correo))
                factura.Add(new XElement("infoAdicional", new XElement("campoAdicional", new XAttribute("nombre", "Email"), d.Persona.Correo)));

            // The folder is fixed, and Save overwrites an earlier file for the same access key.
            string rutaGenerado = @"C:\PruebasFacturacion\documentosgenerados\" + claveAcceso + ".xml";
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), factura).Save(rutaGenerado);
            // The document's existing TbrutasXml row is reused when there is one, so regenerating
            // updates RutaGenerado instead of adding a second row. DbSet.Add returns the added
            // entity, which lets both branches be assigned alike.
            var rutas = _context.TbrutasXmls.FirstOrDefault(r => r.IdDocumentoFacturaReembolsoCabecera == d.IdDocumentoFacturaReembolsoCabecera)
                ?? _context.TbrutasXmls.Add(new TbrutasXml { IdDocumentoFacturaReembolsoCabecera = d.IdDocumentoFacturaReembolsoCabecera });
            rutas.RutaGenerado = rutaGenerado;
            await _context.SaveChangesAsync();
        }

        /// <summary>Envía el XML firmado a la recepción del SRI (la de pruebas si no se da otra dirección).</summary>
        private Task<RespuestaRecepcionSri> EnviarComprobanteSri(string rutaFirmado, string direccion)
        {
            // The whole signed file is read into memory. A null or empty direccion falls back to
            // the test reception address.
            var recepcion = cSriws.SendDocument(System.IO.File.ReadAllBytes(rutaFirmado), string.IsNullOrEmpty(direccion) ? ConfiguracionGeneral.GetSoapAddressPruebasRecepcion() : direccion);
            // The work is synchronous, and Task.FromResult only wraps the finished reception
            // result.
            return Task.FromResult(DocElectLiquidacionCompraClass.Recepcion(recepcion, "FacturaReembolso " + rutaFirmado, _logger));
        }

        /// <summary>Autorización del SRI de pruebas; si la autorizó, deja el RIDE y envía el correo al cliente (el envío no lo hace en este camino).</summary>
        private async Task<RespuestaAutorizacionSri> ConsultarAutorizacion(int IdDocumentoFacturaReembolsoCabecera)
        {
            // First throws InvalidOperationException when no header has this id.
            var documento = _context.DocumentoFacturaReembolsoCabeceras.First(c => c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera);
            // This path always queries the test authorization service, whatever AmbienteSri says.
            var autorizacion = cSriws.AutorizacionComprobantePrueba(documento.ClaveAccesoXML);
            // The && short-circuits, so the email is sent only when Autorizar returned true.
            // DocEnviar is set only when both the authorization and the email succeed.
            if (await Autorizar(documento, autorizacion) && await dlCorreo.EnviarCorreoReembolsoAsync(documento.IdDocumentoFacturaReembolsoCabecera, ""))
            {
                documento.DocEnviar = true;
                await _context.SaveChangesAsync();
            }
            // The first returned receipt is reported. A null response or an empty list gives
            // Estado "" and null number and date.
            var aut = autorizacion?.Comprobantes?.FirstOrDefault();
            return new RespuestaAutorizacionSri { Estado = aut?.Estado ?? "", NumeroAutorizacion = aut?.NumeroAutorizacion, FechaAutorizacion = aut?.FechaAutorizacion };
        }

        /// <summary>Autorización del comprobante que se envió con cSriws (producción con AmbienteSri 2, pruebas con otro valor); true si el SRI lo autorizó.</summary>
        private Task<bool> EnviarComprobanteAutorizar()
        {
            // AmbienteSri "2" selects the offline service. Any other value, including a missing
            // setting, selects the test service.
            var documento = _context.DocumentoFacturaReembolsoCabeceras.First(c => c.ClaveAccesoXML == cSriws.ClaveAccesoEnviada);
            return Autorizar(documento, ConfigurationManager.AppSettings["AmbienteSri"] == "2"
                ? cSriws.AutorizacionComprobanteoffline(documento.ClaveAccesoXML)
                : cSriws.AutorizacionComprobantePrueba(documento.ClaveAccesoXML));
        }

        /// <summary>Con la autorización AUTORIZADO guarda el XML autorizado (donde lo adjunta el correo), la fecha y el RIDE.</summary>
        private async Task<bool> Autorizar(DocumentoFacturaReembolsoCabecera documento, CRespuestaAutorizacion autorizacion)
        {
            // When Autorizada returns null, the method returns false without touching the document
            // or any files.
            var aut = DocElectLiquidacionCompraClass.Autorizada(autorizacion, "FacturaReembolso " + documento.IdDocumentoFacturaReembolsoCabecera, _logger);
            if (aut == null) return false;
            // This requires the row written by GenerarXmlReembolso, and the authorized XML is
            // built from its RutaFirmado.
            var rutas = _context.TbrutasXmls.First(r => r.IdDocumentoFacturaReembolsoCabecera == documento.IdDocumentoFacturaReembolsoCabecera);
            string rutaAutorizado = @"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml";
            cFuncionesComprobantes.xmlAutorizado(rutas.RutaFirmado, rutaAutorizado, aut.Estado, aut.NumeroAutorizacion, aut.FechaAutorizacion);
            // DocAutorizado reflects whether the authorized file actually exists after
            // xmlAutorizado runs, not the SRI status alone.
            documento.DocAutorizado = System.IO.File.Exists(rutaAutorizado);
            // The date is parsed with the invariant culture and converted to server local time. An
            // unparseable value falls back to the current time.
            documento.FechaAutorizacion = DateTimeOffset.TryParse(aut.FechaAutorizacion, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha.LocalDateTime : DateTime.Now;
            await _context.SaveChangesAsync();
            // Returns true only when the authorized file exists and the RIDE is ready. Without the
            // file, the && skips PDF generation.
            return documento.DocAutorizado == true && await GenerarPdfAsync(documento.IdDocumentoFacturaReembolsoCabecera);
        }

        /// <summary>Descarga el RIDE de la factura de reembolso autorizada (enlace RIDE de la lista); se genera si aún no existe.</summary>
        public async Task<System.Web.Mvc.ActionResult> DownloadFile(long IdDocumentoFacturaReembolsoCabecera)
        {
            // The RIDE is generated first so the read below finds the file. The key is then looked
            // up only within the current user's company, and First throws when the document
            // belongs to another company.
            await GenerarPdfAsync(IdDocumentoFacturaReembolsoCabecera);
            long IdEmpresa = documentosElectronicosClient.GetIdEmpresa();
            string clave = _context.DocumentoFacturaReembolsoCabeceras.Where(c => c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera && c.IdEmpresa == IdEmpresa).Select(c => c.ClaveAccesoXML).First();
            return File(System.IO.File.ReadAllBytes(@"C:\PruebasFacturacion\pdf\" + clave + ".pdf"), "application/pdf", clave + ".pdf");
        }

        /// <summary>El RIDE (C:\PruebasFacturacion\pdf\{clave}.pdf); uno ya generado no se vuelve a generar.</summary>
        private Task<bool> GenerarPdfAsync(long IdDocumentoFacturaReembolsoCabecera)
        {
            string clave = _context.DocumentoFacturaReembolsoCabeceras.Where(c => c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera).Select(c => c.ClaveAccesoXML).First();
            // Existence is checked by file path only, so a PDF already on disk is returned as
            // success without regenerating. Otherwise ImpresionRide produces it.
            return System.IO.File.Exists(@"C:\PruebasFacturacion\pdf\" + clave + ".pdf") ? Task.FromResult(true) : ImpresionRide(IdDocumentoFacturaReembolsoCabecera);
        }
    }
}
