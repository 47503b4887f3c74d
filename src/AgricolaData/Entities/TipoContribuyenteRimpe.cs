/*
 * Catalog entity keyed by IdTipoContribuyenteRimpe, holding a code and a description.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoContribuyenteRimpe : CrudAuditoria
    {
        [Key]
        public long IdTipoContribuyenteRimpe { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
    }
}
