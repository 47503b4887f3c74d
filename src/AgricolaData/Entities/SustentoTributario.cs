/*
 * Audited lookup of tax-support entries, each with a code and a name under a long key.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class SustentoTributario : CrudAuditoria
    {
        [Key]
        public long IdSustentoTributario { get; set; }
        public string CodigoSustentoTributario { get; set; }
        public string NombreSustentoTributario { get; set; }
    }
}
