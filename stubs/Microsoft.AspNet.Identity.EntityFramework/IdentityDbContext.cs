// Stand-in for ASP.NET Identity 2's Entity Framework part (Microsoft.AspNet.Identity.EntityFramework,
// not served on NuGet here): the user, role and user-role base entities, the IdentityDbContext that maps
// them to AspNetUsers, AspNetRoles and AspNetUserRoles, and the EF6 user and role stores.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUserRole<TKey>
    {
        public virtual TKey UserId { get; set; }
        public virtual TKey RoleId { get; set; }
    }

    /// <summary>
    /// Only Id, UserName, Email, PasswordHash and Roles here; Identity's IdentityUser also carries
    /// a security stamp, confirmation flags, phone number, lockout fields and Claims and Logins
    /// collections.
    /// </summary>
    public class IdentityUser<TKey, TUserRole> : IUser<TKey> where TUserRole : IdentityUserRole<TKey>
    {
        public IdentityUser()
        {
            Roles = new List<TUserRole>();
        }

        public virtual TKey Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual ICollection<TUserRole> Roles { get; private set; }
    }

    public class IdentityRole<TKey, TUserRole> : IRole<TKey> where TUserRole : IdentityUserRole<TKey>
    {
        public IdentityRole()
        {
            Users = new List<TUserRole>();
        }

        public virtual TKey Id { get; set; }
        public virtual string Name { get; set; }
        public virtual ICollection<TUserRole> Users { get; private set; }
    }

    public class IdentityDbContext<TUser, TRole, TKey, TUserRole> : DbContext
        where TUser : IdentityUser<TKey, TUserRole> where TRole : IdentityRole<TKey, TUserRole> where TUserRole : IdentityUserRole<TKey>
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public virtual IDbSet<TUser> Users { get; set; }
        public virtual IDbSet<TRole> Roles { get; set; }

        /// <summary>
        /// No length limit or unique index is set on user or role names here, unlike Identity,
        /// which caps them at 256 characters, indexes them as unique and also maps user claims and
        /// logins.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var usuario = modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            usuario.Property(u => u.UserName).IsRequired();
            usuario.HasMany(u => u.Roles).WithRequired().HasForeignKey(ur => ur.UserId);
            modelBuilder.Entity<TUserRole>().HasKey(ur => new { ur.UserId, ur.RoleId }).ToTable("AspNetUserRoles");
            var rol = modelBuilder.Entity<TRole>().ToTable("AspNetRoles");
            rol.Property(r => r.Name).IsRequired();
            rol.HasMany(r => r.Users).WithRequired().HasForeignKey(ur => ur.RoleId);
        }
    }

    public class UserStore<TUser, TRole, TKey, TUserRole> : IUserStore<TUser, TKey>
        where TUser : IdentityUser<TKey, TUserRole> where TRole : IdentityRole<TKey, TUserRole>
        where TUserRole : IdentityUserRole<TKey>, new() where TKey : IEquatable<TKey>
    {
        public UserStore(DbContext context)
        {
            Context = context;
        }

        public DbContext Context { get; private set; }

        public IQueryable<TUser> Users => Context.Set<TUser>();

        public Task CreateAsync(TUser user)
        {
            Context.Set<TUser>().Add(user);
            return Context.SaveChangesAsync();
        }

        public Task UpdateAsync(TUser user)
        {
            if (Context.Entry(user).State == EntityState.Detached) Context.Set<TUser>().Attach(user);
            Context.Entry(user).State = EntityState.Modified;
            return Context.SaveChangesAsync();
        }

        public async Task<TUser> FindByIdAsync(TKey userId) => await Context.Set<TUser>().FindAsync(userId);

        public Task<TUser> FindByNameAsync(string userName)
        {
            var nombre = (userName ?? "").ToUpper();
            return Users.FirstOrDefaultAsync(u => u.UserName.ToUpper() == nombre);
        }

        public Task SetPasswordHashAsync(TUser user, string passwordHash)
        {
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public Task<string> GetPasswordHashAsync(TUser user) => Task.FromResult(user.PasswordHash);

        /// <summary>
        /// A null or blank role name ends in the missing-role InvalidOperationException here, where
        /// Identity's store throws ArgumentException first.
        /// </summary>
        public async Task AddToRoleAsync(TUser user, string roleName)
        {
            var rol = await BuscarRolAsync(roleName) ?? throw new InvalidOperationException("No existe el rol " + roleName + ".");
            user.Roles.Add(new TUserRole { UserId = user.Id, RoleId = rol.Id });
        }

        public async Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            var rol = await BuscarRolAsync(roleName);
            var enlace = rol == null ? null : user.Roles.FirstOrDefault(ur => ur.RoleId.Equals(rol.Id));
            if (enlace != null) Context.Set<TUserRole>().Remove(enlace);
        }

        public async Task<bool> IsInRoleAsync(TUser user, string roleName)
        {
            var rol = await BuscarRolAsync(roleName);
            return rol != null && user.Roles.Any(ur => ur.RoleId.Equals(rol.Id));
        }

        private Task<TRole> BuscarRolAsync(string roleName)
        {
            var nombre = (roleName ?? "").ToUpper();
            return Context.Set<TRole>().FirstOrDefaultAsync(r => r.Name.ToUpper() == nombre);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Only lookups here; Identity's RoleStore also creates, updates and deletes roles.
    /// </summary>
    public class RoleStore<TRole, TKey, TUserRole> : IRoleStore<TRole, TKey>
        where TRole : IdentityRole<TKey, TUserRole> where TUserRole : IdentityUserRole<TKey> where TKey : IEquatable<TKey>
    {
        public RoleStore(DbContext context)
        {
            Context = context;
        }

        public DbContext Context { get; private set; }

        public IQueryable<TRole> Roles => Context.Set<TRole>();

        public async Task<TRole> FindByIdAsync(TKey roleId) => await Context.Set<TRole>().FindAsync(roleId);

        public Task<TRole> FindByNameAsync(string roleName)
        {
            var nombre = (roleName ?? "").ToUpper();
            return Roles.FirstOrDefaultAsync(r => r.Name.ToUpper() == nombre);
        }

        public void Dispose()
        {
        }
    }
}
