/*
 * Carrier entity keyed by IdTransportista and tied to a company through IdEmpresa, with
 * identification, contact data and a Matricula value.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Transportista : CrudAuditoria
    {
        [Key]
        public long IdTransportista { get; set; }
        public string Correo { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public string Identificacion { get; set; }
        public string Matricula { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        /// <summary>
        /// Navigation property for IdTipoIdentificacion; it is virtual, so Entity Framework can
        /// lazy-load it, and it stays null when the key is null.
        /// </summary>
        public virtual TipoIdentificacion TipoIdentificacion { get; set; }
    }
}
