/*
 * Audited payment-form lookup with a long key, a Codigo and a Nombre.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class FormaPago : CrudAuditoria
    {
        [Key]
        public long IdFormaPago { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
    }
}
