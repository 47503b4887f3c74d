/*
 * Manages purchase settlements scoped to the current user's company, reading and writing them
 * through the shared data context that ClienteBase provides. Creation and editing first run
 * Validar, which checks the form and builds priced lines. Guardar then writes totals and detail
 * lines, and CrearDocumento also takes the next number from the sequence inside a transaction.
 * Reading rebuilds line amounts from the stored quantity, price, discount and total. Listing,
 * counting and ObtenerErroresDocumento sort documents into states from their signed, authorized,
 * annulled and collected flags. Collecting requires an authorized document, and annulling refuses
 * the whole batch if any document is collected.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;
using Efacturity.Models;
using ZalviDex.Areas.Liquidaciones.Models;

namespace Efacturity.Logic
{
    /// <summary>
    /// Liquidaciones de compra de la empresa del usuario: la lista con sus contadores, crearlas con su numeración
    /// (tipo de documento SRI "03"), leerlas, editarlas mientras no estén autorizadas, cobrarlas y anularlas. Los cálculos
    /// de líneas y totales son los de la factura (DocumentosElectronicosClient).
    /// </summary>
    public class DocumentosLiquidacionesClient : ClienteBase
    {
        /// <summary>
        /// CrearDocumento looks up the document type with this code, which must also be flagged as
        /// an SRI document.
        /// </summary>
        private const string CodigoLiquidacion = "03";

        /// <summary>
        /// Las liquidaciones de la empresa emitidas entre las fechas. El estado (de la lista o de la pestaña exportada):
        /// "emitidos" (autorizadas), "noenviados", "anulados", "cobrados" o "errores"; vacío, todas.
        /// </summary>
        public IEnumerable<DocumentoLiquidacionListaModel> ListarDocumentosElectronicos(DateTime? desde, DateTime? hasta, string estado, string tipoSeleccionTab, string codigo, long? idTipoDoc, long? idPersona)
        {
            long IdEmpresa = GetIdEmpresa();
            // The end bound is the day after hasta, so the whole of that day falls in the
            // half-open range. With both dates null the range runs from today at 00:00 to tomorrow
            // at 00:00.
            DateTime inicio = (desde ?? DateTime.Today).Date, fin = (hasta ?? DateTime.Today).Date.AddDays(1);
            var consulta = _context.DocumentoCabeceraLiquidaciones.Include("Persona").Include("FormaPago")
                .Where(c => c.Activo && c.IdEmpresa == IdEmpresa && c.FechaEmision >= inicio && c.FechaEmision < fin);
            // A null id compares false with 0, so null or non-positive ids skip the filter.
            if (idPersona > 0) consulta = consulta.Where(c => c.IdPersona == idPersona);
            if (idTipoDoc > 0) consulta = consulta.Where(c => c.IdTipoDocumento == idTipoDoc);
            // The dropdown placeholder text is treated as no code, and any other code must equal
            // the number exactly.
            if (!string.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo") consulta = consulta.Where(c => c.Secuencial == codigo);
            // The list is materialized before Fila maps it, because Fila is an ordinary method
            // that runs in memory rather than in the query. The newest ids come first.
            var lista = consulta.OrderByDescending(c => c.IdDocumentoCabeceraLiquidacion).ToList().Select(Fila).ToList();
            // A non-empty estado wins over the tab value, and the match ignores case. Any unknown
            // or empty value falls to default and returns every row.
            switch ((string.IsNullOrEmpty(estado) ? tipoSeleccionTab ?? "" : estado).ToLowerInvariant())
            {
                case "emitidos": return lista.Where(c => c.DocAutorizado == true && c.DocAnulado != true).ToList();
                case "noenviados": return lista.Where(c => c.DocAutorizado != true && c.DocAnulado != true).ToList();
                case "anulados": return lista.Where(c => c.DocAnulado == true).ToList();
                // Collected documents are also emitidos, so this tab overlaps the first.
                case "cobrados": return lista.Where(c => c.DocCobrado == true).ToList();
                // Errado drops annulled documents and keeps those whose signing failed or that
                // were signed but not yet authorized.
                case "errores": return lista.Where(Errado).ToList();
                default: return lista;
            }
        }

        /// <summary>
        /// The counts use the same predicates as the switch above, so each count equals the length
        /// of that tab. Emitidos, noenviados and anulados split every row with none overlapping,
        /// while cobrados and errores overlap them.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoLiquidacionListaModel> documentos)
        {
            return new DocumentosElectronicosConteoPorGrupoModel
            {
                NumDocsEmitidos = documentos.Count(c => c.DocAutorizado == true && c.DocAnulado != true),
                NumDocsNoEnviados = documentos.Count(c => c.DocAutorizado != true && c.DocAnulado != true),
                NumDocsAnulados = documentos.Count(c => c.DocAnulado == true),
                NumDocsCobrados = documentos.Count(c => c.DocCobrado == true),
                NumDocsErrores = documentos.Count(Errado)
            };
        }

        /// <summary>La liquidación de la empresa del usuario (null si no existe), con sus líneas.</summary>
        public DocumentoElectronicoLiquidacionModel GetDatosDocumentElectronico(long IdDocumentoCabeceraLiquidacion)
        {
            long IdEmpresa = GetIdEmpresa();
            // Filtering by company means an id belonging to another company yields null, the same
            // as a missing one.
            var d = _context.DocumentoCabeceraLiquidaciones.Include("Persona").Include("FormaPago")
                .FirstOrDefault(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion && c.IdEmpresa == IdEmpresa);
            if (d == null) return null;
            var empresa = _context.Empresas.Find(IdEmpresa);
            var modelo = new DocumentoElectronicoLiquidacionModel
            {
                IdDocumentoCabeceraLiquidacion = d.IdDocumentoCabeceraLiquidacion, IdEmpresa = d.IdEmpresa, IdPersona = d.IdPersona, IdEstablecimiento = d.IdEstablecimiento,
                IdPuntoVenta = d.IdPuntoVenta, IdFormaPago = d.IdFormaPago, NumeroDecimales = empresa?.NumDecimales ?? 2, FechaEmision = d.FechaEmision, FechaVencimiento = d.FechaEmision,
                Descripcion = d.Descripcion, Secuencial = d.Secuencial, ClaveAccesoXML = d.ClaveAccesoXML,
                ComprobantevSubtotal = d.ComprobantevSubSinImpuesto ?? 0, ComprobantevSubtotal0 = d.ComprobantevSubtotal0, ComprobantevSubtotal12 = d.ComprobantevSubtotal12 ?? 0,
                ComprobantevIvatotal = d.ComprobantevIvatotal, ComprobantevDescuentoTotal = d.ComprobantevDescuentoTotal, ComprobantevTotal = d.ComprobantevTotal,
                DocFirmado = d.DocFirmado, DocAutorizado = d.DocAutorizado, DocEnviar = d.DocEnviar, DocAnulado = d.DocAnulado, pathDocFirmado = d.pathDocFirmado,
                NombrePersona = d.Persona?.RazonSocial, CorreoPersona = d.Persona?.Correo, NombreFormaPago = d.FormaPago?.Nombre
            };
            // Lines deactivated by EditarDocumento are excluded, so only the current set is
            // returned.
            var detalles = _context.DocumentoDetalleLiquidaciones.Include("Producto.Impuesto").Include("UnidadMedida")
                .Where(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == d.IdDocumentoCabeceraLiquidacion).ToList();
            foreach (var l in detalles)
            {
                // The discount is a percentage rounded to cents. For example, 3 × 10.00 with 15
                // gives a discount of 4.50 and a subtotal of 25.50.
                decimal bruto = l.Cantidad * l.Precio;
                decimal valorDescuento = Math.Round(bruto * l.Descuento / 100m, 2, MidpointRounding.AwayFromZero);
                decimal subtotal = bruto - valorDescuento;
                modelo.Items.Add(new ItemDocumentoCabeceraLiquidacionModel
                {
                    IdDocumentoDetalleLiquidacion = l.IdDocumentoDetalleLiquidacion, IdProducto = l.IdProducto ?? 0, NombreProducto = l.Producto?.Nombre,
                    NombreUnidadMedida = l.UnidadMedida?.Nombre, Cantidad = l.Cantidad, Precio = l.Precio, Descuento = l.Descuento, ValorDescuento = valorDescuento,
                    Subtotal = subtotal, PorcentajeIva = l.Producto?.Impuesto?.Tarifa ?? 0, Ivatotal = l.Total - subtotal, Total = l.Total
                });
            }
            return modelo;
        }

        /// <summary>Lo que le falta a la liquidación para enviarse al SRI, y el último error de su firma.</summary>
        public List<ErroresDocumentos> ObtenerErroresDocumento(DocumentoElectronicoLiquidacionModel modelo)
        {
            var errores = new List<ErroresDocumentos>();
            // A null model yields exactly one error and skips the other checks.
            if (modelo == null) { errores.Add(new ErroresDocumentos { Campo = "Documento", Mensaje = "No existe el documento." }); return errores; }
            // Each call adds an entry only when its condition is true. The checks are independent,
            // so several can be reported at once.
            void Falta(bool condicion, string campo, string mensaje) { if (condicion) errores.Add(new ErroresDocumentos { Campo = campo, Mensaje = mensaje }); }
            Falta(string.IsNullOrEmpty(modelo.Secuencial), "Secuencial", "El documento no tiene número.");
            Falta(modelo.IdFormaPago == null, "Forma de pago", "El documento no tiene forma de pago.");
            Falta(modelo.Items.Count == 0, "Detalle", "El documento no tiene items.");
            Falta(modelo.ComprobantevTotal <= 0, "Total", "El total del documento debe ser mayor que cero.");
            // The signing error text is taken from pathDocFirmado. A null DocFirmado, meaning not
            // yet attempted, adds nothing.
            Falta(modelo.DocFirmado == false, "Firma", modelo.pathDocFirmado);
            // The authorization check applies only once signing succeeded, so the two signature
            // entries never appear together.
            Falta(modelo.DocFirmado == true && modelo.DocAutorizado != true, "Autorización", "El SRI no ha autorizado el documento.");
            return errores;
        }

        public ModeloBaseRespuesta AplicarCobro(long id)
        {
            long IdEmpresa = GetIdEmpresa();
            var d = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == id && c.IdEmpresa == IdEmpresa);
            // The checks run in order, so an annulled document reports annulment even though it
            // might also be unauthorized.
            if (d == null) return Fallo("No existe el documento.");
            if (d.DocAnulado == true) return Fallo("El documento está anulado.");
            if (d.DocAutorizado != true) return Fallo("Solo se cobran documentos autorizados por el SRI.");
            // Collecting an already collected document succeeds again and only refreshes the
            // modification date.
            d.DocCobrado = true;
            d.FechaModificacion = DateTime.Now;
            _context.SaveChanges();
            return new ModeloBaseRespuesta { Mensaje = "Documento cobrado." };
        }

        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] idDocs)
        {
            long IdEmpresa = GetIdEmpresa();
            // A null array becomes empty and ends in the "choose documents" failure below.
            var ids = (idDocs ?? new long[0]).ToList();
            // Ids from another company or of inactive rows are dropped silently, and the message
            // counts only the rows found.
            var documentos = _context.DocumentoCabeceraLiquidaciones.Where(c => c.Activo && c.IdEmpresa == IdEmpresa && ids.Contains(c.IdDocumentoCabeceraLiquidacion)).ToList();
            if (documentos.Count == 0) return Fallo("Escoja los documentos a anular.");
            // The operation is all or nothing: one collected document stops the whole batch before
            // any flag changes.
            if (documentos.Any(c => c.DocCobrado == true)) return Fallo("No se anulan documentos cobrados.");
            foreach (var d in documentos)
            {
                d.DocAnulado = true;
                d.FechaModificacion = DateTime.Now;
            }
            _context.SaveChanges();
            return new ModeloBaseRespuesta { Mensaje = documentos.Count + " documento(s) anulado(s)." };
        }

        /// <summary>Guarda la liquidación con el siguiente número de su establecimiento y punto de venta.</summary>
        public DocumentoElectronicoLiquidacionModel CrearDocumento(DocumentoElectronicoLiquidacionModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            var respuesta = new DocumentoElectronicoLiquidacionModel { Exitoso = false };
            var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Codigo == CodigoLiquidacion && c.DocumentoSri == true);
            // Validation runs before the transaction, and lineas holds the validated products with
            // their computed lines.
            var error = Validar(modelo, IdEmpresa, out var lineas);
            using var transaccion = _context.Database.BeginTransaction(); // el número se lee y se incrementa sin que otro documento lo tome a la vez
            // The sequence is queried only when validation passed. It must match the company, the
            // document type, and the chosen establishment and point of sale.
            var secuencia = error != null ? null : _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento
                && c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);
            if (error == null && secuencia == null) error = "No hay numeración de liquidaciones de compra para el establecimiento y punto de venta escogidos.";
            // Returning here disposes the transaction without committing, and nothing has been
            // written at that point.
            if (error != null) { respuesta.Mensaje = error; return respuesta; }

            var establecimiento = _context.Establecimientos.Find(modelo.IdEstablecimiento);
            var puntoVenta = _context.PuntoVentas.Find(modelo.IdPuntoVenta);
            var cabecera = new DocumentoCabeceraLiquidacion
            {
                Activo = true, IdEmpresa = IdEmpresa, IdTipoDocumento = tipoDocumento.IdTipoDocumento, IdPersona = modelo.IdPersona, IdEstablecimiento = modelo.IdEstablecimiento,
                IdPuntoVenta = modelo.IdPuntoVenta, IdFormaPago = modelo.IdFormaPago, Descripcion = modelo.Descripcion,
                Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9"),
                FechaEmision = modelo.FechaEmision == default(DateTime) ? DateTime.Now : modelo.FechaEmision,
                FechaCreacion = DateTime.Now, UsuarioCreacion = System.Web.HttpContext.Current?.User?.Identity?.Name
            };
            // The counter advances only after its current value has been used. Guardar's
            // SaveChanges persists it together with the header inside the transaction.
            secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
            _context.DocumentoCabeceraLiquidaciones.Add(cabecera);
            Guardar(cabecera, lineas);
            // If Guardar throws, the commit is never reached, and disposal rolls back the header,
            // its lines and the counter.
            transaccion.Commit();

            respuesta.Exitoso = true;
            // The id is available here because Guardar saved the header.
            respuesta.IdDocumentoCabeceraLiquidacion = cabecera.IdDocumentoCabeceraLiquidacion;
            respuesta.Secuencial = cabecera.Secuencial;
            respuesta.Mensaje = "Se registro correctamente el Documento";
            return respuesta;
        }

        /// <summary>Guarda los cambios de una liquidación que aún no se autoriza ni se anula: cabecera, líneas y totales (el número no cambia).</summary>
        public DocumentoElectronicoLiquidacionModel EditarDocumento(DocumentoElectronicoLiquidacionModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            // The id is echoed back even when the edit fails.
            var respuesta = new DocumentoElectronicoLiquidacionModel { Exitoso = false, IdDocumentoCabeceraLiquidacion = modelo.IdDocumentoCabeceraLiquidacion };
            var cabecera = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == modelo.IdDocumentoCabeceraLiquidacion && c.IdEmpresa == IdEmpresa);
            // This is declared outside because Validar assigns it only on the third branch of the
            // chain below.
            List<(Producto Producto, ItemDocumentCabeceraModel Linea)> lineas = null;
            // The conditions are checked in order, so Validar runs only for an existing document
            // that is neither authorized nor annulled.
            var error = cabecera == null ? "No existe el documento."
                : cabecera.DocAutorizado == true || cabecera.DocAnulado == true ? "No se puede editar documentos autorizados o anulados."
                : Validar(modelo, IdEmpresa, out lineas);
            if (error != null) { respuesta.Mensaje = error; return respuesta; }

            // Establishment and point of sale are validated but not copied, so the header keeps
            // its original ones and its number.
            cabecera.IdPersona = modelo.IdPersona;
            cabecera.IdFormaPago = modelo.IdFormaPago;
            cabecera.Descripcion = modelo.Descripcion;
            // A default date leaves the stored emission date unchanged.
            if (modelo.FechaEmision != default(DateTime)) cabecera.FechaEmision = modelo.FechaEmision;
            cabecera.FechaModificacion = DateTime.Now;
            cabecera.UsuarioModificacion = System.Web.HttpContext.Current?.User?.Identity?.Name;
            // Una clave de acceso ya generada lleva la fecha de emisión: se genera otra en el próximo envío.
            cabecera.ClaveAccesoXML = null;
            // Old lines are soft-deleted rather than removed, and Guardar's first SaveChanges
            // persists this together with the header changes.
            foreach (var anterior in _context.DocumentoDetalleLiquidaciones.Where(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == cabecera.IdDocumentoCabeceraLiquidacion).ToList())
                anterior.Activo = false;
            Guardar(cabecera, lineas);

            respuesta.Exitoso = true;
            respuesta.Mensaje = "Cambios guardados";
            return respuesta;
        }

        /// <summary>
        /// This delegates to the invoice client, so liquidations use the same line calculation.
        /// </summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data, long IdEmpresa)
            => new DocumentosElectronicosClient().CalcularSubtotalProducto(data, IdEmpresa);

        /// <summary>
        /// Only product, quantity, price and discount are passed on, so any totals already in the
        /// items are ignored and recomputed. A null list counts as empty.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(List<ItemDocumentoCabeceraLiquidacionModel> items, long IdEmpresa)
            => new DocumentosElectronicosClient().CalcularTotalesItems((items ?? new List<ItemDocumentoCabeceraLiquidacionModel>())
                .Select(c => new ItemDocumentCabeceraModel { IdProducto = c.IdProducto, Cantidad = c.Cantidad, Precio = c.Precio, Descuento = c.Descuento }).ToList(), IdEmpresa);

        /// <summary>Crea un proveedor de la empresa desde el formulario de la liquidación.</summary>
        public RegistroPersonaRespuestaModel CrearPersona(ItemPersonaViewModel modelo)
        {
            // The invoice client creates the person, and then the saved row is marked as a
            // supplier and assigned to the current user.
            var respuesta = new DocumentosElectronicosClient().CrearPersona(modelo);
            if (respuesta.Exitoso)
            {
                var persona = _context.Personas.Find(respuesta.IdPersona);
                persona.EsProveedor = true;
                persona.IdUsuario = GetIdUsuario();
                _context.SaveChanges();
                respuesta.Mensaje = "Proveedor registrado.";
            }
            return respuesta;
        }

        private string Validar(DocumentoElectronicoLiquidacionModel modelo, long IdEmpresa, out List<(Producto Producto, ItemDocumentCabeceraModel Linea)> lineas)
        {
            // The out list starts empty, so every early return hands back an empty list.
            lineas = new List<(Producto, ItemDocumentCabeceraModel)>();
            // Null items and items without a product are dropped silently, so they do not count
            // toward the "at least one item" rule.
            var items = (modelo.Items ?? new List<ItemDocumentoCabeceraLiquidacionModel>()).Where(c => c != null && c.IdProducto > 0).ToList();
            var ids = items.Select(c => c.IdProducto).ToList();
            // The lookup holds only the company's active products. Repeated ids in the items still
            // load each product once.
            var productos = _context.Productos.Include("Impuesto").Where(c => c.Activo && c.IdEmpresa == IdEmpresa && ids.Contains(c.IdProducto)).ToDictionary(c => c.IdProducto);
            // Checks return the first failing message, in this order.
            if (IdEmpresa == 0) return "El usuario no pertenece a una empresa.";
            if (items.Count == 0) return "La liquidación debe tener al menos un item agregado.";
            if (!_context.Personas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdPersona == modelo.IdPersona)) return "Verifique que el proveedor sea el correcto.";
            if (!_context.Establecimientos.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento)) return "Verifique que el establecimiento sea el correcto.";
            // The point of sale must belong to the chosen establishment, not just to the company.
            if (!_context.PuntoVentas.Any(c => c.Activo && c.IdPuntoVenta == modelo.IdPuntoVenta && c.IdEstablecimiento == modelo.IdEstablecimiento)) return "Verifique que el punto de venta sea el correcto.";
            if (modelo.IdFormaPago == null || !_context.FormaPagos.Any(c => c.Activo && c.IdFormaPago == modelo.IdFormaPago)) return "Verifique que la forma de pago sea correcta.";
            // Quantity must be positive, price non-negative and the discount a percentage from 0
            // to 100.
            if (items.Any(c => c.Cantidad <= 0 || c.Precio < 0 || c.Descuento < 0 || c.Descuento > 100)) return "Verifique la cantidad, el precio y el descuento de cada item.";
            if (items.Any(c => !productos.ContainsKey(c.IdProducto))) return "Escoja productos de la empresa.";
            // Each line is computed by DocumentosElectronicosClient.Linea from its amounts and the
            // product's tax, keeping item order.
            lineas = items.Select(c => (productos[c.IdProducto], DocumentosElectronicosClient.Linea(c.Cantidad, c.Precio, c.Descuento, productos[c.IdProducto].Impuesto))).ToList();
            return null;
        }

        /// <summary>Los totales por tarifa en la cabecera y las líneas nuevas.</summary>
        private void Guardar(DocumentoCabeceraLiquidacion cabecera, List<(Producto Producto, ItemDocumentCabeceraModel Linea)> lineas)
        {
            // Totals are grouped by the tax of each line's product.
            var t = DocumentosElectronicosClient.Totalizar(lineas.Select(c => (c.Producto.Impuesto, c.Linea)).ToList());
            cabecera.ComprobantevSubtotal0 = t.ComprobantevSubtotal0;
            cabecera.ComprobantevSubtotal12 = t.ComprobantevSubtotal12;
            cabecera.ComprobantevSubtotalNoIva = t.ComprobantevSubtotalNoIva;
            cabecera.ComprobantevSubtotalExcento = t.ComprobantevSubtotalExcento;
            // The untaxed subtotal is stored in ComprobantevSubSinImpuesto, which
            // GetDatosDocumentElectronico and Fila read back as ComprobantevSubtotal.
            cabecera.ComprobantevSubSinImpuesto = t.ComprobantevSubtotal;
            cabecera.ComprobantevIvatotal = t.ComprobantevIvatotal;
            cabecera.ComprobantevDescuentoTotal = t.ComprobantevDescuentoTotal;
            cabecera.ComprobantevTotal = t.ComprobantevTotal;
            // This save runs before the lines are added so that a new header gets its database id,
            // which each line references.
            _context.SaveChanges();
            foreach (var c in lineas)
            {
                _context.DocumentoDetalleLiquidaciones.Add(new DocumentoDetalleLiquidacion
                {
                    Activo = true, IdDocumentoCabeceraLiquidacion = cabecera.IdDocumentoCabeceraLiquidacion, IdProducto = c.Producto.IdProducto, IdUnidadMedida = c.Producto.IdUnidadMedida,
                    Cantidad = c.Linea.Cantidad, Precio = c.Linea.Precio, Descuento = c.Linea.Descuento, Total = c.Linea.Total, FechaCreacion = DateTime.Now
                });
            }
            _context.SaveChanges();
        }

        /// <summary>
        /// A null DocFirmado is not an error, while a signed but unauthorized document is. For
        /// example, DocFirmado true with DocAutorizado null counts as an error.
        /// </summary>
        private static bool Errado(DocumentoLiquidacionListaModel c) => c.DocAnulado != true && (c.DocFirmado == false || (c.DocFirmado == true && c.DocAutorizado != true));

        /// <summary>
        /// Persona and FormaPago must already be loaded, as they are by the Include in
        /// ListarDocumentosElectronicos. A missing payment form shows as an empty name.
        /// </summary>
        private static DocumentoLiquidacionListaModel Fila(DocumentoCabeceraLiquidacion c) => new DocumentoLiquidacionListaModel
        {
            IdDocumentoCabeceraLiquidacion = c.IdDocumentoCabeceraLiquidacion, Secuencial = c.Secuencial, ClaveAccesoXML = c.ClaveAccesoXML, NombrePersona = c.Persona?.RazonSocial,
            CorreoPersona = c.Persona?.Correo, FechaEmision = c.FechaEmision, NombreTipoDocumento = "Liquidación de compra", Descripcion = c.Descripcion, DiasCredito = 0,
            NombreFormaPago = c.FormaPago?.Nombre ?? "", ComprobantevSubtotal0 = c.ComprobantevSubtotal0, ComprobantevIvatotal = c.ComprobantevIvatotal,
            ComprobantevSubtotal = c.ComprobantevSubSinImpuesto ?? 0, TotalDescuento = c.ComprobantevDescuentoTotal, ComprobantevTotal = c.ComprobantevTotal,
            DocFirmado = c.DocFirmado, DocAutorizado = c.DocAutorizado, DocEnviar = c.DocEnviar, DocAnulado = c.DocAnulado, DocCobrado = c.DocCobrado, pathDocFirmado = c.pathDocFirmado
        };
    }
}
