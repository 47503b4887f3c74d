/*
 * Holds only a credit-note line's own key and the key of its header.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class NotaCreditoDetalle : CrudAuditoria
    {
        [Key]
        public long IdNotaCreditoDetalle { get; set; }
        public long IdNotaCreditoCabecera { get; set; }
    }
}
