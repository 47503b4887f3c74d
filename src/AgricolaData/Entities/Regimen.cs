/*
 * Audited tax regime lookup with a long key, a Codigo and a Descripcion.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Regimen : CrudAuditoria
    {
        [Key]
        public long IdRegimen { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
    }
}
