/*
 * Identification type entity keyed by IdTipoIdentificacion; Transportista refers to it through a
 * nullable key.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoIdentificacion : CrudAuditoria
    {
        [Key]
        public long IdTipoIdentificacion { get; set; }
        public string Descripcion { get; set; }
    }
}
