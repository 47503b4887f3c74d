/*
 * Document type entity keyed by IdTipoDocumento, with a code, a name and a running
 * SecuenciaDocumento number.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TipoDocumento : CrudAuditoria
    {
        [Key]
        public long IdTipoDocumento { get; set; }
        public string Codigo { get; set; }
        /// <summary>
        /// Nullable, so the SRI flag can be left unset.
        /// </summary>
        public bool? DocumentoSri { get; set; }
        public long? IdEmpresa { get; set; }
        public string Nombre { get; set; }
        public long SecuenciaDocumento { get; set; }
    }
}
