/*
 * One line of a document's detail: product, quantity, unit price, discount and totals, plus a pair
 * of amounts for each IVA bucket (12, 0, not subject, exempt, 14 and 8). It only holds values, and
 * nothing here computes them.
 */
namespace Efacturity.Models
{
    public class ItemDetalleDocumento
    {
        public long IdDocumentoDetalle { get; set; }
        public long IdDocumentoCabecera { get; set; }
        public long? IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public decimal Cantidad { get; set; }
        public long? IdUnidadMedida { get; set; }
        public decimal Precio { get; set; }
        public long? IdRetenFuente { get; set; }
        public long? IdRetenIva { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Total { get; set; }
        public string DetalleDocumento { get; set; }
        /// <summary>
        /// ValorDescuento is nullable, unlike Descuento, so it can be absent when Descuento is 0.
        /// </summary>
        public decimal? ValorDescuento { get; set; }
        public decimal ValorIva_12 { get; set; }
        public decimal ValorIva_0 { get; set; }
        public decimal ValorIva_NoObjeto { get; set; }
        public decimal ValorIva_Excento { get; set; }
        public decimal ValorIva_14 { get; set; }
        public decimal ValorIva_8 { get; set; }
        /// <summary>
        /// Each ValorAplicadoIva field parallels the ValorIva field of the same bucket, and the two
        /// sets are filled independently.
        /// </summary>
        public decimal ValorAplicadoIva_12 { get; set; }
        public decimal ValorAplicadoIva_0 { get; set; }
        public decimal ValorAplicadoIva_NoObjeto { get; set; }
        public decimal ValorAplicadoIva_Excento { get; set; }
        public decimal ValorAplicadoIva_14 { get; set; }
        public decimal ValorAplicadoIva_8 { get; set; }
    }
}
