/*
 * Prepares users, companies and web state for the tests. A static constructor registers
 * per-context factories for the database context and the user and role managers. A lazily started
 * Python SMTP server on port 2599 writes each mail it receives as an .eml file into a folder, and
 * the mail helpers read a message body or a password back from there. Controller setup gives an
 * MVC controller a request for a given user, an in-process session and route data. The user,
 * company and role helpers each open and dispose their own context.
 */
using System;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using AgricolaData.Entities;
using Base.Infraestructura.Data;
using Base.Infraestructure.Data.Security.Entities;
using Base.Infraestructure.Security.Managers;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;

namespace ZalviDex.Tests
{
    /// <summary>Usuarios, empresas y controladores con sesión, como los deja el programa al arrancar.</summary>
    public static class Identidad
    {
        /// <summary>
        /// On first read, starts the SMTP server script in the background and waits until it
        /// accepts connections; the folder it writes to is the value. Lazy&lt;T&gt; runs this once
        /// even across threads, and if it throws, every later read rethrows that same exception, so
        /// a failed start is not retried.
        /// </summary>
        private static readonly Lazy<string> correos = new Lazy<string>(() =>
        {
            var carpeta = Path.Combine(BaseDatos.Carpeta, "correos");
            // Five levels above the test output folder; the script path below is relative to it,
            // as the shell's working directory.
            var raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            // El stand-in vive mientras viva este proceso.
            var pruebas = Process.GetCurrentProcess().Id;
            // The shell runs the server in the background, checks every second with kill -0
            // whether the test process still exists, and once it is gone kills the server ($! is
            // the background job's id).
            Process.Start(new ProcessStartInfo("sh", $"-c \"python3 stubs/smtp/servidor_smtp.py 2599 {carpeta} /var/lib/zalvidex/smtp/certificado.pem /var/lib/zalvidex/smtp/clave.pem & while kill -0 {pruebas}; do sleep 1; done; kill $!\"") { WorkingDirectory = raiz, UseShellExecute = false });
            // Up to 100 attempts 100 ms apart, about ten seconds; the first connection that opens
            // means the port is listening.
            for (var intento = 0; intento < 100; intento++)
            {
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 2599)) return carpeta; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("El stand-in SMTP no arrancó en el puerto 2599.");
        });

        static Identidad()
        {
            // Reading Carpeta runs BaseDatos's static initialization, if it has not run yet,
            // before the factories are registered.
            _ = BaseDatos.Carpeta;
            OwinContext.CreatePerOwinContext(c => new BaseDbContext("DefaultConnection"));
            OwinContext.CreatePerOwinContext(BaseUserManager.Create);
            OwinContext.CreatePerOwinContext(BaseRoleManager.Create);
        }

        /// <summary>La carpeta donde el stand-in SMTP deja los correos (lo arranca la primera vez).</summary>
        public static string Correos => correos.Value;

        /// <summary>El texto (base64 decodificado) del correo que recibió ese destinatario.</summary>
        public static string CorreoPara(string destinatario)
        {
            // Single throws unless exactly one saved mail has a To line equal to that address, so
            // each address may receive only one mail while the folder holds it.
            var correo = Directory.GetFiles(Correos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains("To: " + destinatario + "\r\n"));
            // The body starts after the first blank line, so +4 skips the CRLF CRLF; the whole
            // rest is taken as one base64 block whose line breaks are removed before decoding.
            var cuerpo = correo.Substring(correo.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cuerpo.Replace("\r\n", "")));
        }

        /// <summary>La contraseña que trae el correo de bienvenida de ese destinatario.</summary>
        public static string ClaveDelCorreo(string destinatario)
        {
            // Captures what follows "Contraseña: " up to the next '<'; with no match,
            // Groups[1].Value is an empty string, not null.
            return System.Text.RegularExpressions.Regex.Match(CorreoPara(destinatario), "Contraseña: ([^<]*)<").Groups[1].Value;
        }

        /// <summary>El controlador con una petición real (con sesión) del usuario idUsuario (0: nadie).</summary>
        public static T Controlador<T>(T controlador, long idUsuario = 0) where T : Controller
        {
            var peticion = Contexto.Peticion(idUsuario);
            // Session id "prueba", 20-minute timeout, marked new, cookie mode, in-process and
            // writable, so actions can read and write Session.
            SessionStateUtility.AddHttpSessionStateToContext(peticion, new HttpSessionStateContainer("prueba", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            var http = new HttpContextWrapper(peticion);
            var ruta = new RouteData();
            // PersonasController gives "Personas"; Replace removes every occurrence of
            // "Controller" in the name.
            ruta.Values["controller"] = typeof(T).Name.Replace("Controller", "");
            controlador.ControllerContext = new ControllerContext(http, ruta, controlador);
            controlador.Url = new UrlHelper(new RequestContext(http, ruta), RouteTable.Routes);
            return controlador;
        }

        public static BaseUser Usuario(string nombre, string clave, string rol)
        {
            using (var manager = new BaseUserManager(new Microsoft.AspNet.Identity.EntityFramework.UserStore<BaseUser, BaseUserRole, long, BaseUserUserRole>(new BaseDbContext("DefaultConnection"))))
            {
                // Cedula is the name up to the first '_', so "0990000960001_a" gives
                // "0990000960001"; a name without '_' is used whole.
                var usuario = new BaseUser { UserName = nombre, Cedula = nombre.Split('_')[0], Email = nombre + "@ejemplo.ec", Nombres = "Ana", Apellidos = "Torres" };
                Assert(manager.CreateAsync(usuario, clave).Result);
                Assert(manager.AddToRoleAsync(usuario.Id, rol).Result);
                return usuario;
            }
        }

        /// <summary>Una empresa con su dueño (clave "clave123", rol Externo) y un plan de ese tipo.</summary>
        public static (BaseUser Dueno, long IdEmpresa) EmpresaConPlan(string ruc, long idTipoPlan)
        {
            var dueno = Usuario(ruc, "clave123", "Externo");
            using (var db = BaseDatos.Contexto())
            {
                var empresa = db.Empresas.Add(new Empresa { Activo = true, Ruc = ruc, RazonSocial = "Empresa " + ruc, IdUsuario = dueno.Id, FechaCreacion = DateTime.Now });
                // Saved first so IdEmpresa holds its generated key before the two linking rows use
                // it.
                db.SaveChanges();
                db.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = dueno.Id, TodosEstablecimientos = true });
                db.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = dueno.Id, IdTipoPlan = idTipoPlan, FechaInicialPlan = DateTime.Now, FechaFinalPlan = DateTime.Now.AddYears(1) });
                db.SaveChanges();
                return (dueno, empresa.IdEmpresa);
            }
        }

        public static BaseUser Buscar(string nombre)
        {
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                // Roles load eagerly because the context is disposed on return and Rol reads
                // usuario.Roles later; no match gives null.
                return db.Users.Include("Roles").SingleOrDefault(u => u.UserName == nombre);
            }
        }

        public static long IdRol(string nombre)
        {
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                return db.Roles.Single(r => r.Name == nombre).Id;
            }
        }

        public static string Rol(BaseUser usuario)
        {
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                // The user must carry exactly one loaded role, or Single throws.
                var idRol = usuario.Roles.Single().RoleId;
                return db.Roles.Single(r => r.Id == idRol).Name;
            }
        }

        private static void Assert(IdentityResult resultado)
        {
            if (!resultado.Succeeded) throw new InvalidOperationException(string.Join(" ", resultado.Errors));
        }
    }
}
