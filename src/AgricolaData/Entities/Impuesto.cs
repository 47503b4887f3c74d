/*
 * Tax lookup with a code and a name. Tarifa is nullable, so a tax can exist without a stored rate.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Impuesto : CrudAuditoria
    {
        [Key]
        public long IdImpuesto { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public decimal? Tarifa { get; set; }
    }
}
