// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity, not served on NuGet here):
// RoleManager<TRole,TKey> with the members the program calls, its store contract and the
// synchronous FindById / FindByName extensions.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IRole<out TKey>
    {
        TKey Id { get; }
        string Name { get; set; }
    }

    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : class, IRole<TKey>
    {
        IQueryable<TRole> Roles { get; }
        Task<TRole> FindByIdAsync(TKey roleId);
        Task<TRole> FindByNameAsync(string roleName);
    }

    /// <summary>
    /// Only lookups here; Identity's RoleManager also creates, updates, deletes and validates roles
    /// and answers RoleExistsAsync.
    /// </summary>
    public class RoleManager<TRole, TKey> : IDisposable where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
    {
        public RoleManager(IRoleStore<TRole, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        protected IRoleStore<TRole, TKey> Store { get; private set; }

        public virtual IQueryable<TRole> Roles => Store.Roles;

        public virtual Task<TRole> FindByIdAsync(TKey roleId) => Store.FindByIdAsync(roleId);

        public virtual Task<TRole> FindByNameAsync(string roleName) => Store.FindByNameAsync(roleName);

        public void Dispose() => Store.Dispose();
    }

    public static class RoleManagerExtensions
    {
        public static TRole FindById<TRole, TKey>(this RoleManager<TRole, TKey> manager, TKey roleId)
            where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
        {
            return Task.Run(() => manager.FindByIdAsync(roleId)).GetAwaiter().GetResult();
        }

        public static TRole FindByName<TRole, TKey>(this RoleManager<TRole, TKey> manager, string roleName)
            where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
        {
            return Task.Run(() => manager.FindByNameAsync(roleName)).GetAwaiter().GetResult();
        }
    }
}
