/*
 * Plan catalog entity keyed by IdTipoPlan: user and document limits, a length in months, a price
 * and a nullable unlimited-documents flag.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoPlanes : CrudAuditoria
    {
        [Key]
        public long IdTipoPlan { get; set; }
        public int CantUsuarios { get; set; }
        public int CantidaDocumentosContratados { get; set; }
        public string Codigo { get; set; }
        public int DuracionMeses { get; set; }
        public bool? EsDocumentosIlimitados { get; set; }
        public string Nombre { get; set; }
        public decimal Valor { get; set; }
    }
}
