/*
 * Stores one expense voucher row under a reimbursement invoice header. It holds the supplier
 * identification, voucher and authorization numbers, issue date, one tax with its base and amount,
 * and optional document, identification and person type ids.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    /// <summary>Un comprobante de gasto que reembolsa la factura de reembolso (reembolsoDetalle del XML del SRI).</summary>
    public class DocumentoFacturaReembolsoComprobante : CrudAuditoria
    {
        [Key]
        public long IdDocumentoFacturaReembolsoComprobante { get; set; }
        public long IdDocumentoFacturaReembolsoCabecera { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long? IdTipoPersona { get; set; }
        public string IdentificacionProveedor { get; set; }
        public string NumComprobante { get; set; }
        public string NumeroAutorizacion { get; set; }
        public DateTime FechaEmision { get; set; }
        /// <summary>
        /// IdImpuesto, BaseImponible and ValorImpuesto are required, so each row carries one tax.
        /// ValorImpuesto is stored, not computed from the Impuesto's Tarifa.
        /// </summary>
        public long IdImpuesto { get; set; }
        public decimal BaseImponible { get; set; }
        public decimal ValorImpuesto { get; set; }
        public virtual TipoDocumento TipoDocumento { get; set; }
        public virtual Impuesto Impuesto { get; set; }
    }
}
