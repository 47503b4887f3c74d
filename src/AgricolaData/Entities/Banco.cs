/*
 * Audited bank lookup with a long key, a Codigo string and a Nombre.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Banco : CrudAuditoria
    {
        [Key]
        public long IdBanco { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
    }
}
