/*
 * Catalog product of a company. It holds codes, name, description, a decimal price, a required tax
 * and article type, and optional category, establishment and unit.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Producto : CrudAuditoria
    {
        [Key]
        public long IdProducto { get; set; }
        public string Codigo { get; set; }
        public string CodigoAuxiliar { get; set; }
        public string Descripcion { get; set; }
        public long? IdCategoria { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        /// <summary>
        /// IdImpuesto and IdTipoArticulo are non-nullable, so each product needs exactly one tax
        /// and one article type.
        /// </summary>
        public long IdImpuesto { get; set; }
        public long IdTipoArticulo { get; set; }
        public long? IdUnidadMedida { get; set; }
        public string Nombre { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// PrecioManual is a nullable flag. ProductoIva is text kept apart from the Impuesto link.
        /// </summary>
        public bool? PrecioManual { get; set; }
        public string ProductoIva { get; set; }
        public virtual Establecimiento Establecimiento { get; set; }
        public virtual Impuesto Impuesto { get; set; }
        public virtual UnidadMedida UnidadMedida { get; set; }
    }
}
