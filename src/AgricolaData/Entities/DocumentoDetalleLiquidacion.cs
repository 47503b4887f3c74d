/*
 * One line of a DocumentoCabeceraLiquidacion with quantity, price, discount and total, plus
 * optional product and unit links.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoDetalleLiquidacion : CrudAuditoria
    {
        [Key]
        public long IdDocumentoDetalleLiquidacion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public long IdDocumentoCabeceraLiquidacion { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// Unlike DocumentoDetalle there is no SubTotal here, so Total is the only stored line
        /// result.
        /// </summary>
        public decimal Total { get; set; }
        public long? IdProducto { get; set; }
        public long? IdUnidadMedida { get; set; }
        public virtual Producto Producto { get; set; }
        public virtual UnidadMedida UnidadMedida { get; set; }
    }
}
