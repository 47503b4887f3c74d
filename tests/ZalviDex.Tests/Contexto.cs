/*
 * Builds request state for code run outside the hosted site. Http and Peticion create an
 * HttpContext for a localhost request whose response output is discarded, with the given user
 * signed in. ArchivoSubido presents an uploaded file whose name, content type and bytes are given
 * directly and kept in memory.
 */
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
            return new HttpContextWrapper(Peticion(idUsuario));
        }

        /// <summary>La petición del usuario (0: anónima).</summary>
        public static HttpContext Peticion(long idUsuario)
        {
            var contexto = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            // Id 0 gives an identity with no authentication type, which counts as not
            // authenticated. Any other id gets a Forms identity whose NameIdentifier is the id and
            // whose Name is "usuario" plus the id, so 7 gives "usuario7".
            contexto.User = idUsuario == 0 ? new ClaimsPrincipal(new ClaimsIdentity())
                : new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, idUsuario.ToString()), new Claim(ClaimTypes.Name, "usuario" + idUsuario) }, "Forms"));
            return contexto;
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
