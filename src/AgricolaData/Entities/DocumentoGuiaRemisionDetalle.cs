/*
 * Remission guide detail row with only its key and a required parent header id.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoGuiaRemisionDetalle : CrudAuditoria
    {
        [Key]
        public long IdDocumentoGuiaRemisionDetalle { get; set; }
        public long IdDocumentoGuiaRemisionCabecera { get; set; }
    }
}
