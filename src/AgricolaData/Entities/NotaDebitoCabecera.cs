/*
 * Debit note header with totals, stage flags, a signed-file path, an email, and company, payment
 * form and person links. The modified document's sequence, authorization date, reason and value
 * are kept directly in this row. TbrutasXml can reference it by IdNotaDebitoCabecera.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class NotaDebitoCabecera : CrudAuditoria
    {
        [Key]
        public long IdNotaDebitoCabecera { get; set; }
        public string ClaveAccesoXML { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        /// <summary>
        /// Unlike the invoice header, SubtotalExcento and SubtotalNoIva are required here and
        /// default to 0. Subtotal12 is the only nullable subtotal.
        /// </summary>
        public decimal ComprobantevSubtotalExcento { get; set; }
        public decimal ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public bool? DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocFirmado { get; set; }
        /// <summary>
        /// The DocumentoModifica* fields hold plain values with no key to the modified document.
        /// </summary>
        public DateTime? DocumentoModificaFechaAutorizacion { get; set; }
        public string DocumentoModificaRazonModificacion { get; set; }
        public string DocumentoModificaSecuencial { get; set; }
        public decimal? DocumentoModificaValorModificacion { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public string Info2Email { get; set; }
        public string Secuencial { get; set; }
        public string pathDocFirmado { get; set; }
        public long? IdFormaPago { get; set; }
        public long IdPersona { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual FormaPago FormaPago { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
