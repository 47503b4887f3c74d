using System.Collections.Generic;
using System.Linq;
using Base.Infraestructura.Data;
using Base.Infraestructure.Data.Security.Entities;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;

namespace Base.Infraestructure.Security.Managers
{
    public class BaseRoleManager : RoleManager<BaseUserRole, long>
    {
        public BaseRoleManager(IRoleStore<BaseUserRole, long> store) : base(store)
        {
        }

        /// <summary>El administrador de roles de la petición, sobre su BaseDbContext.</summary>
        public static BaseRoleManager Create(IOwinContext context)
        {
            return new BaseRoleManager(new RoleStore<BaseUserRole, long, BaseUserUserRole>(context.Get<BaseDbContext>()));
        }

        /// <summary>Los roles que puede editar quien tiene esa prioridad: los de su prioridad o menores.</summary>
        public IQueryable<BaseUserRole> AvailableEditRoles(int prioridad)
        {
            return Roles.Where(r => r.Prioridad >= prioridad).OrderBy(r => r.Prioridad).ThenBy(r => r.Name);
        }

        /// <summary>De esos, los que se dan a los usuarios finales (no los del sistema).</summary>
        public IEnumerable<BaseUserRole> AvailableEditRolesUsuarioFinal(int prioridad)
        {
            return AvailableEditRoles(prioridad).Where(r => !r.Sistema).ToList();
        }
    }
}
