/*
 * Audited lookup row with a long IdActividadEconomica key and a Nombre.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ActividadEconomica : CrudAuditoria
    {
        [Key]
        public long IdActividadEconomica { get; set; }
        public string Nombre { get; set; }
    }
}
