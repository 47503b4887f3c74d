using AgricolaData.Entities;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace ZalviDex.Clases
{
    public class FacturacionClass
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// Guarda el archivo de notificación en la carpeta ArchivosNotificacion (bajo la carpeta de trabajo) y devuelve su
        /// registro, sin guardar; null si no llegó archivo o no se pudo guardar.
        /// </summary>
        public async Task<MensajeArchivoNotificacion> SubirArchivoMensaje(HttpPostedFileBase archivo)
        {
            if (archivo == null || archivo.ContentLength == 0) return null;
            try
            {
                var carpeta = Directory.CreateDirectory("ArchivosNotificacion").FullName;
                var ruta = Path.Combine(carpeta, DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Path.GetFileName(archivo.FileName));
                using (var destino = File.Create(ruta))
                {
                    await archivo.InputStream.CopyToAsync(destino);
                }
                return new MensajeArchivoNotificacion
                {
                    Activo = true,
                    RutaArchivo = ruta,
                    ConfirmacionMensajeNotificacion = false,
                    FechaCreacion = DateTime.Now,
                    UsuarioCreacion = HttpContext.Current?.User?.Identity?.Name,
                };
            }
            catch (Exception ex)
            {
                _logger.Error("SUBIR ARCHIVO NOTIFICACION: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
                return null;
            }
        }
    }
}
