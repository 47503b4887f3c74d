using System.Data.Entity;
using Base.Infraestructure.Data.Security.Entities;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Base.Infraestructura.Data
{
    /// <summary>Usuarios y roles (tablas AspNetUsers, AspNetRoles, AspNetUserRoles) en la base de datos del programa.</summary>
    public class BaseDbContext : IdentityDbContext<BaseUser, BaseUserRole, long, BaseUserUserRole>
    {
        static BaseDbContext()
        {
            Database.SetInitializer<BaseDbContext>(null);
        }

        public BaseDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }
    }
}
