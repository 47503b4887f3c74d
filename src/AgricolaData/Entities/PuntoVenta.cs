/*
 * Point of sale under a required establishment, with a code, a name and optional company and user
 * ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgricolaData.Entities
{
    public class PuntoVenta : CrudAuditoria
    {
        [Key]
        public long IdPuntoVenta { get; set; }
        public string Codigo { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdEstablecimiento { get; set; }
        public long? IdUsuario { get; set; }
        public string Nombre { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Establecimiento Establecimiento { get; set; }
        /// <summary>
        /// The attribute makes IdUsuario the column behind the Persona navigation, so the user id
        /// is resolved against Persona rows.
        /// </summary>
        [ForeignKey("IdUsuario")]
        public virtual Persona Persona { get; set; }
    }
}
