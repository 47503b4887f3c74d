/*
 * Holds a SecuenciaDocumento counter per company and document type. The counter can be narrowed by
 * establishment and point of sale, and a CantidadCaracteres width is kept alongside it.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class SecuenciaDocumentos : CrudAuditoria
    {
        [Key]
        public long IdSecuenciaDocumento { get; set; }
        public int CantidadCaracteres { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long IdTipoDocumento { get; set; }
        public long SecuenciaDocumento { get; set; }
    }
}
