/*
 * Header of a liquidation document with a reduced version of DocumentoCabecera's shape. It holds
 * the totals, stage flags for voided, authorized, sent, signed and collected, one signed-file
 * path, and the same company, receiver, establishment, payment form and person links. Its detail
 * lines reference it through DocumentoDetalleLiquidacion.IdDocumentoCabeceraLiquidacion, and
 * TbrutasXml carries a column with the same id name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgricolaData.Entities
{
    public class DocumentoCabeceraLiquidacion : CrudAuditoria
    {
        [Key]
        public long IdDocumentoCabeceraLiquidacion { get; set; }
        public string ClaveAccesoXML { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal? ComprobantevSubSinImpuesto { get; set; }
        /// <summary>
        /// Subtotal0, the discount, the IVA total and the total are required decimals defaulting to
        /// 0. The other subtotal buckets are nullable.
        /// </summary>
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal? ComprobantevSubtotalExcento { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        public bool? DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocCobrado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public DateTime FechaEmision { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEmpresaReceptora { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long IdTipoDocumento { get; set; }
        public string Secuencial { get; set; }
        public string pathDocFirmado { get; set; }
        public long? IdFormaPago { get; set; }
        public long IdPersona { get; set; }
        /// <summary>
        /// The ForeignKey attributes separate the two Empresa navigations, which could not
        /// otherwise be paired with their columns.
        /// </summary>
        [ForeignKey("IdEmpresa")]
        public virtual Empresa Empresa { get; set; }
        [ForeignKey("IdEmpresaReceptora")]
        public virtual Empresa EmpresaReceptora { get; set; }
        public virtual Establecimiento Establecimiento { get; set; }
        public virtual FormaPago FormaPago { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
