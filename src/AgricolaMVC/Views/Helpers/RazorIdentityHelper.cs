using AgricolaData.Entities;
using Base.Infraestructura.Data;
using Base.Infraestructure.Data.Security.Entities;
using MelroraData;
using Microsoft.AspNet.Identity;
using System;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;

namespace AgricolaMVC.Views.Helpers
{
    /// <summary>Consultas de usuarios y de sus empresas para controladores y vistas.</summary>
    public static class RazorIdentityHelper
    {
        /// <summary>La empresa del usuario que inició sesión (0 si no tiene).</summary>
        public static long GetEmpresaId(this IIdentity identity)
        {
            var idUsuario = identity.GetUserId<long>();
            using (var context = new Context())
            {
                return context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).Select(c => c.IdEmpresa).FirstOrDefault();
            }
        }

        /// <summary>
        /// La empresa del usuario creador (0 si no tiene). Si la tiene, el usuario nuevo queda en ella (en todos sus
        /// establecimientos) cuando aún no es de ninguna y es un usuario final (su TipoUsuario es un rol que no es del
        /// sistema): un administrador de empresa tiene la suya.
        /// </summary>
        public static long GetEmpresaUsuarioId(long idUsuarioCreador, long idUsuarioNuevo)
        {
            using (var context = new Context())
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                var idEmpresa = context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuarioCreador).Select(c => c.IdEmpresa).FirstOrDefault();
                var tipoUsuario = db.Users.Where(u => u.Id == idUsuarioNuevo).Select(u => u.TipoUsuario).FirstOrDefault();
                var usuarioFinal = db.Roles.Any(r => r.Name == tipoUsuario && !r.Sistema);
                if (idEmpresa != 0 && usuarioFinal && !context.UsuariosxEmpresas.Any(c => c.Activo && c.IdUsuario == idUsuarioNuevo))
                {
                    context.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdEmpresa = idEmpresa, IdUsuario = idUsuarioNuevo, TodosEstablecimientos = true, FechaCreacion = DateTime.Now, UsuarioCreacion = idUsuarioCreador.ToString() });
                    context.SaveChanges();
                }
                return idEmpresa;
            }
        }

        /// <summary>El nombre de usuario de ese id, o null.</summary>
        public static string GetUserNameById(long idUsuario)
        {
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                return db.Users.Where(u => u.Id == idUsuario).Select(u => u.UserName).FirstOrDefault();
            }
        }

        /// <summary>El usuario con esa cédula o RUC, o null.</summary>
        public static BaseUser GetUserByCedula(string cedula)
        {
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                return db.Users.AsNoTracking().FirstOrDefault(c => c.Cedula == cedula);
            }
        }
    }
}
