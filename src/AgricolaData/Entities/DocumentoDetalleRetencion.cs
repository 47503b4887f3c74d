/*
 * Retention detail row holding only its key and the parent DocumentoCabeceraRetencion id.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoDetalleRetencion : CrudAuditoria
    {
        [Key]
        public long IdDocumentoDetalleRetencion { get; set; }
        public long IdDocumentoCabeceraRetencion { get; set; }
    }
}
