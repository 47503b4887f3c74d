/*
 * Keeps a purchase invoice header's access key, issuer legal name, sequence and authorization
 * number as text, under an optional company.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class FacturaCompraCabeceraTexto : CrudAuditoria
    {
        [Key]
        public long IdFacturaCompraCabeceraTexto { get; set; }
        public long? IdEmpresa { get; set; }
        public string infoTributaria_claveAcceso { get; set; }
        public string infoTributaria_razonSocial { get; set; }
        public string infoTributaria_secuencial { get; set; }
        /// <summary>
        /// Every value is a string, and none is parsed here.
        /// </summary>
        public string numeroAutorizacion { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
