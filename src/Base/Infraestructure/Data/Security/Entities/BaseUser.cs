/*
 * Identity user with long keys, extended with personal and company fields, plus the role-link type
 * it uses. The constructor stamps FechaRegistro with local time when the object is created, and
 * FechaModificacion stays null until something sets it.
 */
using System;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Base.Infraestructure.Data.Security.Entities
{
    public class BaseUser : IdentityUser<long, BaseUserUserRole>
    {
        public BaseUser()
        {
            FechaRegistro = DateTime.Now;
        }

        public string Nombres { get; set; }
        public string Apellidos { get; set; }
        public string Celular { get; set; }
        public string Cedula { get; set; }
        public string TipoUsuario { get; set; }
        public DateTime FechaRegistro { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public long? IdEmpresa { get; set; }
    }

    /// <summary>Enlace de un usuario con uno de sus roles.</summary>
    public class BaseUserUserRole : IdentityUserRole<long>
    {
    }
}
