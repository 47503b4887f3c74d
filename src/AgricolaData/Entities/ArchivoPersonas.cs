/*
 * Holds one imported person row. Every field except the key and the IdEmpresa company scope is
 * plain text.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ArchivoPersonas : CrudAuditoria
    {
        [Key]
        public long IdArchivoPersonas { get; set; }
        public string Correo1 { get; set; }
        public string Correo2 { get; set; }
        public string Direccion { get; set; }
        public long IdEmpresa { get; set; }
        public string NombreComercial { get; set; }
        public string RazonSocial { get; set; }
        public string RucCedula { get; set; }
        public string Telefono { get; set; }
        /// <summary>
        /// Identification and person types are raw text here, while Persona stores them as nullable
        /// ids with navigations.
        /// </summary>
        public string TipoIdentificacion { get; set; }
        public string Tipopersona { get; set; }
    }
}
