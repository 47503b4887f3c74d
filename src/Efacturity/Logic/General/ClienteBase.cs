using System.Linq;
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
    }
}
