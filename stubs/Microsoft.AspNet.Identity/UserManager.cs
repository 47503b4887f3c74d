// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity, not served on NuGet here):
// UserManager<TUser,TKey> with the members the program calls, its store contract and the
// synchronous FindById extension. Passwords are hashed as Identity 2 does (PBKDF2, see PasswordHasher).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser<out TKey>
    {
        TKey Id { get; }
        string UserName { get; set; }
    }

    // The parts of Identity's IUserStore, IUserPasswordStore, IUserRoleStore and IQueryableUserStore the manager uses.
    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        IQueryable<TUser> Users { get; }
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task<TUser> FindByIdAsync(TKey userId);
        Task<TUser> FindByNameAsync(string userName);
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task AddToRoleAsync(TUser user, string roleName);
        Task RemoveFromRoleAsync(TUser user, string roleName);
        Task<bool> IsInRoleAsync(TUser user, string roleName);
    }

    /// <summary>
    /// Identity's UserManager also handles security stamps, lockout, claims, logins, tokens and
    /// two-factor sign-in, none of which this class has.
    /// </summary>
    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// The user-name rule and the six-character password minimum are fixed here, where Identity
        /// exposes them as replaceable UserValidator and PasswordValidator settings.
        /// </summary>
        private static readonly Regex nombreValido = new Regex(@"^[A-Za-z0-9@_\.]+$");

        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }

        public virtual IQueryable<TUser> Users => Store.Users;

        public virtual Task<TUser> FindByIdAsync(TKey userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByNameAsync(string userName) => Store.FindByNameAsync(userName);

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            // User-name and password errors come back together here; Identity checks the password
            // first and returns its errors alone before it validates the user.
            var errores = (await ValidarUsuarioAsync(user)).Concat(ValidarClave(password)).ToArray();
            if (errores.Length > 0) return IdentityResult.Failed(errores);
            await Store.SetPasswordHashAsync(user, PasswordHasher.HashPassword(password));
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var errores = (await ValidarUsuarioAsync(user)).ToArray();
            if (errores.Length > 0) return IdentityResult.Failed(errores);
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            return user != null && PasswordHasher.VerifyHashedPassword(await Store.GetPasswordHashAsync(user), password);
        }

        public virtual async Task<IdentityResult> AddToRoleAsync(TKey userId, string role)
        {
            var user = await FindByIdAsync(userId);
            if (user == null) return IdentityResult.Failed("No existe el usuario " + userId + ".");
            if (await Store.IsInRoleAsync(user, role)) return IdentityResult.Failed("El usuario ya tiene el rol " + role + ".");
            await Store.AddToRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(TKey userId, string role)
        {
            var user = await FindByIdAsync(userId);
            if (user == null) return IdentityResult.Failed("No existe el usuario " + userId + ".");
            if (!await Store.IsInRoleAsync(user, role)) return IdentityResult.Failed("El usuario no tiene el rol " + role + ".");
            await Store.RemoveFromRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        // Sets a new password hash on the user; the caller saves the user.
        protected virtual async Task<IdentityResult> UpdatePassword(TUser user, string newPassword)
        {
            // Identity also renews the user's security stamp after setting the new hash; this stub
            // does not.
            var errores = ValidarClave(newPassword).ToArray();
            if (errores.Length > 0) return IdentityResult.Failed(errores);
            await Store.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword));
            return IdentityResult.Success;
        }

        // Identity's default validators: user names of letters, digits, @, _ and ., unique; passwords of 6 characters or more.
        private async Task<IEnumerable<string>> ValidarUsuarioAsync(TUser user)
        {
            if (string.IsNullOrWhiteSpace(user.UserName) || !nombreValido.IsMatch(user.UserName))
                return new[] { "El nombre de usuario " + user.UserName + " no es válido: solo puede tener letras, dígitos, @, _ y punto." };
            var otro = await Store.FindByNameAsync(user.UserName);
            return otro != null && !otro.Id.Equals(user.Id) ? new[] { "El nombre de usuario " + user.UserName + " ya está en uso." } : new string[0];
        }

        private static IEnumerable<string> ValidarClave(string password)
        {
            if (password == null || password.Length < 6) yield return "La contraseña debe tener al menos 6 caracteres.";
        }

        public void Dispose() => Store.Dispose();
    }

    public static class UserManagerExtensions
    {
        public static TUser FindById<TUser, TKey>(this UserManager<TUser, TKey> manager, TKey userId)
            where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            return Task.Run(() => manager.FindByIdAsync(userId)).GetAwaiter().GetResult();
        }
    }
}
