/*
 * Keeps proformas for the company of the current user: lists them by date range, customer and
 * number, creates them numbered from the company's "Proforma" sequence, loads one with its lines,
 * and edits it. Creation and editing share one path. Validar checks the customer and the items and
 * computes each line through DocumentosElectronicosClient. Totales fills the header's per-tariff
 * totals, the header is saved so it gets its key, and GuardarLineas writes the detail rows.
 * Headers are only looked up among active rows of the user's company, and an edit marks old lines
 * inactive instead of deleting them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgricolaData.Entities;
using Efacturity.Logic.General;
using Efacturity.Models;

namespace Efacturity.Logic.Cotizacion
{
    /// <summary>Proformas de la empresa del usuario: la lista, crearlas con la numeración "Proforma" de la empresa, leerlas y editarlas.</summary>
    public class CotizacionClient : ClienteBase
    {
        /// <summary>Las proformas de la empresa emitidas entre las dos fechas (ambas incluidas), por cliente y número. Las proformas no tienen estado.</summary>
        public IEnumerable<CotizacionModel> ListarDocumentosElectronicos(DateTime? desde, DateTime? hasta, string estado, string tipo, string codigo, long idTipoDocumento, long? idPersona = null)
        {
            // The document type is read only to copy its name into every row; when none is found,
            // NombreTipoDocumento stays null.
            long IdEmpresa = GetIdEmpresa();
            var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.IdTipoDocumento == idTipoDocumento);
            var consulta = _context.ProformaCabeceras.Include("Persona").Where(c => c.Activo && c.IdEmpresa == IdEmpresa);
            if (desde.HasValue)
            {
                // The date is cut to midnight, so a desde with a time of day still includes the
                // whole first day.
                var inicio = desde.Value.Date;
                consulta = consulta.Where(c => c.FechaEmision >= inicio);
            }
            if (hasta.HasValue)
            {
                // The upper bound is exclusive and one day past hasta's date, so every proforma
                // issued at any time on the hasta day is included; a hasta of 15:30 on some day
                // becomes midnight at the start of the following day.
                var fin = hasta.Value.Date.AddDays(1);
                consulta = consulta.Where(c => c.FechaEmision < fin);
            }
            // When idPersona is null the lifted comparison is false, so null and zero both mean
            // all customers.
            if (idPersona > 0)
                consulta = consulta.Where(c => c.IdPersona == idPersona);
            // The code must match the stored Secuencial exactly, leading zeros included.
            if (!string.IsNullOrWhiteSpace(codigo))
                consulta = consulta.Where(c => c.Secuencial == codigo);
            // Newest first, with the key breaking ties on the same date. ToList runs the query
            // before Select because the mapping uses the ?. operator, which an expression tree
            // cannot hold, so the mapping runs in memory.
            return consulta.OrderByDescending(c => c.FechaEmision).ThenByDescending(c => c.IdProformaCabecera).ToList()
                .Select(c => new CotizacionModel
                {
                    IdProformaCabecera = c.IdProformaCabecera, IdEmpresa = c.IdEmpresa, IdTipoDocumento = idTipoDocumento, NombreTipoDocumento = tipoDocumento?.Nombre,
                    Secuencial = c.Secuencial, FechaEmision = c.FechaEmision, FechaVencimiento = c.FechaEmision, DiasCredito = 0, Descripcion = c.Descripcion,
                    IdPersona = c.IdPersona, NombrePersona = c.Persona?.RazonSocial, PorcentajeDescuento = c.PorcentajeDescuento,
                    ComprobantevSubtotal0 = c.ComprobantevSubtotal0, ComprobantevSubtotal12 = c.ComprobantevSubtotal12,
                    ComprobantevSubtotal = c.ComprobantevSubSinImpuesto ?? 0, ComprobantevIvatotal = c.ComprobantevIvatotal,
                    TotalDescuento = c.ComprobantevDescuentoTotal, ComprobantevTotal = c.ComprobantevTotal
                }).ToList();
        }

        /// <summary>Guarda la proforma (cabecera y líneas, con sus totales por tarifa) con el siguiente número de la secuencia "Proforma" de la empresa.</summary>
        public CotizacionModel CrearCotizacion(CotizacionModel modelo)
        {
            // Exitoso stays false on every early return; only the end of the method sets it.
            var respuesta = new CotizacionModel { Exitoso = false };
            var usuario = GetUsuarioEmpresa();
            if (usuario == null) { respuesta.Mensaje = "El usuario no pertenece a una empresa."; return respuesta; }
            long IdEmpresa = usuario.IdEmpresa;
            // The proforma type is found by its Nombre, and the company's numbering row by that
            // type; both must be active.
            var tipoProforma = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma");
            var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdTipoDocumento == tipoProforma.IdTipoDocumento);
            // Validar runs first so its message wins; the missing-sequence message is only set
            // when the input itself passed.
            respuesta.Mensaje = Validar(modelo, IdEmpresa, out var lineas);
            if (respuesta.Mensaje == null && secuencia == null) respuesta.Mensaje = "No hay numeración de proformas para la empresa: regístrela en Numeración de documentos.";
            if (respuesta.Mensaje != null) return respuesta;

            var cabecera = new ProformaCabecera
            {
                Activo = true, IdEmpresa = IdEmpresa, IdPersona = modelo.IdPersona, Descripcion = modelo.Descripcion ?? "", PorcentajeDescuento = modelo.PorcentajeDescuento ?? 0,
                FechaEmision = modelo.FechaEmision == default(DateTime) ? DateTime.Now : modelo.FechaEmision,
                Secuencial = secuencia.SecuenciaDocumento.ToString().PadLeft(secuencia.CantidadCaracteres > 0 ? secuencia.CantidadCaracteres : 9, '0'),
                FechaCreacion = DateTime.Now, UsuarioCreacion = System.Web.HttpContext.Current?.User?.Identity?.Name
            };
            // Totals are set on the header before the save, so the header row is stored complete.
            Totales(cabecera, lineas, IdEmpresa);
            // The sequence row is tracked, so this increment is saved by the same SaveChanges as
            // the header and the next proforma takes the following number.
            secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
            _context.ProformaCabeceras.Add(cabecera);
            // Saving here fills cabecera.IdProformaCabecera, which GuardarLineas copies into every
            // detail row; the lines themselves are written by a second SaveChanges inside that
            // method.
            _context.SaveChanges();
            GuardarLineas(cabecera, lineas);

            respuesta.Exitoso = true;
            respuesta.IdProformaCabecera = cabecera.IdProformaCabecera;
            respuesta.Secuencial = cabecera.Secuencial;
            respuesta.Mensaje = "Se registro correctamente la proforma";
            return respuesta;
        }

        /// <summary>Guarda los cambios de una proforma de la empresa: cabecera, líneas (las anteriores se dan de baja) y totales.</summary>
        public CotizacionModel EditarDocumento(CotizacionModel modelo)
        {
            // The response carries the requested id even when the edit fails.
            var respuesta = new CotizacionModel { Exitoso = false, IdProformaCabecera = modelo.IdProformaCabecera };
            long IdEmpresa = GetIdEmpresa();
            var cabecera = _context.ProformaCabeceras.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdProformaCabecera == modelo.IdProformaCabecera);
            // lineas needs a value here because the conditional below skips Validar, and with it
            // the out assignment, when the header is not found; an inactive proforma or one of
            // another company counts as not found.
            var lineas = new List<(ItemCotizacionCabeceraModel Item, Producto Producto, DocumentoElectronicoSubtotalesRespuesta Linea)>();
            respuesta.Mensaje = cabecera == null ? "La proforma no existe." : Validar(modelo, IdEmpresa, out lineas);
            if (respuesta.Mensaje != null) return respuesta;

            cabecera.IdPersona = modelo.IdPersona;
            cabecera.Descripcion = modelo.Descripcion ?? "";
            cabecera.PorcentajeDescuento = modelo.PorcentajeDescuento ?? 0;
            // A default date in the model keeps the stored issue date.
            if (modelo.FechaEmision != default(DateTime)) cabecera.FechaEmision = modelo.FechaEmision;
            cabecera.FechaModificacion = DateTime.Now;
            cabecera.UsuarioModificacion = System.Web.HttpContext.Current?.User?.Identity?.Name;
            // Totals are recalculated from the new lines and replace the stored ones.
            Totales(cabecera, lineas, IdEmpresa);
            // Earlier lines are not deleted: they are marked inactive with the time and the
            // editing user, so readers that filter on Activo see only the new set.
            foreach (var anterior in _context.ProformaDetalles.Where(c => c.Activo && c.IdProformaCabecera == cabecera.IdProformaCabecera).ToList())
            {
                anterior.Activo = false;
                anterior.FechaEliminacion = DateTime.Now;
                anterior.UsuarioEliminacion = cabecera.UsuarioModificacion;
            }
            // This save stores the header changes and the deactivations before GuardarLineas adds
            // and saves the new lines.
            _context.SaveChanges();
            GuardarLineas(cabecera, lineas);

            respuesta.Exitoso = true;
            respuesta.Mensaje = "Cambios guardados exitosamente";
            return respuesta;
        }

        /// <summary>Cabecera, líneas y totales de una proforma de la empresa (para revisarla, editarla o copiarla en una factura); null si no existe.</summary>
        public CotizacionModel GetDatosProforma(long IdProformaCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            // Filtering by IdEmpresa makes an id that belongs to another company return null, like
            // a missing one.
            var proforma = _context.ProformaCabeceras.Include("Persona").FirstOrDefault(c => c.Activo && c.IdProformaCabecera == IdProformaCabecera && c.IdEmpresa == IdEmpresa);
            if (proforma == null) return null;
            var tipoProforma = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Proforma");
            // Find may give null; NumeroDecimales then falls back to 2.
            var empresa = _context.Empresas.Find(IdEmpresa);
            var modelo = new CotizacionModel
            {
                IdProformaCabecera = proforma.IdProformaCabecera, IdEmpresa = proforma.IdEmpresa, IdTipoDocumento = tipoProforma?.IdTipoDocumento ?? 0, NombreTipoDocumento = tipoProforma?.Nombre,
                Secuencial = proforma.Secuencial, FechaEmision = proforma.FechaEmision, FechaVencimiento = proforma.FechaEmision, DiasCredito = 0,
                PorcentajeDescuento = proforma.PorcentajeDescuento, NumeroDecimales = empresa?.NumDecimales ?? 2,
                Descripcion = proforma.Descripcion, IdPersona = proforma.IdPersona, NombrePersona = proforma.Persona?.RazonSocial,
                ComprobantevSubtotal = proforma.ComprobantevSubSinImpuesto ?? 0,
                ComprobantevSubtotal0 = proforma.ComprobantevSubtotal0, ComprobantevSubtotal12 = proforma.ComprobantevSubtotal12,
                ComprobantevIvatotal = proforma.ComprobantevIvatotal, TotalDescuento = proforma.ComprobantevDescuentoTotal, ComprobantevTotal = proforma.ComprobantevTotal,
                TieneComprobantevSubtotalIva5 = proforma.ComprobantevSubtotal5 > 0
            };
            // Only active lines are read, so lines replaced by an edit are left out; each line's
            // Producto and its Impuesto are loaded with it.
            foreach (var d in _context.ProformaDetalles.Include("Producto.Impuesto").Where(c => c.Activo && c.IdProformaCabecera == IdProformaCabecera).ToList())
            {
                // The discount amount is what the line lost from quantity times price: 3 units at
                // 10.00 with SubTotal 27.00 give 3.00.
                decimal valorDescuento = d.Cantidad * d.Precio - d.SubTotal;
                // Ivatotal is derived the same way, as the difference between the stored Total and
                // SubTotal.
                modelo.Items.Add(new ItemCotizacionCabeceraModel
                {
                    IdProducto = d.IdProducto ?? 0, NombreProducto = d.Producto?.Nombre, Descripcion = d.Producto?.Nombre, Cantidad = d.Cantidad, Precio = d.Precio, Descuento = d.Descuento,
                    ValorDescuento = valorDescuento, PrecioManual = d.Producto?.PrecioManual, TienePrecioManual = d.Producto?.PrecioManual == true,
                    Ivatotal = d.Total - d.SubTotal, Total = d.Total
                });
            }
            return modelo;
        }

        /// <summary>El cliente y las líneas (productos de la empresa, cantidad, precio, descuento en %); las líneas con su cálculo. Null si todo está bien.</summary>
        private string Validar(CotizacionModel modelo, long IdEmpresa, out List<(ItemCotizacionCabeceraModel Item, Producto Producto, DocumentoElectronicoSubtotalesRespuesta Linea)> lineas)
        {
            // lineas is assigned before any return, so callers get an empty list whenever a
            // message is returned.
            lineas = new List<(ItemCotizacionCabeceraModel, Producto, DocumentoElectronicoSubtotalesRespuesta)>();
            // Null rows and rows without a product are dropped before counting, so a list of only
            // blank rows fails the first check.
            var items = (modelo.Items ?? new List<ItemCotizacionCabeceraModel>()).Where(c => c != null && c.IdProducto > 0).ToList();
            if (items.Count == 0) return "La proforma debe tener al menos un item agregado.";
            // The customer must be an active person of the same company.
            if (!_context.Personas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdPersona == modelo.IdPersona)) return "Verifique que la persona sea la correcta.";
            // Quantity must be positive, price may be zero, and the discount is a percentage from
            // 0 to 100.
            if (items.Any(c => c.Cantidad <= 0 || c.Precio < 0 || c.Descuento < 0 || c.Descuento > 100)) return "Verifique la cantidad, el precio y el descuento de cada item.";
            var ids = items.Select(c => c.IdProducto).ToList();
            // One query loads every active product of the company named by the items; repeated
            // item ids share one dictionary entry, and each repeated item still becomes its own
            // line.
            var productos = _context.Productos.Where(c => c.Activo && c.IdEmpresa == IdEmpresa && ids.Contains(c.IdProducto)).ToDictionary(c => c.IdProducto);
            // Any item whose product was not loaded, because it is inactive or belongs to another
            // company, rejects the whole proforma.
            if (items.Any(c => !productos.ContainsKey(c.IdProducto))) return "Escoja productos de la empresa.";
            var calculo = new DocumentosElectronicosClient();
            // Each line's subtotal and total come from CalcularSubtotalProducto with the item's
            // own quantity, price and discount; GuardarLineas stores these values.
            foreach (var item in items)
                lineas.Add((item, productos[item.IdProducto], calculo.CalcularSubtotalProducto(new DocumentoElectronicoSubtotalesPeticion { IdProducto = item.IdProducto, Cantidad = item.Cantidad, Precio = item.Precio, Descuento = item.Descuento }, IdEmpresa)));
            return null;
        }

        /// <summary>Los totales por tarifa de IVA, con las mismas reglas que la factura.</summary>
        private void Totales(ProformaCabecera cabecera, List<(ItemCotizacionCabeceraModel Item, Producto Producto, DocumentoElectronicoSubtotalesRespuesta Linea)> lineas, long IdEmpresa)
        {
            // The header totals are computed again by CalcularTotalesItems from the items' inputs
            // rather than summed from the per-line results; its ComprobantevSubtotal is stored as
            // ComprobantevSubSinImpuesto.
            var totales = new DocumentosElectronicosClient().CalcularTotalesItems(lineas.Select(c => new ItemDocumentCabeceraModel { IdProducto = c.Item.IdProducto, Cantidad = c.Item.Cantidad, Precio = c.Item.Precio, Descuento = c.Item.Descuento }).ToList(), IdEmpresa);
            cabecera.ComprobantevSubtotal0 = totales.ComprobantevSubtotal0;
            cabecera.ComprobantevSubtotal12 = totales.ComprobantevSubtotal12;
            cabecera.ComprobantevSubtotal5 = totales.ComprobantevSubtotal5;
            cabecera.ComprobantevIvatotal5 = totales.ComprobantevIvatotal5;
            cabecera.ComprobantevSubtotalNoIva = totales.ComprobantevSubtotalNoIva;
            cabecera.ComprobantevSubtotalExcento = totales.ComprobantevSubtotalExcento;
            cabecera.ComprobantevSubSinImpuesto = totales.ComprobantevSubtotal;
            cabecera.ComprobantevIvatotal = totales.ComprobantevIvatotal;
            cabecera.ComprobantevDescuentoTotal = totales.ComprobantevDescuentoTotal;
            cabecera.ComprobantevTotal = totales.ComprobantevTotal;
        }

        /// <summary>
        /// Adds one active detail row per validated line, linked to the saved header by its key,
        /// and saves them. The unit of measure comes from the product, and SubTotal and Total come
        /// from the calculation made in Validar. The recorded creator is the header's
        /// UsuarioCreacion when set, otherwise its UsuarioModificacion, so lines added during an
        /// edit carry the original creator's name when the header has one.
        /// </summary>
        private void GuardarLineas(ProformaCabecera cabecera, List<(ItemCotizacionCabeceraModel Item, Producto Producto, DocumentoElectronicoSubtotalesRespuesta Linea)> lineas)
        {
            foreach (var c in lineas)
            {
                _context.ProformaDetalles.Add(new ProformaDetalle
                {
                    Activo = true, IdProformaCabecera = cabecera.IdProformaCabecera, IdProducto = c.Producto.IdProducto, IdUnidadMedida = c.Producto.IdUnidadMedida,
                    Cantidad = c.Item.Cantidad, Precio = c.Item.Precio, Descuento = c.Item.Descuento, SubTotal = c.Linea.Subtotal, Total = c.Linea.Total,
                    FechaCreacion = DateTime.Now, UsuarioCreacion = cabecera.UsuarioCreacion ?? cabecera.UsuarioModificacion
                });
            }
            _context.SaveChanges();
        }
    }
}
