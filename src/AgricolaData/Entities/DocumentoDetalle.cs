/*
 * One line of a DocumentoCabecera, linked by IdDocumentoCabecera. It holds quantity, price,
 * discount, subtotal and total, plus optional product, unit and retention references.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoDetalle : CrudAuditoria
    {
        [Key]
        public long IdDocumentoDetalle { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public string DetalleDocumento { get; set; }
        public long IdDocumentoCabecera { get; set; }
        public long? IdProducto { get; set; }
        public long? IdRetenFuente { get; set; }
        public long? IdRetenIva { get; set; }
        public long? IdUnidadMedida { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// SubTotal and Total are stored values; nothing in this class derives them from Cantidad,
        /// Precio and Descuento.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Total { get; set; }
        public decimal? ValorDescuento { get; set; }
        public virtual Producto Producto { get; set; }
    }
}
