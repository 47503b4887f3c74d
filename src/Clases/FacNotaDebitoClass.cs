/*
 * Builds the unsigned XML of a debit note from its header alone, as a single motivo and a single
 * tax line. It then carries the note through the SRI reception and authorization calls and writes
 * a barcode image once the note is authorized. GenerarXMLManualAsync runs first and records the
 * file path in the note's TbrutasXml row. The test reception and both authorization paths read the
 * signed path from that row. Formatting, the infoTributaria block and response handling and
 * logging go through the static helpers of the purchase settlement class, and all methods share
 * one database context created with the instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Xml.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using NLog;
using WebApiRest.Services;

namespace ZalviDex.Clases
{
    /// <summary>
    /// Una nota de débito ante el SRI: su XML (notaDebito 1.0.0, codDoc 05, un motivo), la recepción y la autorización en
    /// pruebas o producción (CSriws), y lo que queda de la autorización: el XML autorizado
    /// (C:\PruebasFacturacion\{Ruc}\ND\documentosautorizados\{clave}.xml, donde lo lee el correo) y la fecha.
    /// </summary>
    public class FacNotaDebitoClass
    {
        private MelroraData.Context _context = new MelroraData.Context();
        private CSriws cSriws = new CSriws();
        private CFuncionesComprobantesElectronicos cFunciones = new CFuncionesComprobantesElectronicos();
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// Uses the purchase settlement's two-decimal, dot-separated rounding, so both documents
        /// print amounts the same way.
        /// </summary>
        private static string V(decimal valor) => DocElectLiquidacionCompraClass.V(valor);

        /// <summary>Escribe el XML sin firmar de la nota con su clave de acceso y registra su ruta en TbrutasXml.</summary>
        public async Task GenerarXMLManualAsync(long IdNotaDebitoCabecera, long IdUsuario)
        {
            // First throws when the note id does not exist; Persona and Empresa are dereferenced
            // below without null checks, so they must be present.
            var d = _context.NotaDebitoCabeceras.Include("Empresa").Include("Persona").Include("FormaPago").First(c => c.IdNotaDebitoCabecera == IdNotaDebitoCabecera);
            // A note without an establishment falls back to the company address for
            // dirEstablecimiento.
            var establecimiento = d.IdEstablecimiento.HasValue ? _context.Establecimientos.Find(d.IdEstablecimiento) : null;
            // Ruc is preferred and Identificacion is used only when Ruc is null; an empty but
            // non-null Ruc is kept. The trimmed length picks the buyer type: 13 gives 04, 10 gives
            // 05, anything else gives 06.
            string identificacion = (d.Persona.Ruc ?? d.Persona.Identificacion ?? "").Trim();
            string tipoIdentificacion = identificacion.Length == 13 ? "04" : identificacion.Length == 10 ? "05" : "06";
            // The rate is recovered from the stored totals and rounded to a whole number with
            // banker's rounding: subtotal 100 and IVA 12 give 12, and IVA 12.5 also gives 12. A
            // zero subtotal gives 0 instead of dividing by zero.
            decimal tarifa = d.ComprobantevSubtotal == 0 ? 0 : Math.Round(d.ComprobantevIvatotal * 100m / d.ComprobantevSubtotal);
            // The tax code is looked up among active taxes with exactly that rate; when none
            // matches, codigoPorcentaje is written as 0 while tarifa keeps the computed rate.
            var impuesto = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Tarifa == tarifa);
            string clave = d.ClaveAccesoXML;

            // The note always refers to a document of type 01 by its stored sequential. The
            // emission date falls back to the current time when FechaCreacion is null, and the
            // support date tries the modified document's authorization date first. The motivo
            // value and the tax base are both the stored subtotal.
            var nota = new XElement("notaDebito", new XAttribute("id", "comprobante"), new XAttribute("version", "1.0.0"),
                DocElectLiquidacionCompraClass.InfoTributaria(d.Empresa, clave, "05", d.Secuencial),
                new XElement("infoNotaDebito",
                    new XElement("fechaEmision", (d.FechaCreacion ?? DateTime.Now).ToString("dd/MM/yyyy")),
                    new XElement("dirEstablecimiento", establecimiento?.Direccion ?? d.Empresa.Direccion ?? ""),
                    new XElement("tipoIdentificacionComprador", tipoIdentificacion),
                    new XElement("razonSocialComprador", d.Persona.RazonSocial),
                    new XElement("identificacionComprador", identificacion),
                    new XElement("obligadoContabilidad", d.Empresa.ObligadoLlevarContabilidad == true ? "SI" : "NO"),
                    new XElement("codDocModificado", "01"),
                    new XElement("numDocModificado", d.DocumentoModificaSecuencial),
                    new XElement("fechaEmisionDocSustento", (d.DocumentoModificaFechaAutorizacion ?? d.FechaCreacion ?? DateTime.Now).ToString("dd/MM/yyyy")),
                    new XElement("totalSinImpuestos", V(d.ComprobantevSubtotal)),
                    new XElement("impuestos", new XElement("impuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", impuesto?.Codigo ?? "0"),
                        new XElement("tarifa", tarifa.ToString("0.##", CultureInfo.InvariantCulture)),
                        new XElement("baseImponible", V(d.ComprobantevSubtotal)),
                        new XElement("valor", V(d.ComprobantevIvatotal)))),
                    new XElement("valorTotal", V(d.ComprobantevTotal)),
                    new XElement("pagos", new XElement("pago",
                        new XElement("formaPago", d.FormaPago?.Codigo ?? "20"),
                        new XElement("total", V(d.ComprobantevTotal)),
                        new XElement("plazo", "0"),
                        new XElement("unidadTiempo", "dias")))),
                new XElement("motivos", new XElement("motivo",
                    new XElement("razon", d.Descripcion ?? ""),
                    new XElement("valor", V(d.ComprobantevSubtotal)))));
            // Only Info2Email is added as additional information, and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(d.Info2Email))
                nota.Add(new XElement("infoAdicional", new XElement("campoAdicional", new XAttribute("nombre", "Email"), d.Info2Email)));

            // The file is written under ND in the company's trimmed Ruc folder, named after the
            // access key; Save throws if the folder does not exist.
            string rutaGenerado = @"C:\PruebasFacturacion\" + d.Empresa.Ruc.Trim() + @"\ND\documentosgenerados\" + clave + ".xml";
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), nota).Save(rutaGenerado);
            // The note's TbrutasXml row is reused or added, so regenerating only replaces
            // RutaGenerado.
            var rutas = _context.TbrutasXmls.FirstOrDefault(r => r.IdNotaDebitoCabecera == IdNotaDebitoCabecera)
                ?? _context.TbrutasXmls.Add(new TbrutasXml { IdNotaDebitoCabecera = IdNotaDebitoCabecera });
            rutas.RutaGenerado = rutaGenerado;
            await _context.SaveChangesAsync();
        }

        /// <summary>Recepción del SRI de producción.</summary>
        public Task<RespuestaRecepcionSri> RecepcionComprobanteooffline(string base64, long IdNotaDebitoCabecera)
            => Task.FromResult(Recepcion(cSriws.RecepcionComprobanteooffline(base64), IdNotaDebitoCabecera));

        /// <summary>Recepción del SRI de pruebas del XML firmado de la nota.</summary>
        public Task<RespuestaRecepcionSri> RecepcionPruebaAsync(long IdNotaDebitoCabecera)
        {
            var rutas = _context.TbrutasXmls.AsNoTracking().First(r => r.IdNotaDebitoCabecera == IdNotaDebitoCabecera);
            // The test reception sends the signed file recorded in TbrutasXml, which must already
            // hold RutaFirmado; the production reception takes base64 text from the caller.
            return Task.FromResult(Recepcion(cSriws.RecepcionComprobantePrueba(Convert.ToBase64String(File.ReadAllBytes(rutas.RutaFirmado))), IdNotaDebitoCabecera));
        }

        /// <summary>Autorización del SRI de producción; true si la autorizó.</summary>
        public Task<bool> AutorizacionComprobanteoffline(string claveAcceso, long IdNotaDebitoCabecera)
            => Task.FromResult(Autorizar(cSriws.AutorizacionComprobanteoffline(claveAcceso), IdNotaDebitoCabecera));

        /// <summary>Autorización del SRI de pruebas; true si la autorizó.</summary>
        public Task<bool> AutorizacionPrueba(AutorizacionDto autorizacionDto)
        {
            // The header is read without tracking so the access key comes from the database;
            // Autorizar reloads a tracked header to update.
            var d = _context.NotaDebitoCabeceras.AsNoTracking().First(c => c.IdNotaDebitoCabecera == autorizacionDto.Id);
            return Task.FromResult(Autorizar(cSriws.AutorizacionComprobantePrueba(d.ClaveAccesoXML), d.IdNotaDebitoCabecera));
        }

        /// <summary>
        /// El código de barras (CODE128) de la clave de acceso de una nota autorizada, en
        /// C:\PruebasFacturacion\{Ruc}\ND\BarCode\{clave}.jpeg; false si la nota aún no está autorizada.
        /// </summary>
        public Task<bool> GenerarPdfAsync(long IdNotaDebitoCabecera)
        {
            // Read without tracking so DocAutorizado reflects the database rather than a copy this
            // instance tracked earlier; an unauthorized note returns false and writes no image.
            var d = _context.NotaDebitoCabeceras.AsNoTracking().Include("Empresa").First(c => c.IdNotaDebitoCabecera == IdNotaDebitoCabecera);
            if (d.DocAutorizado != true) return Task.FromResult(false);
            // The access key is encoded as CODE128, black on white at 900 by 100 pixels, and saved
            // as JPEG under the company's ND\BarCode folder; the bitmap is disposed after saving.
            using (var imagen = new BarcodeLib.Barcode().Encode(BarcodeLib.TYPE.CODE128, d.ClaveAccesoXML, System.Drawing.Color.Black, System.Drawing.Color.White, 900, 100))
                imagen.Save(@"C:\PruebasFacturacion\" + d.Empresa.Ruc.Trim() + @"\ND\BarCode\" + d.ClaveAccesoXML + ".jpeg", System.Drawing.Imaging.ImageFormat.Jpeg);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Labels log entries with "NotaDebito" and the id.
        /// </summary>
        private RespuestaRecepcionSri Recepcion(CRespuestaRecepcion recepcion, long IdNotaDebitoCabecera)
            => DocElectLiquidacionCompraClass.Recepcion(recepcion, "NotaDebito " + IdNotaDebitoCabecera, _logger);

        private bool Autorizar(CRespuestaAutorizacion autorizacion, long IdNotaDebitoCabecera)
        {
            // Returns false without touching the database unless the response holds an AUTORIZADO
            // comprobante.
            var aut = DocElectLiquidacionCompraClass.Autorizada(autorizacion, "NotaDebito " + IdNotaDebitoCabecera, _logger);
            if (aut == null) return false;
            var d = _context.NotaDebitoCabeceras.Include("Empresa").First(c => c.IdNotaDebitoCabecera == IdNotaDebitoCabecera);
            // Unlike the purchase settlement, both authorization paths take the signed file from
            // the note's TbrutasXml row, so that row must exist with RutaFirmado set.
            var rutaFirmado = _context.TbrutasXmls.AsNoTracking().First(r => r.IdNotaDebitoCabecera == IdNotaDebitoCabecera).RutaFirmado;
            string rutaAutorizado = @"C:\PruebasFacturacion\" + d.Empresa.Ruc.Trim() + @"\ND\documentosautorizados\" + d.ClaveAccesoXML + ".xml";
            cFunciones.xmlAutorizado(rutaFirmado, rutaAutorizado, aut.Estado, aut.NumeroAutorizacion, aut.FechaAutorizacion);
            // Success is judged by whether the authorized file exists after xmlAutorizado runs.
            // The date is parsed with invariant culture into local time, falling back to the
            // current time, and both fields are saved even when the file is missing.
            d.DocAutorizado = File.Exists(rutaAutorizado);
            d.FechaAutorizacion = DateTimeOffset.TryParse(aut.FechaAutorizacion, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha.LocalDateTime : DateTime.Now;
            _context.SaveChanges();
            return d.DocAutorizado == true;
        }
    }
}
