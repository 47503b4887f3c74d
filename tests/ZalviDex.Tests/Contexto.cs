using System.IO;
using System.Security.Claims;
using System.Web;

namespace ZalviDex.Tests
{
    /// <summary>Un HttpContext real con el usuario que inició sesión; fuera del sitio hospedado.</summary>
    public static class Contexto
    {
        public static HttpContextBase Http(long idUsuario)
        {
            _ = BaseDatos.Carpeta;
            var contexto = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            contexto.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, idUsuario.ToString()) }, "Forms"));
            return new HttpContextWrapper(contexto);
        }
    }

    public class ArchivoSubido : HttpPostedFileBase
    {
        private readonly string nombre, tipo;
        private readonly MemoryStream contenido;

        public ArchivoSubido(string nombre, string tipo, byte[] datos)
        {
            this.nombre = nombre;
            this.tipo = tipo;
            contenido = new MemoryStream(datos);
        }

        public override string FileName => nombre;
        public override string ContentType => tipo;
        public override int ContentLength => (int)contenido.Length;
        public override Stream InputStream => contenido;
    }
}
