/*
 * Identity user manager over the request's BaseDbContext, adding a users-by-role query and a
 * password reset that skips the current password. ManualResetPasswordAsync finds the user,
 * replaces the hash through UpdatePassword, and persists only when that step succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Base.Infraestructura.Data;
using Base.Infraestructure.Data.Security.Entities;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;

namespace Base.Infraestructure.Security.Managers
{
    public class BaseUserManager : UserManager<BaseUser, long>
    {
        public BaseUserManager(IUserStore<BaseUser, long> store) : base(store)
        {
        }

        /// <summary>El administrador de usuarios de la petición, sobre su BaseDbContext.</summary>
        public static BaseUserManager Create(IOwinContext context)
        {
            return new BaseUserManager(new UserStore<BaseUser, BaseUserRole, long, BaseUserUserRole>(context.Get<BaseDbContext>()));
        }

        public List<BaseUser> GetUsersInRole(long roleId)
        {
            // Filters on each user's role links, so it runs as one query and returns users sorted
            // by name; an unknown roleId gives an empty list.
            return Users.Where(u => u.Roles.Any(r => r.RoleId == roleId)).OrderBy(u => u.UserName).ToList();
        }

        /// <summary>Pone una contraseña nueva sin pedir la anterior.</summary>
        public async Task<IdentityResult> ManualResetPasswordAsync(long userId, string password)
        {
            var usuario = await FindByIdAsync(userId);
            if (usuario == null) return IdentityResult.Failed("No existe el usuario.");
            // UpdatePassword validates the new password and sets the hash without saving;
            // UpdateAsync then writes the user, so a rejected password leaves the stored one
            // untouched.
            var resultado = await UpdatePassword(usuario, password);
            return resultado.Succeeded ? await UpdateAsync(usuario) : resultado;
        }
    }
}
