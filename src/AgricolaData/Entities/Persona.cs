/*
 * Person record of a company. It holds names, identification numbers, contact data, city, role
 * flags and tax attributes, with Regimen, TipoIdentificacion and TipoPersona navigations.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgricolaData.Entities
{
    public class Persona : CrudAuditoria
    {
        [Key]
        public long IdPersona { get; set; }
        public string Ciudad { get; set; }
        public string Correo { get; set; }
        public string Correo2 { get; set; }
        public string Direccion { get; set; }
        public bool? EsAgenteRetencion { get; set; }
        /// <summary>
        /// EsCliente and EsProveedor are independent nullable flags, so one person can be a client,
        /// a supplier, both or neither.
        /// </summary>
        public bool? EsCliente { get; set; }
        /// <summary>
        /// EsContribuyenteEspecial and Extranjero are plain bools and default to false when not
        /// set.
        /// </summary>
        public bool EsContribuyenteEspecial { get; set; }
        public bool? EsProveedor { get; set; }
        public bool Extranjero { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdRegimen { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long IdTipoTipoPersona { get; set; }
        public long? IdUsuario { get; set; }
        public string Identificacion { get; set; }
        public string Movil { get; set; }
        public string NombreComercial { get; set; }
        public string NumIdentificacion { get; set; }
        public string NumeroResolucion { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
        public string Telefono { get; set; }
        public virtual Regimen Regimen { get; set; }
        public virtual TipoIdentificacion TipoIdentificacion { get; set; }
        /// <summary>
        /// The attribute binds TipoPersona to IdTipoTipoPersona, a column name Entity Framework
        /// would not pair with this navigation on its own.
        /// </summary>
        [ForeignKey("IdTipoTipoPersona")]
        public virtual TipoPersona TipoPersona { get; set; }
    }
}
