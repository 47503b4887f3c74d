/*
 * Builds the unsigned XML of a purchase settlement from its header and active detail lines, then
 * carries the document through the SRI reception and authorization web service calls.
 * GenerarXMLManualAsync must run first, because it writes the file and records its path in the
 * TbrutasXml row for the document. The test reception and the test authorization later read
 * RutaFirmado back from that same row. Every method shares one database context created with the
 * instance, so entities tracked by an earlier call stay in it. The static helpers V,
 * InfoTributaria, Recepcion and Autorizada are also called by the debit note class.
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
    /// Una liquidación de compra ante el SRI: su XML (liquidacionCompra 1.1.0, codDoc 03), la recepción y la autorización
    /// en pruebas o producción (CSriws), y lo que queda de la autorización: el XML autorizado
    /// (C:\PruebasFacturacion\{Ruc}\LC\documentosautorizados\{clave}.xml, donde lo leen la descarga y el correo) y la fecha.
    /// </summary>
    public class DocElectLiquidacionCompraClass
    {
        /// <summary>
        /// One context per instance, shared by every method; entities it tracks persist across
        /// calls on the same object, which is why several reads below use AsNoTracking.
        /// </summary>
        private MelroraData.Context _context = new MelroraData.Context();
        private CSriws cSriws = new CSriws();
        private CFuncionesComprobantesElectronicos cFunciones = new CFuncionesComprobantesElectronicos();
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// Formats an amount with two decimals, rounding halves away from zero and always using a
        /// dot: 2.345 gives "2.35", -2.345 gives "-2.35" and 10 gives "10.00".
        /// </summary>
        internal static string V(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>El bloque infoTributaria de un comprobante de la empresa (también lo usa la nota de débito).</summary>
        internal static XElement InfoTributaria(Empresa empresa, string claveAcceso, string codDoc, string secuencial)
        {
            // The sequential must hold at least two dashes, as in 001-002-000000123, which yields
            // estab 001, ptoEmi 002 and secuencial 000000123; fewer parts throw when indexed.
            var partes = secuencial.Split('-');
            // The ambiente value is the single character at index 23 of the access key, so the key
            // must be at least 24 characters long; nombreComercial falls back to the legal name.
            return new XElement("infoTributaria",
                new XElement("ambiente", claveAcceso.Substring(23, 1)),
                new XElement("tipoEmision", "1"),
                new XElement("razonSocial", empresa.RazonSocial),
                new XElement("nombreComercial", empresa.NombreComercial ?? empresa.RazonSocial),
                new XElement("ruc", empresa.Ruc.Trim()),
                new XElement("claveAcceso", claveAcceso),
                new XElement("codDoc", codDoc),
                new XElement("estab", partes[0]),
                new XElement("ptoEmi", partes[1]),
                new XElement("secuencial", partes[2].Trim()),
                new XElement("dirMatriz", empresa.Direccion ?? ""));
        }

        /// <summary>Escribe el XML sin firmar de la liquidación con la clave dada y registra su ruta en TbrutasXml.</summary>
        public async Task GenerarXMLManualAsync(long IdDocumentoCabeceraLiquidacion, long IdUsuario, string claveAcceso)
        {
            // First throws when the header id does not exist; Persona and Empresa are dereferenced
            // below without null checks, so they must be present.
            var d = _context.DocumentoCabeceraLiquidaciones.Include("Empresa").Include("Persona").Include("FormaPago").Include("Establecimiento")
                .First(c => c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion);
            // Only active detail lines are written, both in detalles and in the tax totals, so a
            // header with no active lines yields empty detalles and totalConImpuestos elements.
            var lineas = _context.DocumentoDetalleLiquidaciones.Include("Producto.Impuesto").Include("UnidadMedida")
                .Where(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion).ToList();
            string ruc = (d.Persona.Ruc ?? "").Trim();
            // The supplier identification type comes from the trimmed Ruc length: 13 characters
            // gives 04, 10 gives 05, and any other length, including a missing Ruc, gives 06.
            string tipoIdentificacion = ruc.Length == 13 ? "04" : ruc.Length == 10 ? "05" : "06";

            // Lines are grouped by tax code and rate, with lines lacking a product or tax falling
            // under code 0 at rate 0; each group's base is the sum of its line subtotals.
            // Subtotals 27.67 and 12.33 at rate 12 give base 40.00 and valor 4.80.
            var impuestos = lineas.GroupBy(c => new { Codigo = c.Producto?.Impuesto?.Codigo ?? "0", Tarifa = c.Producto?.Impuesto?.Tarifa ?? 0m })
                .Select(g => new { g.Key.Codigo, g.Key.Tarifa, Base = g.Sum(Subtotal) }).ToList();
            // A line's descuento is the gap between its gross amount and Subtotal: quantity 3 at
            // 10.25 with 10 percent gives gross 30.75, subtotal 27.67 and descuento 3.08. Each
            // line's tax valor is its stored Total minus Subtotal, whereas the totals section
            // multiplies the grouped base by the rate. Rates print with "0.##", so 12 is written
            // as 12 and 12.5 as 12.5.
            var liquidacion = new XElement("liquidacionCompra", new XAttribute("id", "comprobante"), new XAttribute("version", "1.1.0"),
                InfoTributaria(d.Empresa, claveAcceso, "03", d.Secuencial),
                new XElement("infoLiquidacionCompra",
                    new XElement("fechaEmision", d.FechaEmision.ToString("dd/MM/yyyy")),
                    new XElement("dirEstablecimiento", d.Establecimiento?.Direccion ?? d.Empresa.Direccion ?? ""),
                    new XElement("obligadoContabilidad", d.Empresa.ObligadoLlevarContabilidad == true ? "SI" : "NO"),
                    new XElement("tipoIdentificacionProveedor", tipoIdentificacion),
                    new XElement("razonSocialProveedor", d.Persona.RazonSocial),
                    new XElement("identificacionProveedor", ruc),
                    new XElement("direccionProveedor", d.Persona.Direccion ?? ""),
                    new XElement("totalSinImpuestos", V(d.ComprobantevSubSinImpuesto ?? 0)),
                    new XElement("totalDescuento", V(d.ComprobantevDescuentoTotal)),
                    new XElement("totalConImpuestos", impuestos.Select(i => new XElement("totalImpuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", i.Codigo),
                        new XElement("baseImponible", V(i.Base)),
                        new XElement("tarifa", i.Tarifa.ToString("0.##", CultureInfo.InvariantCulture)),
                        new XElement("valor", V(i.Base * i.Tarifa / 100m))))),
                    new XElement("importeTotal", V(d.ComprobantevTotal)),
                    new XElement("moneda", "DOLAR"),
                    new XElement("pagos", new XElement("pago",
                        new XElement("formaPago", d.FormaPago?.Codigo ?? "20"),
                        new XElement("total", V(d.ComprobantevTotal)),
                        new XElement("plazo", "0"),
                        new XElement("unidadTiempo", "dias")))),
                new XElement("detalles", lineas.Select(l => new XElement("detalle",
                    new XElement("codigoPrincipal", l.Producto?.Codigo ?? ""),
                    new XElement("descripcion", l.Producto?.Nombre ?? ""),
                    new XElement("unidadMedida", l.UnidadMedida?.Nombre ?? "UNIDAD"),
                    new XElement("cantidad", l.Cantidad.ToString("0.######", CultureInfo.InvariantCulture)),
                    new XElement("precioUnitario", l.Precio.ToString("0.######", CultureInfo.InvariantCulture)),
                    new XElement("descuento", V(l.Cantidad * l.Precio - Subtotal(l))),
                    new XElement("precioTotalSinImpuesto", V(Subtotal(l))),
                    new XElement("impuestos", new XElement("impuesto",
                        new XElement("codigo", "2"),
                        new XElement("codigoPorcentaje", l.Producto?.Impuesto?.Codigo ?? "0"),
                        new XElement("tarifa", (l.Producto?.Impuesto?.Tarifa ?? 0m).ToString("0.##", CultureInfo.InvariantCulture)),
                        new XElement("baseImponible", V(Subtotal(l))),
                        new XElement("valor", V(l.Total - Subtotal(l)))))))));
            // infoAdicional is added only when there is an email or a description; the missing one
            // is passed as null, which LINQ to XML skips, so no empty campoAdicional is written.
            if (!string.IsNullOrWhiteSpace(d.Persona.Correo) || !string.IsNullOrWhiteSpace(d.Descripcion))
                liquidacion.Add(new XElement("infoAdicional",
                    string.IsNullOrWhiteSpace(d.Persona.Correo) ? null : new XElement("campoAdicional", new XAttribute("nombre", "Email"), d.Persona.Correo),
                    string.IsNullOrWhiteSpace(d.Descripcion) ? null : new XElement("campoAdicional", new XAttribute("nombre", "Descripcion"), d.Descripcion)));

            // The generated file goes under the company's trimmed Ruc and is named after the
            // access key; Save overwrites a file of the same name and throws if the folder does
            // not exist.
            string rutaGenerado = @"C:\PruebasFacturacion\" + d.Empresa.Ruc.Trim() + @"\LC\documentosgenerados\" + claveAcceso + ".xml";
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), liquidacion).Save(rutaGenerado);
            // Each settlement gets one TbrutasXml row: an existing row is reused, otherwise a new
            // one is added (Add returns that entity), so generating again only replaces
            // RutaGenerado.
            var rutas = _context.TbrutasXmls.FirstOrDefault(r => r.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion)
                ?? _context.TbrutasXmls.Add(new TbrutasXml { IdDocumentoCabeceraLiquidacion = IdDocumentoCabeceraLiquidacion });
            rutas.RutaGenerado = rutaGenerado;
            await _context.SaveChangesAsync();
        }

        /// <summary>El subtotal de la línea: cantidad × precio menos el descuento (porcentaje), como al crearla.</summary>
        private static decimal Subtotal(DocumentoDetalleLiquidacion l)
            => Math.Round(l.Cantidad * l.Precio - Math.Round(l.Cantidad * l.Precio * l.Descuento / 100m, 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);

        /// <summary>Recepción del SRI de producción.</summary>
        public Task<RespuestaRecepcionSri> RecepcionComprobanteooffline(string base64, long IdDocumentoCabeceraLiquidacion)
            => Task.FromResult(Recepcion(cSriws.RecepcionComprobanteooffline(base64), IdDocumentoCabeceraLiquidacion));

        /// <summary>Recepción del SRI de pruebas del XML firmado de la liquidación.</summary>
        public Task<RespuestaRecepcionSri> RecepcionPruebaAsync(long IdDocumentoCabeceraLiquidacion)
        {
            // Sin seguimiento: la firma (en el contexto del controlador) guardó RutaFirmado después de GenerarXMLManualAsync.
            var rutas = _context.TbrutasXmls.AsNoTracking().First(r => r.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion);
            // The signed file is read whole and sent base64-encoded, whereas the production
            // reception receives the base64 text already built by the caller.
            return Task.FromResult(Recepcion(cSriws.RecepcionComprobantePrueba(Convert.ToBase64String(File.ReadAllBytes(rutas.RutaFirmado))), IdDocumentoCabeceraLiquidacion));
        }

        /// <summary>Autorización del SRI de producción; true si la autorizó.</summary>
        public Task<bool> AutorizacionComprobanteoffline(string claveAcceso, long IdDocumentoCabeceraLiquidacion, string rutaFirmado)
            => Task.FromResult(Autorizar(cSriws.AutorizacionComprobanteoffline(claveAcceso), IdDocumentoCabeceraLiquidacion, rutaFirmado));

        /// <summary>Autorización del SRI de pruebas; true si la autorizó.</summary>
        public Task<bool> AutorizacionPrueba(AutorizacionDto autorizacionDto)
        {
            // Both reads bypass the shared context's tracked entities, so the access key and
            // signed path come from the database; Autorizar then loads its own tracked copy of the
            // header to update.
            var d = _context.DocumentoCabeceraLiquidaciones.AsNoTracking().First(c => c.IdDocumentoCabeceraLiquidacion == autorizacionDto.Id);
            var rutas = _context.TbrutasXmls.AsNoTracking().First(r => r.IdDocumentoCabeceraLiquidacion == d.IdDocumentoCabeceraLiquidacion);
            return Task.FromResult(Autorizar(cSriws.AutorizacionComprobantePrueba(d.ClaveAccesoXML), d.IdDocumentoCabeceraLiquidacion, rutas.RutaFirmado));
        }

        /// <summary>
        /// Labels log entries with "Liquidacion" and the id, so they can be told apart from debit
        /// notes, which pass "NotaDebito".
        /// </summary>
        private RespuestaRecepcionSri Recepcion(CRespuestaRecepcion recepcion, long IdDocumentoCabeceraLiquidacion)
            => Recepcion(recepcion, "Liquidacion " + IdDocumentoCabeceraLiquidacion, _logger);

        /// <summary>La respuesta de la recepción del SRI; la registra en el log si no es RECIBIDA. También la usa la nota de débito.</summary>
        internal static RespuestaRecepcionSri Recepcion(CRespuestaRecepcion recepcion, string documento, Logger logger)
        {
            // A null response, meaning the service gave no answer, returns an empty Estado with a
            // fixed message and is not logged.
            if (recepcion == null)
                return new RespuestaRecepcionSri { Estado = "", Mensaje = "El SRI no respondió." };
            // Messages from every returned comprobante are flattened into one string, each as
            // identifier, text and additional information separated by spaces, all joined with ";
            // ".
            var respuesta = new RespuestaRecepcionSri
            {
                Estado = recepcion.Estado,
                Mensaje = string.Join("; ", recepcion.Comprobantes.SelectMany(c => c.Mensajes).Select(m => m.Identificador + " " + m.mensajes + " " + m.InformacionAdicional))
            };
            // Any state other than RECIBIDA is logged as an error, but the response is returned
            // either way so the caller can act on it.
            if (recepcion.Estado != "RECIBIDA")
                logger.Error(documento + " - recepcion SRI " + respuesta.Estado + ": " + respuesta.Mensaje);
            return respuesta;
        }

        /// <summary>La autorización AUTORIZADO de la respuesta del SRI, o null (registrada en el log). También la usa la nota de débito.</summary>
        internal static Autorizacion Autorizada(CRespuestaAutorizacion autorizacion, string documento, Logger logger)
        {
            // Only the first comprobante in the response is examined; a null response, a null list
            // or an empty list leaves aut null.
            var aut = autorizacion?.Comprobantes?.FirstOrDefault();
            if (aut != null && aut.Estado == "AUTORIZADO") return aut;
            // Every outcome that is not authorized is logged with its state (blank when aut is
            // null) and its messages, an empty list standing in when there are none, and then null
            // is returned.
            logger.Error(documento + " - autorizacion SRI " + aut?.Estado + ": "
                + string.Join("; ", (aut?.Mensajes ?? new System.Collections.Generic.List<MensajeSri>()).Select(m => m.Identificador + " " + m.mensajes)));
            return null;
        }

        private bool Autorizar(CRespuestaAutorizacion autorizacion, long IdDocumentoCabeceraLiquidacion, string rutaFirmado)
        {
            // Nothing is written or saved unless the response holds an AUTORIZADO comprobante.
            var aut = Autorizada(autorizacion, "Liquidacion " + IdDocumentoCabeceraLiquidacion, _logger);
            if (aut == null) return false;
            var d = _context.DocumentoCabeceraLiquidaciones.Include("Empresa").First(c => c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion);
            // The authorized path uses the company Ruc and the header's stored access key; the
            // signed file passed in by the caller is handed to xmlAutorizado with the state,
            // number and date from the response.
            string rutaAutorizado = @"C:\PruebasFacturacion\" + d.Empresa.Ruc + @"\LC\documentosautorizados\" + d.ClaveAccesoXML + ".xml";
            cFunciones.xmlAutorizado(rutaFirmado, rutaAutorizado, aut.Estado, aut.NumeroAutorizacion, aut.FechaAutorizacion);
            // DocAutorizado is set from whether the authorized file exists after xmlAutorizado
            // runs, so the result rests on that file and not on the response alone.
            d.DocAutorizado = File.Exists(rutaAutorizado);
            // The response date is parsed as a DateTimeOffset with invariant culture and converted
            // to the server's local time; if it cannot be parsed, the current time is stored
            // instead.
            d.FechaAutorizacion = DateTimeOffset.TryParse(aut.FechaAutorizacion, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha.LocalDateTime : DateTime.Now;
            _context.SaveChanges();
            // SaveChanges persists both fields even when the file is missing, in which case
            // DocAutorizado is stored as false and false is returned.
            return d.DocAutorizado == true;
        }
    }
}
