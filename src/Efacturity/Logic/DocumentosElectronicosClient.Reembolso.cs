/*
 * Creates, edits, loads, lists and prints reimbursement invoices for the user's company. Each
 * invoice has product lines and a list of expense receipts, and every reader rebuilds the totals
 * from the active lines through TotalesReembolso. Creation and editing both run
 * ValidarNuevaFactura and then ValidarComprobantes before writing, and then
 * GuardarLineasYComprobantes and GuardarInformacionAdicional add the new rows. An edit first marks
 * the old lines, receipts and additional fields inactive. Only creation takes the next number, and
 * it does all its writes inside one database transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AgricolaData.Entities;
using Efacturity.Models;

namespace Efacturity.Logic
{
    /// <summary>
    /// Facturas de reembolso de la empresa del usuario: una factura (con la numeración de las facturas) más los comprobantes de
    /// gasto que reembolsa, cada uno con su base imponible y el IVA de su tarifa.
    /// </summary>
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// Creates a reimbursement invoice for the given user, or for the current one when
        /// IdUsuario is null; the company is taken from the first active UsuariosxEmpresas row
        /// found for that user. Any validation message returns before anything is written, and the
        /// uncommitted transaction is disposed on that return.
        /// </summary>
        public DocumentoElectronicoModel CrearDocumentoReembolso(DocumentoElectronicoFacturadorModel modelo, long? IdUsuario = null)
        {
            long idUsuario = IdUsuario ?? GetIdUsuario();
            var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario);
            var respuesta = new DocumentoElectronicoModel { Exitoso = false };
            if (usuario == null) { respuesta.Mensaje = "El usuario no pertenece a una empresa."; return respuesta; }
            long IdEmpresa = usuario.IdEmpresa;
            // Blank rows and rows without a product are ignored before validation.
            var items = (modelo.Items ?? new List<ItemDocumentCabeceraModel>()).Where(c => c != null && c.IdProducto > 0).ToList();
            using var transaccion = _context.Database.BeginTransaction(); // el número se lee y se incrementa sin que otro documento lo tome a la vez
            // The customer, establishment, point of sale, document type, numbering row and product
            // dictionary come back from ValidarNuevaFactura, which reports problems through
            // respuesta.
            var (persona, establecimiento, puntoVenta, tipoDocumento, secuencia, productos) = ValidarNuevaFactura(modelo, IdEmpresa, items, respuesta);
            // The receipt check only runs when ValidarNuevaFactura left no message, so the first
            // problem found is the one returned.
            respuesta.Mensaje = respuesta.Mensaje ?? ValidarComprobantes(modelo.Items2);
            if (respuesta.Mensaje != null) return respuesta;

            var cabecera = new DocumentoFacturaReembolsoCabecera
            {
                Activo = true, IdEmpresa = IdEmpresa, IdUsuario = idUsuario, IdTipoDocumento = tipoDocumento.IdTipoDocumento, IdPersona = persona.IdPersona,
                IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdFormaPago = modelo.IdFormaPago,
                Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9"),
                FechaEmision = modelo.FechaEmision == default(DateTime) ? DateTime.Now : modelo.FechaEmision, DiasCredito = modelo.DiasCredito,
                FechaCreacion = DateTime.Now, UsuarioCreacion = System.Web.HttpContext.Current?.User?.Identity?.Name
            };
            // The increment happens inside the transaction and is saved with the header, so a
            // rollback undoes it too.
            secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
            _context.DocumentoFacturaReembolsoCabeceras.Add(cabecera);
            // The first save gives the header its key, which the lines, receipts and additional
            // information need.
            _context.SaveChanges();
            GuardarLineasYComprobantes(cabecera, items, productos, modelo.Items2);
            GuardarInformacionAdicional(modelo, IdEmpresa, tipoDocumento.IdTipoDocumento, cabecera.IdDocumentoFacturaReembolsoCabecera);
            // The second save writes the lines, receipts and additional information; the Commit
            // then makes the number and all the rows permanent together.
            _context.SaveChanges();
            transaccion.Commit();

            respuesta.Exitoso = true;
            respuesta.IdDocumentoCabecera = cabecera.IdDocumentoFacturaReembolsoCabecera;
            respuesta.Secuencial = cabecera.Secuencial;
            respuesta.Mensaje = "Se registro correctamente el Documento";
            return respuesta;
        }

        /// <summary>Guarda los cambios de una factura de reembolso que no está autorizada ni anulada; sus líneas, comprobantes e información adicional se reemplazan.</summary>
        public DocumentoElectronicoModel EditarDocumentoReembolso(DocumentoElectronicoFacturadorModel modelo)
        {
            // IdDocumentoCabecera is returned in the response on both success and failure.
            var respuesta = new DocumentoElectronicoModel { Exitoso = false, IdDocumentoCabecera = modelo.IdDocumentoCabecera };
            long IdEmpresa = GetIdEmpresa();
            var documento = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdDocumentoFacturaReembolsoCabecera == modelo.IdDocumentoCabecera);
            if (documento == null) { respuesta.Mensaje = "No existe el documento."; return respuesta; }
            // DocAutorizado and DocAnulado are nullable, so only an explicit true blocks the edit.
            if (documento.DocAutorizado == true) { respuesta.Mensaje = "No se puede editar documentos ya autorizados."; return respuesta; }
            if (documento.DocAnulado == true) { respuesta.Mensaje = "No se puede editar un documento anulado."; return respuesta; }
            // El número no cambia: se valida con el establecimiento y el punto de venta del documento.
            modelo.IdEstablecimiento = documento.IdEstablecimiento;
            modelo.IdPuntoVenta = documento.IdPuntoVenta;
            var items = (modelo.Items ?? new List<ItemDocumentCabeceraModel>()).Where(c => c != null && c.IdProducto > 0).ToList();
            // The validation is the same as for a new invoice; the numbering row it returns is
            // discarded, so editing never takes a new number.
            var (persona, _, _, tipoDocumento, _, productos) = ValidarNuevaFactura(modelo, IdEmpresa, items, respuesta);
            respuesta.Mensaje = respuesta.Mensaje ?? ValidarComprobantes(modelo.Items2);
            if (respuesta.Mensaje != null) return respuesta;

            string usuario = System.Web.HttpContext.Current?.User?.Identity?.Name;
            documento.IdPersona = persona.IdPersona;
            documento.IdFormaPago = modelo.IdFormaPago;
            if (modelo.FechaEmision != default(DateTime)) documento.FechaEmision = modelo.FechaEmision;
            documento.DiasCredito = modelo.DiasCredito;
            documento.FechaModificacion = DateTime.Now;
            documento.UsuarioModificacion = usuario;
            long id = documento.IdDocumentoFacturaReembolsoCabecera;
            // The old lines, receipts and additional-information row are marked inactive in one
            // pass through their common CrudAuditoria base; Concat<CrudAuditoria> widens the first
            // list so the others can be appended. The additional information is matched by the
            // validated document type as well as by the id.
            foreach (CrudAuditoria anterior in _context.DocumentoFacturaReembolsoDetalles.Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == id).ToList()
                .Concat<CrudAuditoria>(_context.DocumentoFacturaReembolsoComprobantes.Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == id).ToList())
                .Concat(_context.CabeceraCamposInformacionAdicionals.Where(c => c.Activo && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento && c.IdCabecera == id).ToList()))
            {
                anterior.Activo = false;
                anterior.FechaEliminacion = DateTime.Now;
                anterior.UsuarioEliminacion = usuario;
            }
            GuardarLineasYComprobantes(documento, items, productos, modelo.Items2);
            GuardarInformacionAdicional(modelo, IdEmpresa, tipoDocumento.IdTipoDocumento, id);
            // One save writes the header changes, the deactivations and the new rows together.
            _context.SaveChanges();
            respuesta.Exitoso = true;
            respuesta.Mensaje = "Cambios guardados exitosamente";
            return respuesta;
        }

        /// <summary>La factura de reembolso de la empresa del usuario con sus líneas, comprobantes e información adicional; null si no existe o ya está autorizada.</summary>
        public DocumentoElectronicoFacturadorModel GetDatosReembolsoDocumentElectronico(long IdDocumentoFacturaReembolsoCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            var documento = _context.DocumentoFacturaReembolsoCabeceras.Include("Persona").Include("FormaPago")
                .FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera);
            // An authorized invoice is treated like a missing one, so it cannot be loaded for
            // editing.
            if (documento == null || documento.DocAutorizado == true) return null;
            // The lines are read once and used both for the totals in MapearReembolso and for the
            // item list.
            var lineas = LineasReembolso(new List<long> { IdDocumentoFacturaReembolsoCabecera });
            var modelo = MapearReembolso(documento, lineas);
            // NumDecimales is nullable; a company with no value, or no matching row, gives 2.
            modelo.NumeroDecimales = _context.Empresas.Where(c => c.IdEmpresa == IdEmpresa).Select(c => c.NumDecimales).FirstOrDefault() ?? 2;
            // Each stored line is reshaped by ComoDetalle and then by Item before it joins the
            // model's items.
            modelo.Items.AddRange(lineas.Select(ComoDetalle).Select(Item));
            // Receipts are mapped back into the same input fields that ValidarComprobantes and
            // GuardarLineasYComprobantes read: IdTipoDocumentoObjetoRetencion holds the receipt's
            // document type and IdCodigoRetencion its VAT tariff. CodigoRetencion shows the
            // tariff's code and name separated by a space.
            modelo.Items2 = ComprobantesReembolso(IdDocumentoFacturaReembolsoCabecera).Select(c => new ItemDocumentoDetalleRetencionModel
            {
                IdTipoDocumentoObjetoRetencion = c.IdTipoDocumento, NombreTipoDocumento = c.TipoDocumento?.Nombre,
                IdTipoIdentificacion = c.IdTipoIdentificacion, IdTipoTipoPersona = c.IdTipoPersona, IdentificacionProveedor = c.IdentificacionProveedor, NumComprobante = c.NumComprobante,
                NumeroAutorizacion = c.NumeroAutorizacion, FechaEmision = c.FechaEmision, IdCodigoRetencion = c.IdImpuesto, CodigoRetencion = c.Impuesto?.Codigo + " " + c.Impuesto?.Nombre,
                BaseImponible = c.BaseImponible, ValorImpuesto = c.ValorImpuesto
            }).ToList();
            var contenidos = _context.CabeceraCamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdCabecera == documento.IdDocumentoFacturaReembolsoCabecera && c.IdTipoDocumento == documento.IdTipoDocumento);
            // Fields 1 to 10 are copied by name through reflection, from
            // ContenidoInformacionAdicional_n to InformacionAdicional_n; with no active row the
            // loop does not run and the fields keep their defaults. Both types must keep all ten
            // properties under these names, or GetProperty returns null and the copy throws.
            for (int i = 1; contenidos != null && i <= 10; i++)
                typeof(DocumentoElectronicoModel).GetProperty("InformacionAdicional_" + i).SetValue(modelo, typeof(CabeceraCamposInformacionAdicional).GetProperty("ContenidoInformacionAdicional_" + i).GetValue(contenidos));
            return modelo;
        }

        /// <summary>Facturas de reembolso de la empresa del usuario emitidas entre las fechas, con los mismos filtros y pestañas que las facturas.</summary>
        public IEnumerable<DocumentoElectronicoModel> ListarDocumentosReembolsoElectronicos(DateTime? desde, DateTime? hasta, string estado, string tab, string codigo, long? IdTipoDocumento, long? IdPersona, long? IdFormaPago)
        {
            long IdEmpresa = GetIdEmpresa();
            // A missing desde becomes DateTime.MinValue and a missing hasta becomes the day before
            // DateTime.MaxValue, so adding one day cannot overflow; fin is exclusive and one day
            // after hasta's date, so the whole last day is included.
            DateTime inicio = (desde ?? DateTime.MinValue).Date, fin = (hasta ?? DateTime.MaxValue.AddDays(-1)).Date.AddDays(1);
            var consulta = _context.DocumentoFacturaReembolsoCabeceras.Include("Persona").Include("FormaPago")
                .Where(c => c.Activo && c.IdEmpresa == IdEmpresa && c.FechaEmision >= inicio && c.FechaEmision < fin);
            // For these nullable filters a null compares as false, so null and zero both leave the
            // filter off.
            if (IdTipoDocumento > 0) consulta = consulta.Where(c => c.IdTipoDocumento == IdTipoDocumento);
            if (IdPersona > 0) consulta = consulta.Where(c => c.IdPersona == IdPersona);
            if (IdFormaPago > 0) consulta = consulta.Where(c => c.IdFormaPago == IdFormaPago);
            // The code must match the whole stored Secuencial, such as 001-002-000000057.
            if (!string.IsNullOrEmpty(codigo)) consulta = consulta.Where(c => c.Secuencial == codigo);
            var documentos = consulta.OrderByDescending(c => c.FechaEmision).ThenByDescending(c => c.IdDocumentoFacturaReembolsoCabecera).ToList();
            // All lines of the listed invoices are loaded in one query and split per invoice in
            // memory below.
            var lineas = LineasReembolso(documentos.Select(c => c.IdDocumentoFacturaReembolsoCabecera).ToList());
            var lista = documentos.Select(c => (DocumentoElectronicoModel)MapearReembolso(c, lineas.Where(l => l.IdDocumentoFacturaReembolsoCabecera == c.IdDocumentoFacturaReembolsoCabecera).ToList())).ToList();
            // estado and tab are applied by FiltrarEstado to the mapped list, after the database
            // query.
            return FiltrarEstado(lista, estado, tab);
        }

        /// <summary>El RIDE de la factura de reembolso: el de una factura y una fila por comprobante (tipo, número, base, tarifa, IVA).</summary>
        public void GetDatosReporteDocumentosReembolsoElectronicos(ref ReporteFacturadorDocumentoElectronico reporte, long IdDocumentoFacturaReembolsoCabecera, long IdUsuario)
        {
            // Access is checked against every active company of the given IdUsuario, not of the
            // session user.
            var idEmpresas = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).Select(c => c.IdEmpresa).ToList();
            // First throws when the invoice does not exist or belongs to none of those companies;
            // the nullable IdEmpresa is read with .Value.
            var r = _context.DocumentoFacturaReembolsoCabeceras.Include("Empresa").Include("Persona").Include("FormaPago").Include("Establecimiento")
                .First(c => c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera && idEmpresas.Contains(c.IdEmpresa.Value));
            var lineas = LineasReembolso(new List<long> { IdDocumentoFacturaReembolsoCabecera });
            // An invoice header is built in memory and never added to the context, so the invoice
            // report code can fill the reimbursement's RIDE from it.
            var factura = new DocumentoCabecera
            {
                Empresa = r.Empresa, Persona = r.Persona, FormaPago = r.FormaPago, Establecimiento = r.Establecimiento, IdEmpresa = r.IdEmpresa, IdTipoDocumento = r.IdTipoDocumento,
                IdDocumentoCabecera = r.IdDocumentoFacturaReembolsoCabecera, Secuencial = r.Secuencial, ClaveAccesoXML = r.ClaveAccesoXML, DocAutorizado = r.DocAutorizado,
                FechaAutorizacion = r.FechaAutorizacion, FechaEmision = r.FechaEmision
            };
            // Totals are rebuilt from the lines and copied onto that header before the report is
            // filled.
            Copiar(TotalesReembolso(lineas), factura);
            LlenarReporte(reporte, factura, lineas.Select(ComoDetalle).ToList());
            // Receipts reuse the columns of a detail row: Cantidad takes the document type name,
            // ValorIva0 the receipt number, PrecioUnitario the base, Descuento the tariff name and
            // PorcentajeDescuento the VAT amount. Amounts get two decimals and a dot whatever the
            // culture, so 12.5 becomes 12.50.
            reporte.Comprobantes = ComprobantesReembolso(IdDocumentoFacturaReembolsoCabecera).Select(c => new ReporteDocumentoElectronicoDetalle
            {
                Cantidad = c.TipoDocumento?.Nombre, ValorIva0 = c.NumComprobante, PrecioUnitario = c.BaseImponible.ToString("0.00", CultureInfo.InvariantCulture),
                Descuento = c.Impuesto?.Nombre, PorcentajeDescuento = c.ValorImpuesto.ToString("0.00", CultureInfo.InvariantCulture)
            }).ToList();
        }

        /// <summary>Cada comprobante necesita tipo de documento, identificación del proveedor, número 001-001-000000001, autorización, tarifa de IVA y base mayor que cero.</summary>
        private string ValidarComprobantes(List<ItemDocumentoDetalleRetencionModel> comprobantes)
        {
            // A null list and a list of only null entries both fail with the first message.
            var lista = (comprobantes ?? new List<ItemDocumentoDetalleRetencionModel>()).Where(c => c != null).ToList();
            if (lista.Count == 0) return "Agregue al menos un comprobante de reembolso.";
            // Only active tariffs are accepted here, while GuardarLineasYComprobantes later reads
            // rates from all tariffs.
            var impuestos = _context.Impuestos.Where(c => c.Activo).Select(c => c.IdImpuesto).ToList();
            foreach (var c in lista)
            {
                // Checking stops at the first receipt that fails and returns its message; a
                // document type of zero or less is rejected.
                if (!(c.IdTipoDocumentoObjetoRetencion > 0) || string.IsNullOrWhiteSpace(c.IdentificacionProveedor) || string.IsNullOrWhiteSpace(c.NumeroAutorizacion))
                    return "Cada comprobante de reembolso necesita tipo de documento, identificación del proveedor y número de autorización.";
                // The number needs three, three and nine digits separated by hyphens, so
                // 001-001-000000001 passes and 1-1-1 does not; a null number is tested as empty
                // and fails.
                if (!Regex.IsMatch(c.NumComprobante ?? "", @"^\d{3}-\d{3}-\d{9}$"))
                    return "El número del comprobante de reembolso debe tener la forma 001-001-000000001.";
                // The tariff must be the id of an active tax, and the base must be strictly
                // positive.
                if (!impuestos.Contains(c.IdCodigoRetencion) || c.BaseImponible <= 0)
                    return "Escoja la tarifa de IVA y una base imponible mayor que cero en cada comprobante de reembolso.";
            }
            return null;
        }

        /// <summary>
        /// Adds one active detail row per item and one active receipt row per non-null receipt, all
        /// linked to the header's key, without saving; the callers save. productos must contain
        /// every item's IdProducto, or the indexer throws.
        /// </summary>
        private void GuardarLineasYComprobantes(DocumentoFacturaReembolsoCabecera cabecera, List<ItemDocumentCabeceraModel> items, Dictionary<long, Producto> productos, List<ItemDocumentoDetalleRetencionModel> comprobantes)
        {
            long id = cabecera.IdDocumentoFacturaReembolsoCabecera;
            string usuario = System.Web.HttpContext.Current?.User?.Identity?.Name;
            foreach (var item in items)
            {
                var producto = productos[item.IdProducto];
                // Linea works out the discount amount, subtotal and total from the quantity,
                // price, discount percentage and the product's tax.
                var linea = Linea(item.Cantidad, item.Precio, item.Descuento, producto.Impuesto);
                // The line's text is the item's description, or the product name when that
                // description is blank.
                _context.DocumentoFacturaReembolsoDetalles.Add(new DocumentoFacturaReembolsoDetalle
                {
                    Activo = true, IdDocumentoFacturaReembolsoCabecera = id, IdProducto = producto.IdProducto, IdUnidadMedida = producto.IdUnidadMedida,
                    DetalleDocumento = string.IsNullOrWhiteSpace(item.Descripcion) ? producto.Nombre : item.Descripcion,
                    Cantidad = item.Cantidad, Precio = item.Precio, Descuento = item.Descuento, ValorDescuento = linea.ValorDescuento,
                    SubTotal = linea.Subtotal, Total = linea.Total, FechaCreacion = DateTime.Now, UsuarioCreacion = usuario
                });
            }
            // Rates are read for every tax, active or not, and a null Tarifa counts as 0, giving a
            // VAT of zero.
            var tarifas = _context.Impuestos.ToDictionary(c => c.IdImpuesto, c => c.Tarifa ?? 0);
            foreach (var c in comprobantes.Where(c => c != null))
            {
                // Identification and authorization are trimmed, and a receipt without its own date
                // takes the invoice's issue date. The VAT is the base times the rate over 100,
                // rounded to two decimals with halves away from zero: a base of 10.50 at rate 5
                // gives 0.525, which is stored as 0.53.
                _context.DocumentoFacturaReembolsoComprobantes.Add(new DocumentoFacturaReembolsoComprobante
                {
                    Activo = true, IdDocumentoFacturaReembolsoCabecera = id, IdTipoDocumento = c.IdTipoDocumentoObjetoRetencion, IdTipoIdentificacion = c.IdTipoIdentificacion,
                    IdTipoPersona = c.IdTipoTipoPersona, IdentificacionProveedor = c.IdentificacionProveedor.Trim(), NumComprobante = c.NumComprobante, NumeroAutorizacion = c.NumeroAutorizacion.Trim(),
                    FechaEmision = c.FechaEmision == default(DateTime) ? cabecera.FechaEmision : c.FechaEmision, IdImpuesto = c.IdCodigoRetencion, BaseImponible = c.BaseImponible,
                    ValorImpuesto = Math.Round(c.BaseImponible * tarifas[c.IdCodigoRetencion] / 100m, 2, MidpointRounding.AwayFromZero),
                    FechaCreacion = DateTime.Now, UsuarioCreacion = usuario
                });
            }
        }

        /// <summary>La línea del reembolso con las columnas de una línea de factura, para lo que se comparte con la factura.</summary>
        private static DocumentoDetalle ComoDetalle(DocumentoFacturaReembolsoDetalle l) => new DocumentoDetalle
        {
            IdProducto = l.IdProducto, Producto = l.Producto, DetalleDocumento = l.DetalleDocumento, Cantidad = l.Cantidad, Precio = l.Precio, Descuento = l.Descuento, ValorDescuento = l.ValorDescuento, SubTotal = l.SubTotal, Total = l.Total
        };

        /// <summary>
        /// Returns the active lines of the given invoices with each product's tax loaded, which
        /// TotalesReembolso needs to split the totals by tariff; an empty id list gives an empty
        /// result.
        /// </summary>
        internal List<DocumentoFacturaReembolsoDetalle> LineasReembolso(List<long> ids)
            => _context.DocumentoFacturaReembolsoDetalles.Include("Producto.Impuesto").Where(c => c.Activo && ids.Contains(c.IdDocumentoFacturaReembolsoCabecera)).ToList();

        /// <summary>
        /// Returns the active receipts of one invoice, with their document type and tax loaded for
        /// the names shown in the editor and the report.
        /// </summary>
        internal List<DocumentoFacturaReembolsoComprobante> ComprobantesReembolso(long IdDocumentoFacturaReembolsoCabecera)
            => _context.DocumentoFacturaReembolsoComprobantes.Include("TipoDocumento").Include("Impuesto")
                .Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera).ToList();

        /// <summary>Los totales por tarifa de las líneas (la cabecera del reembolso no los guarda).</summary>
        internal static DocumentoElectronicoTotalesRespuesta TotalesReembolso(List<DocumentoFacturaReembolsoDetalle> lineas)
            => Totalizar(lineas.Select(d => (d.Producto?.Impuesto, new ItemDocumentCabeceraModel { Subtotal = d.SubTotal, ValorDescuento = d.ValorDescuento ?? 0 })).ToList());

        /// <summary>
        /// Maps a header and its lines to the model used for editing and listing. FechaVencimiento
        /// is the issue date plus DiasCredito, with null counting as 0, so a 30-day term falls due
        /// 30 days after issue. TipoDocumento is always the label "Factura de reembolso".
        /// </summary>
        private static DocumentoElectronicoFacturadorModel MapearReembolso(DocumentoFacturaReembolsoCabecera c, List<DocumentoFacturaReembolsoDetalle> lineas)
        {
            var t = TotalesReembolso(lineas);
            return new DocumentoElectronicoFacturadorModel
            {
                IdDocumentoCabecera = c.IdDocumentoFacturaReembolsoCabecera, IdEmpresa = c.IdEmpresa, IdTipoDocumento = c.IdTipoDocumento, IdPersona = c.IdPersona,
                IdEstablecimiento = c.IdEstablecimiento, IdPuntoVenta = c.IdPuntoVenta, IdFormaPago = c.IdFormaPago, Secuencial = c.Secuencial, ClaveAccesoXML = c.ClaveAccesoXML,
                FechaEmision = c.FechaEmision, FechaVencimiento = c.FechaEmision.AddDays(c.DiasCredito ?? 0), DiasCredito = c.DiasCredito, TipoDocumento = "Factura de reembolso",
                DocEnviar = c.DocEnviar, DocFirmado = c.DocFirmado, DocAutorizado = c.DocAutorizado, DocAnulado = c.DocAnulado,
                NombrePersona = c.Persona?.RazonSocial, RUC = c.Persona?.Ruc, NombreFormaPago = c.FormaPago?.Nombre,
                ComprobantevSubtotal = t.ComprobantevSubtotal, ComprobantevSubtotal0 = t.ComprobantevSubtotal0, ComprobantevSubtotal12 = t.ComprobantevSubtotal12,
                ComprobantevSubtotal5 = t.ComprobantevSubtotal5, ComprobantevSubtotal8 = t.ComprobantevSubtotal8, ComprobantevSubtotalNoIva = t.ComprobantevSubtotalNoIva,
                ComprobantevSubtotalExcento = t.ComprobantevSubtotalExcento, ComprobantevIvatotal12 = t.ComprobantevIvatotal12, ComprobantevIvatotal5 = t.ComprobantevIvatotal5,
                ComprobantevIvatotal8 = t.ComprobantevIvatotal8, ComprobantevIvatotal = t.ComprobantevIvatotal, TotalDescuento = t.ComprobantevDescuentoTotal,
                ComprobantevTotal = t.ComprobantevTotal, PorcentajeIvaGeneral = t.PorcentajeIvaGeneral
            };
        }
    }
}
