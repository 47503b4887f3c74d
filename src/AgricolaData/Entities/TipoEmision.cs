/*
 * Entity keyed by IdTipoEmision whose only data is the Tipo string.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoEmision : CrudAuditoria
    {
        [Key]
        public long IdTipoEmision { get; set; }
        public string Tipo { get; set; }
    }
}
