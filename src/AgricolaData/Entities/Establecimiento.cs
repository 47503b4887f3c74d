/*
 * Establishment with a code, name and address, plus optional company and user ids.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Establecimiento : CrudAuditoria
    {
        [Key]
        public long IdEstablecimiento { get; set; }
        public string Codigo { get; set; }
        public string Direccion { get; set; }
        /// <summary>
        /// IdEmpresa is nullable, so an establishment row can exist without a company.
        /// </summary>
        public long? IdEmpresa { get; set; }
        public long? IdUsuario { get; set; }
        public string Nombre { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
