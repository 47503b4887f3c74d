/*
 * Audited lookup of personal-expense categories, each with a code and a name under a long key.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class GastosPersonales : CrudAuditoria
    {
        [Key]
        public long IdGastosPersonales { get; set; }
        public string CodigoGastosPersonales { get; set; }
        public string NombreGastosPersonales { get; set; }
    }
}
