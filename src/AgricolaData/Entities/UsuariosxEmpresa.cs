using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class UsuariosxEmpresa : CrudAuditoria
    {
        [Key]
        public long IdUsuariosxEmpresa { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long IdUsuario { get; set; }
        /// <summary>
        /// Nullable. Only an explicit true opens every establishment; null or false limits the user
        /// to IdEstablecimiento.
        /// </summary>
        public bool? TodosEstablecimientos { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
