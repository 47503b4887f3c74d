/*
 * Unit of measure entity keyed by IdUnidadMedida, with a code, a name and an optional company id.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class UnidadMedida : CrudAuditoria
    {
        [Key]
        public long IdUnidadMedida { get; set; }
        public string Codigo { get; set; }
        public long? IdEmpresa { get; set; }
        public string Nombre { get; set; }
    }
}
