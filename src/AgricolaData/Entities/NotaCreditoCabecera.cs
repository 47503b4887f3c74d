/*
 * Credit note header. It holds the issuing company, person, establishment, point of sale, payment
 * form, sequence, access key, and the type and number of the document it modifies.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class NotaCreditoCabecera : CrudAuditoria
    {
        [Key]
        public long IdNotaCreditoCabecera { get; set; }
        public string ClaveAccesoXML { get; set; }
        public bool? DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumentoModificado { get; set; }
        /// <summary>
        /// NumDocModificado is stored as text, not as a foreign key.
        /// </summary>
        public string NumDocModificado { get; set; }
        public string Secuencial { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
