/*
 * One quote line with quantity, price, discount, subtotal and total, plus optional product and
 * unit links.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ProformaDetalle : CrudAuditoria
    {
        [Key]
        public long IdProformaDetalle { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public long IdProformaCabecera { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// SubTotal and Total are stored values; this class derives neither from Cantidad and
        /// Precio.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Total { get; set; }
        public long? IdProducto { get; set; }
        public long? IdUnidadMedida { get; set; }
        public virtual Producto Producto { get; set; }
        public virtual UnidadMedida UnidadMedida { get; set; }
    }
}
