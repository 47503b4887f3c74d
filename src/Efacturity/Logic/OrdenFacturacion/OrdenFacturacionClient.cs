/*
 * Lists and counts documents created from uploaded billing orders that concern the user's company,
 * either as the company that loaded them or as the one receiving them. ListarOrdenesPorEmpresa
 * queries DocumentoCabecera, maps each row to DocumentoElectronicoModel in memory, then filters it
 * by status. GetConteoDocumentos and GetListaCaducados apply the same predicates to a list already
 * loaded. ListarOrdenesFacturasPorEmpresa reuses the list with the "emitidos" status, and expiry
 * is judged against the date of each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Efacturity.Logic.General;
using Efacturity.Models;

namespace Efacturity.Logic.OrdenFacturacion
{
    /// <summary>
    /// Los documentos que crean las órdenes de facturación cargadas desde Excel: los ve la empresa que cargó la orden y
    /// la empresa que los recibe (la que les da su número y los envía al SRI).
    /// </summary>
    public class OrdenFacturacionClient : ClienteBase
    {
        /// <summary>
        /// Documentos de órdenes de la empresa emitidos entre las fechas. Estado (o la pestaña): "pendientes" (sin número),
        /// "emitidos" (con número), "noenviados", "enviados", "anulados", "caducados".
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> ListarOrdenesPorEmpresa(DateTime? desde, DateTime? hasta, string estado, string tab, string codigo, long? IdTipoDocumento, long? IdPersona)
        {
            long IdEmpresa = GetIdEmpresa();
            // Open bounds cover the whole calendar: no desde starts at DateTime.MinValue, and no
            // hasta uses MaxValue minus one day so that adding a day for the exclusive end does
            // not overflow. With hasta 5 March, the range ends before 6 March 00:00.
            DateTime inicio = (desde ?? DateTime.MinValue).Date, fin = (hasta ?? DateTime.MaxValue.AddDays(-1)).Date.AddDays(1);
            var consulta = _context.DocumentoCabecera.Where(c => c.Activo && c.EsOrdenFacturacionCargada == true && (c.IdEmpresa == IdEmpresa || c.IdEmpresaReceptora == IdEmpresa)
                && c.FechaEmision >= inicio && c.FechaEmision < fin);
            if (IdTipoDocumento > 0) consulta = consulta.Where(c => c.IdTipoDocumento == IdTipoDocumento);
            if (IdPersona > 0) consulta = consulta.Where(c => c.IdPersona == IdPersona);
            if (!string.IsNullOrEmpty(codigo)) consulta = consulta.Where(c => c.Secuencial == codigo);
            var hoy = DateTime.Now.Date;
            // Rows are materialized first so the mapping runs in memory. FechaVencimiento falls
            // back to FechaEmision and feeds the expiry check. TipoDocumento is always the text
            // "Factura", whatever IdTipoDocumento holds.
            var lista = consulta.OrderByDescending(c => c.IdDocumentoCabecera).ToList().Select(c => new DocumentoElectronicoModel
            {
                IdDocumentoCabecera = c.IdDocumentoCabecera, IdEmpresa = c.IdEmpresa, IdEmpresaReceptora = c.IdEmpresaReceptora, IdEmpresaXUsuario = IdEmpresa,
                IdTipoDocumento = c.IdTipoDocumento, IdPersona = c.IdPersona, IdEstablecimiento = c.IdEstablecimiento, IdPuntoVenta = c.IdPuntoVenta, IdFormaPago = c.IdFormaPago,
                Secuencial = c.Secuencial, FechaEmision = c.FechaEmision, FechaVencimiento = c.FechaVencimiento ?? c.FechaEmision, DiasCredito = c.DiasCredito, Descripcion = c.Descripcion,
                DocEnviar = c.DocEnviar, DocFirmado = c.DocFirmado, DocAutorizado = c.DocAutorizado, DocAnulado = c.DocAnulado, EsOrdenFacturacionCargada = true,
                NombrePersona = c.Persona?.RazonSocial, RUC = c.Persona?.Ruc, NombreEmpresa = c.Empresa?.RazonSocial, NombreEmpresaReceptora = c.EmpresaReceptora?.RazonSocial,
                NombreFormaPago = c.FormaPago?.Nombre, TipoDocumento = "Factura",
                ComprobantevSubtotal = c.ComprobantevSubtotal, ComprobantevSubtotal0 = c.ComprobantevSubtotal0, ComprobantevSubtotal12 = c.ComprobantevSubtotal12,
                ComprobantevIvatotal = c.ComprobantevIvatotal, ComprobantevIvatotal8 = c.ComprobantevIvatotalIva8 ?? 0, TotalDescuento = c.ComprobantevDescuentoTotal, ComprobantevTotal = c.ComprobantevTotal
            }).ToList();
            // estado takes precedence over tab. With both null the switch value is null and the
            // default returns every row.
            switch ((string.IsNullOrEmpty(estado) ? tab : estado)?.ToLower())
            {
                // pendientes and emitidos split by whether a number was assigned; noenviados and
                // enviados split by DocEnviar, with null counting as not sent. So each document
                // falls in one tab of each pair.
                case "pendientes": return lista.Where(c => string.IsNullOrEmpty(c.Secuencial)).ToList();
                case "emitidos": return lista.Where(c => !string.IsNullOrEmpty(c.Secuencial)).ToList();
                case "noenviados": return lista.Where(c => c.DocEnviar != true).ToList();
                case "enviados": return lista.Where(c => c.DocEnviar == true).ToList();
                case "anulados": return lista.Where(c => c.DocAnulado == true).ToList();
                // A document with no number expires once its due date, or its emission date when
                // it has none, is before today; a document due today has not expired.
                case "caducados": return lista.Where(c => Caducado(c, hoy)).ToList();
                default: return lista;
            }
        }

        /// <summary>
        /// Counts reuse the tab predicates. NumDocsCobrados is fixed at zero, and no count is given
        /// for pending documents.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoElectronicoModel> documentos)
        {
            var hoy = DateTime.Now.Date;
            return new DocumentosElectronicosConteoPorGrupoModel
            {
                NumDocsEmitidos = documentos.Count(c => !string.IsNullOrEmpty(c.Secuencial)),
                NumDocsNoEnviados = documentos.Count(c => c.DocEnviar != true),
                NumDocsAnulados = documentos.Count(c => c.DocAnulado == true),
                NumDocsCobrados = 0,
                NumOrdenesCaducadas = documentos.Count(c => Caducado(c, hoy))
            };
        }

        /// <summary>Documentos que pasaron su fecha máxima de facturación sin recibir número.</summary>
        public IEnumerable<DocumentoElectronicoModel> GetListaCaducados(List<DocumentoElectronicoModel> documentos)
        {
            var hoy = DateTime.Now.Date;
            return documentos.Where(c => Caducado(c, hoy)).ToList();
        }

        /// <summary>Las facturas ya numeradas que salieron de órdenes, emitidas o recibidas por la empresa del usuario.</summary>
        public ListarDocumentosViewModel ListarOrdenesFacturasPorEmpresa()
        {
            // No dates are passed, so the full range applies with the emitidos status. The result
            // is then re-sorted by emission date, newest first, instead of by id.
            return new ListarDocumentosViewModel
            {
                Documentos = ListarOrdenesPorEmpresa(null, null, "emitidos", null, null, null, null).OrderByDescending(c => c.FechaEmision).ToList()
            };
        }

        private static bool Caducado(DocumentoElectronicoModel c, DateTime hoy) => string.IsNullOrEmpty(c.Secuencial) && c.FechaVencimiento.Date < hoy;
    }
}
