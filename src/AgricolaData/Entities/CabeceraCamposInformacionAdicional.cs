/*
 * Stores up to ten free-text additional-information values for one document header. The header is
 * named by IdCabecera together with IdTipoDocumento, and the row also carries an
 * IdCamposInformacionAdicional reference.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class CabeceraCamposInformacionAdicional : CrudAuditoria
    {
        [Key]
        public long IdCabeceraCamposInformacionAdicional { get; set; }
        /// <summary>
        /// The ten slots are numbered 1 to 10 and any of them may be null. They are declared in
        /// name order, so _10 sits right after _1.
        /// </summary>
        public string ContenidoInformacionAdicional_1 { get; set; }
        public string ContenidoInformacionAdicional_10 { get; set; }
        public string ContenidoInformacionAdicional_2 { get; set; }
        public string ContenidoInformacionAdicional_3 { get; set; }
        public string ContenidoInformacionAdicional_4 { get; set; }
        public string ContenidoInformacionAdicional_5 { get; set; }
        public string ContenidoInformacionAdicional_6 { get; set; }
        public string ContenidoInformacionAdicional_7 { get; set; }
        public string ContenidoInformacionAdicional_8 { get; set; }
        public string ContenidoInformacionAdicional_9 { get; set; }
        /// <summary>
        /// IdCabecera has no navigation property, so no single header table is bound to it here.
        /// </summary>
        public long IdCabecera { get; set; }
        public long IdCamposInformacionAdicional { get; set; }
        public long IdTipoDocumento { get; set; }
    }
}
