/*
 * Abstract base that gives entities an Activo flag plus the names of the creating, modifying and
 * deleting users, each with a nullable timestamp.
 */
using System;

namespace AgricolaData.Entities
{
    public abstract class CrudAuditoria
    {
        public bool Activo { get; set; }
        public string UsuarioCreacion { get; set; }
        /// <summary>
        /// Each timestamp stays null until its user field is filled.
        /// </summary>
        public DateTime? FechaCreacion { get; set; }
        public string UsuarioModificacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public string UsuarioEliminacion { get; set; }
        public DateTime? FechaEliminacion { get; set; }
    }
}
