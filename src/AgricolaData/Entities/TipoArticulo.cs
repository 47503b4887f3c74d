/*
 * Catalog entity for article types, keyed by IdTipoArticulo, with a code and a name.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoArticulo : CrudAuditoria
    {
        [Key]
        public long IdTipoArticulo { get; set; }
        public string CodigoArticulo { get; set; }
        public string Nombre { get; set; }
    }
}
