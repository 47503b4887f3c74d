/*
 * Entity keyed by IdTipoPersona that stores only a name.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoPersona : CrudAuditoria
    {
        [Key]
        public long IdTipoPersona { get; set; }
        public string Nombre { get; set; }
    }
}
