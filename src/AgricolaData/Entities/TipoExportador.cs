/*
 * Catalog entity keyed by IdTipoExportador, with a code and a name.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoExportador : CrudAuditoria
    {
        [Key]
        public long IdTipoExportador { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
    }
}
