/*
 * Quote header for a company and a person. It holds a sequence, description, issue date, an
 * optional discount percentage, and totals split across several subtotal and IVA buckets.
 * ProformaDetalle rows reference it by IdProformaCabecera.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ProformaCabecera : CrudAuditoria
    {
        [Key]
        public long IdProformaCabecera { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        /// <summary>
        /// Ivatotal5 and Subtotal5 are required decimals defaulting to 0, and DocumentoCabecera has
        /// no counterpart fields.
        /// </summary>
        public decimal ComprobantevIvatotal5 { get; set; }
        public decimal? ComprobantevSubSinImpuesto { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevSubtotal5 { get; set; }
        public decimal? ComprobantevSubtotalExcento { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public DateTime FechaEmision { get; set; }
        public long? IdEmpresa { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public string Secuencial { get; set; }
        public long IdPersona { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
