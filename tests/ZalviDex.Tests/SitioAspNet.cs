using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace ZalviDex.Tests
{
    /// <summary>
    /// Hospeda el programa (vistas, Web.config, bin) en un AppDomain de ASP.NET, como el host, para el código que
    /// renderiza vistas Razor; y arranca el stand-in SMTP en un puerto libre, al que apunta el Web.config del sitio.
    /// </summary>
    public static class SitioAspNet
    {
        private static readonly string raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        public static string CarpetaCorreos { get; private set; }

        public static T Crear<T>() where T : MarshalByRefObject
        {
            var sitio = Directory.CreateDirectory(Path.Combine(BaseDatos.Carpeta, "sitio")).FullName;
            CarpetaCorreos = Directory.CreateDirectory(Path.Combine(BaseDatos.Carpeta, "correos")).FullName;
            var puerto = IniciarSmtp();
            Copiar(Path.Combine(raiz, "src", "Views"), Path.Combine(sitio, "Views"));
            File.Copy(Path.Combine(raiz, "src", "Global.asax"), Path.Combine(sitio, "Global.asax"), true);
            Copiar(Path.Combine(raiz, "src", "bin"), Path.Combine(sitio, "bin"));
            File.Copy(typeof(SitioAspNet).Assembly.Location, Path.Combine(sitio, "bin", Path.GetFileName(typeof(SitioAspNet).Assembly.Location)), true);
            File.WriteAllText(Path.Combine(sitio, "Web.config"), File.ReadAllText(Path.Combine(raiz, "src", "Web.config"))
                .Replace("key=\"SmtpPort\" value=\"2525\"", "key=\"SmtpPort\" value=\"" + puerto + "\""));
            return (T)ApplicationHost.CreateApplicationHost(typeof(T), "/zalvidex", sitio);
        }

        /// <summary>Dentro del sitio: procesa una petición como el host (la primera arranca la aplicación) y devuelve la respuesta.</summary>
        public static string Pedir(string pagina)
        {
            var respuesta = new StringWriter();
            var peticion = new Peticion(pagina, respuesta);
            HttpRuntime.ProcessRequest(peticion);
            peticion.Terminada.WaitOne(60000);
            return respuesta.ToString();
        }

        private class Peticion : SimpleWorkerRequest
        {
            public readonly ManualResetEvent Terminada = new ManualResetEvent(false);
            public Peticion(string pagina, TextWriter respuesta) : base(pagina, "", respuesta) { }
            public override void EndOfRequest() { base.EndOfRequest(); Terminada.Set(); }
        }

        private static int IniciarSmtp()
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            var smtp = Process.Start(new ProcessStartInfo("python3", string.Join(" ", Path.Combine(raiz, "stubs", "smtp", "servidor_smtp.py"), puerto, CarpetaCorreos,
                "/var/lib/zalvidex/smtp/certificado.pem", "/var/lib/zalvidex/smtp/clave.pem")) { UseShellExecute = false, RedirectStandardError = true });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { smtp.Kill(); } catch (InvalidOperationException) { } };
            for (var intento = 0; intento < 50; intento++)
            {
                try { using (new TcpClient("127.0.0.1", puerto)) return puerto; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new InvalidOperationException("El stand-in SMTP no arrancó: " + smtp.StandardError.ReadToEnd());
        }

        private static void Copiar(string origen, string destino)
        {
            foreach (var archivo in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
            {
                var copia = Path.Combine(destino, archivo.Substring(origen.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copia));
                File.Copy(archivo, copia, true);
            }
        }
    }
}
