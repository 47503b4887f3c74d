/*
 * Holds one imported product row scoped to a company by IdEmpresa. Every value except the ids is
 * text.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ArchivoProductos : CrudAuditoria
    {
        [Key]
        public long IdArchivoProductos { get; set; }
        public string Codigo { get; set; }
        public string CodigoAuxiliar { get; set; }
        public long IdEmpresa { get; set; }
        public string Impuesto { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// Price is text here, unlike Producto's decimal Precio, so it must be converted before any
        /// arithmetic.
        /// </summary>
        public string Precio { get; set; }
        public string Tipo { get; set; }
        public string UnidadMedida { get; set; }
    }
}
