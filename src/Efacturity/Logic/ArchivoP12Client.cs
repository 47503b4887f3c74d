using MelroraData;
using Microsoft.AspNet.Identity;
using System.Linq;
using System.Web;

namespace Efacturity.Logic
{
    /// <summary>Lo que acompaña a un archivo subido por una empresa: su clave, el usuario y la empresa.</summary>
    public class ArchivoP12Dto
    {
        public string Clave { get; set; }
        public long IdUsuario { get; set; }
        public long FkEmpresa { get; set; }
    }

    public class ArchivoP12Client
    {
        /// <summary>Prepara la subida de un archivo con su clave para el usuario que hace la petición y su empresa.</summary>
        public ArchivoP12Dto ConfigurarArchivoP12(string clave)
        {
            var idUsuario = HttpContext.Current?.User?.Identity.GetUserId<long>() ?? 0;
            using (var context = new Context())
            {
                return new ArchivoP12Dto
                {
                    Clave = clave,
                    IdUsuario = idUsuario,
                    FkEmpresa = context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario).Select(c => c.IdEmpresa).FirstOrDefault(),
                };
            }
        }
    }
}
