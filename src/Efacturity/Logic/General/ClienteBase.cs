using System;
using System.Linq;
using AgricolaData.Entities;
using System.Web;
using Microsoft.AspNet.Identity;

namespace Efacturity.Logic.General
{
    /// <summary>
    /// Base de los clientes de lógica: el usuario que inició sesión en la petición en curso y su empresa.
    /// </summary>
    public abstract class ClienteBase
    {
        protected MelroraData.Context _context = new MelroraData.Context();

        public ModeloBaseRespuesta ConsultaUsuario()
        {
            return new ModeloBaseRespuesta { IdUsuario = GetIdUsuario() };
        }

        public long GetIdUsuario()
        {
            return HttpContext.Current?.User?.Identity.GetUserId<long>() ?? 0;
        }

        public long GetIdEmpresa()
        {
            long IdUsuario = GetIdUsuario();
            return _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).Select(c => c.IdEmpresa).FirstOrDefault();
        }

        /// <summary>La empresa (y el establecimiento, si trabaja en uno solo) del usuario de la petición; null si no tiene.</summary>
        protected UsuariosxEmpresa GetUsuarioEmpresa()
        {
            long IdUsuario = GetIdUsuario();
            return _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
        }

        protected static ModeloBaseRespuesta Fallo(string mensaje) => new ModeloBaseRespuesta { Exitoso = false, Mensaje = mensaje };

        /// <summary>Registra el nuevo registro con los datos del formulario, salvo que la validación haya dado un error.</summary>
        protected ModeloBaseRespuesta CrearRegistro<T>(string error, T registro, Action<T> copiar) where T : CrudAuditoria
        {
            if (error != null)
                return Fallo(error);
            copiar(registro);
            registro.Activo = true;
            registro.UsuarioCreacion = "SYSTEM";
            registro.FechaCreacion = DateTime.Now;
            _context.Set<T>().Add(registro);
            _context.SaveChanges();
            return new ModeloBaseRespuesta();
        }

        /// <summary>Guarda los datos del formulario en un registro activo de la empresa (null: no existe), si validan.</summary>
        protected ModeloBaseRespuesta EditarRegistro<T>(T registro, string noExiste, Func<T, string> validar, Action<T> copiar) where T : CrudAuditoria
        {
            if (registro == null)
                return Fallo(noExiste);
            var error = validar(registro);
            if (error != null)
                return Fallo(error);
            copiar(registro);
            registro.UsuarioModificacion = "SYSTEM";
            registro.FechaModificacion = DateTime.Now;
            _context.SaveChanges();
            return new ModeloBaseRespuesta();
        }

        /// <summary>Baja lógica de un registro activo de la empresa (null: no existe): Activo = false, con quién y cuándo.</summary>
        protected ModeloBaseRespuesta EliminarRegistro(CrudAuditoria registro, string noExiste)
        {
            if (registro == null)
                return Fallo(noExiste);
            registro.Activo = false;
            registro.UsuarioEliminacion = "SYSTEM";
            registro.FechaEliminacion = DateTime.Now;
            _context.SaveChanges();
            return new ModeloBaseRespuesta();
        }
    }
}
