using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace ZalviDex.Tests
{
    /// <summary>
    /// Hospeda el programa (Global.asax, vistas, Web.config, bin) en un AppDomain de ASP.NET, como lo hace el host,
    /// sobre la base de datos de las pruebas; y arranca los stand-ins SMTP y del SRI en puertos libres, a los que apunta el
    /// Web.config del sitio. Las pruebas crean en él sus casos (EnSitio) y los corren con peticiones de un usuario.
    /// </summary>
    public static class SitioAspNet
    {
        /// <summary>
        /// Five levels up from the test output folder is the folder that holds src and stubs.
        /// </summary>
        private static readonly string raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        private static Anfitrion anfitrion;
        /// <summary>
        /// Lazy starts each process at most once per AppDomain. Crear reads both ports in the test
        /// domain to write them into the site's Web.config.
        /// </summary>
        private static readonly Lazy<int> sri = new Lazy<int>(() => Iniciar("SRI", "mono", puerto => Path.Combine(raiz, "stubs", "sri", "bin", "SriLocal.exe") + " " + puerto));

        /// <summary>El puerto del stand-in del SRI (stubs/sri), que arranca la primera vez que se pide.</summary>
        public static int PuertoSri => sri.Value;

        public static string CarpetaCorreos => Path.Combine(BaseDatos.Carpeta, "correos");

        private static readonly Lazy<int> smtp = new Lazy<int>(() =>
        {
            Directory.CreateDirectory(CarpetaCorreos);
            return Iniciar("SMTP", "python3", libre => string.Join(" ", Path.Combine(raiz, "stubs", "smtp", "servidor_smtp.py"), libre, CarpetaCorreos,
                "/var/lib/zalvidex/smtp/certificado.pem", "/var/lib/zalvidex/smtp/clave.pem"));
        });

        /// <summary>El puerto del stand-in SMTP de las pruebas (deja los correos en CarpetaCorreos), que arranca la primera vez.</summary>
        public static int PuertoSmtp => smtp.Value;

        public static T Crear<T>() where T : EnSitio
        {
            if (anfitrion == null)
            {
                var sitio = Directory.CreateDirectory(Path.Combine(BaseDatos.Carpeta, "sitio")).FullName;
                var puerto = PuertoSmtp;
                Copiar(Path.Combine(raiz, "src", "Views"), Path.Combine(sitio, "Views"));
                Copiar(Path.Combine(raiz, "src", "Plantillas"), Path.Combine(sitio, "Plantillas"));
                File.Copy(Path.Combine(raiz, "src", "Global.asax"), Path.Combine(sitio, "Global.asax"), true);
                Copiar(Path.Combine(raiz, "src", "bin"), Path.Combine(sitio, "bin"));
                // The site's AppDomain loads the EnSitio cases and Xunit.Assert from its own bin,
                // so both assemblies are copied there.
                foreach (var prueba in new[] { typeof(SitioAspNet).Assembly.Location, typeof(Xunit.Assert).Assembly.Location })
                    File.Copy(prueba, Path.Combine(sitio, "bin", Path.GetFileName(prueba)), true);
                // Each Replace needs the exact text in src/Web.config. If that text changes, the
                // old value stays and the site does not point at the servers started here.
                File.WriteAllText(Path.Combine(sitio, "Web.config"), File.ReadAllText(Path.Combine(raiz, "src", "Web.config"))
                    .Replace("key=\"SmtpPort\" value=\"2525\"", "key=\"SmtpPort\" value=\"" + puerto + "\"").Replace("localhost:8090", "localhost:" + PuertoSri)
                    .Replace("key=\"MinutosAutorizacionPendientes\" value=\"5\"", "key=\"MinutosAutorizacionPendientes\" value=\"0\""));
                // Como el host: la carpeta de trabajo es la de datos (la base de datos y los archivos que escribe el programa).
                Directory.SetCurrentDirectory(BaseDatos.Carpeta);
                // The host object is created inside the new AppDomain and comes back as a proxy.
                // Its constructor has already run the first request there.
                anfitrion = (Anfitrion)ApplicationHost.CreateApplicationHost(typeof(Anfitrion), "/zalvidex", sitio);
            }
            // Cases are created in the site's domain, and the test calls them through a proxy.
            return (T)anfitrion.Crear(typeof(T));
        }

        /// <summary>Corre en el sitio el caso de prueba de nombre dado; su falla vuelve con su mensaje.</summary>
        public static void Correr<T>(string caso) where T : EnSitio => Crear<T>().Correr(caso);

        public class EnSitio : MarshalByRefObject
        {
            /// <summary>
            /// A null lease keeps the remote proxies alive however long a case runs.
            /// </summary>
            public override object InitializeLifetimeService() => null;

            public void Correr(string caso)
            {
                // The inner exception travels back as text in a new Exception, so its message and
                // stack reach the test domain as a string.
                try { GetType().GetMethod(caso).Invoke(this, null); }
                catch (System.Reflection.TargetInvocationException e) { throw new Exception(e.InnerException.ToString()); }
            }
        }

        public class Anfitrion : EnSitio
        {
            public Anfitrion()
            {
                // La primera petición arranca la aplicación (Application_Start, registro de Razor).
                var peticion = new Peticion();
                HttpRuntime.ProcessRequest(peticion);
                peticion.Terminada.WaitOne(60000);
            }

            public object Crear(Type tipo) => Activator.CreateInstance(tipo);
        }

        private class Peticion : SimpleWorkerRequest
        {
            public readonly ManualResetEvent Terminada = new ManualResetEvent(false);
            /// <summary>
            /// Stays 200 when the runtime never calls SendStatus.
            /// </summary>
            public int Estado = 200;
            public string Ubicacion;
            public Peticion(string pagina = "", TextWriter salida = null) : base(pagina, "", salida ?? TextWriter.Null) { }
            public override void SendStatus(int codigo, string descripcion) => Estado = codigo;
            /// <summary>
            /// Known headers are forwarded by name, so a Location sent as a known header is still
            /// captured.
            /// </summary>
            public override void SendKnownResponseHeader(int indice, string valor) => SendUnknownResponseHeader(GetKnownResponseHeaderName(indice), valor);
            public override void SendUnknownResponseHeader(string nombre, string valor) { if (nombre == "Location") Ubicacion = valor; }
            public override void EndOfRequest() { base.EndOfRequest(); Terminada.Set(); }
        }

        /// <summary>Dentro del sitio: una petición GET sin sesión a la página, por todo el pipeline de ASP.NET (módulos y filtros).</summary>
        public static (int Estado, string Ubicacion, string Cuerpo) Pedir(string pagina)
        {
            var cuerpo = new StringWriter();
            var peticion = new Peticion(pagina, cuerpo);
            HttpRuntime.ProcessRequest(peticion);
            peticion.Terminada.WaitOne(60000);
            return (peticion.Estado, peticion.Ubicacion, cuerpo.ToString());
        }

        /// <summary>Dentro del sitio: cambia un appSettings de la petición en curso (Mono los guarda por ruta de la petición).</summary>
        public static void Ajuste(string clave, string valor)
        {
            var ajustes = System.Configuration.ConfigurationManager.AppSettings;
            // AppSettings is read-only. Clearing its IsReadOnly flag through reflection lets the
            // indexer write.
            typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ajustes, false);
            ajustes[clave] = valor;
        }

        /// <summary>Dentro del sitio: la petición en curso de un usuario que inició sesión, con su sesión (a la página dada:
        /// con su dirección, Url.Action da las del sitio).</summary>
        public static HttpContextBase Usuario(long idUsuario, string pagina = "")
        {
            var contexto = new HttpContext(new SimpleWorkerRequest(pagina, "", new StringWriter()));
            // A ClaimsIdentity with an authentication type counts as authenticated. NameIdentifier
            // holds the user id, and the name is "usuario" plus the id.
            contexto.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, idUsuario.ToString()), new Claim(ClaimTypes.Name, "usuario" + idUsuario) }, "Forms"));
            // A new, empty in-process session with a 20-minute timeout.
            SessionStateUtility.AddHttpSessionStateToContext(contexto, new HttpSessionStateContainer("prueba", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // Code that reads HttpContext.Current sees this user and session.
            HttpContext.Current = contexto;
            return new HttpContextWrapper(contexto);
        }

        /// <summary>Dentro del sitio: el controlador en una petición del usuario a su página Listar, con sus rutas.</summary>
        public static T Controlador<T>(long idUsuario) where T : System.Web.Mvc.Controller, new()
        {
            var controller = new T();
            var nombre = typeof(T).Name.Replace("Controller", "");
            var http = Usuario(idUsuario, nombre + "/Listar");
            var ruta = new System.Web.Routing.RouteData();
            // The controller route value lets Url.Action and redirects that name no controller
            // resolve to this one.
            ruta.Values["controller"] = nombre;
            controller.ControllerContext = new System.Web.Mvc.ControllerContext(http, ruta, controller);
            controller.Url = new System.Web.Mvc.UrlHelper(new System.Web.Routing.RequestContext(http, ruta), System.Web.Routing.RouteTable.Routes);
            return controller;
        }

        /// <summary>Arranca un stand-in en un puerto libre (sus argumentos, según el puerto) y espera a que atienda.</summary>
        private static int Iniciar(string nombre, string programa, Func<int, string> argumentos)
        {
            // Binding to port 0 lets the system pick a free port. It is released right away so the
            // started program can bind it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // El host de las pruebas puede terminar sin ProcessExit: el stand-in termina cuando este proceso ya no existe.
            var vigilado = $"{programa} {argumentos(puerto)} & while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null; do sleep 1; done; kill $!";
            var proceso = Process.Start(new ProcessStartInfo("sh", "-c \"" + vigilado + "\"") { UseShellExecute = false, RedirectStandardError = true });
            var errores = new StringBuilder();
            proceso.ErrorDataReceived += (s, e) => errores.AppendLine(e.Data);
            proceso.BeginErrorReadLine();
            // The loop tries to connect up to 50 times, 100 ms apart (about five seconds). It then
            // fails with what the program wrote to stderr.
            for (var intento = 0; intento < 50; intento++)
            {
                try { using (new TcpClient("127.0.0.1", puerto)) return puerto; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("El stand-in " + nombre + " no arrancó: " + errores);
        }

        private static void Copiar(string origen, string destino)
        {
            foreach (var archivo in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
            {
                // The relative path is the text after origen and one separator, so origen must be
                // given without a trailing separator.
                var copia = Path.Combine(destino, archivo.Substring(origen.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copia));
                File.Copy(archivo, copia, true);
            }
        }
    }
}
