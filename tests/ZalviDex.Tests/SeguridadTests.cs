/*
 * These tests cover login, anonymous access, external sign-up and plan-limited user creation
 * through the security controllers. Most tests seed an owner and company with
 * Identidad.EmpresaConPlan and wrap a new controller with Identidad.Controlador. Login checks
 * decrypt the Forms cookie from the response and rebuild the principal with
 * MvcApplication.UsuarioDelTicket. The registration and creation tests that send mail read the
 * mailed password with the Identidad helpers and finish with IngresaConLaClaveDelCorreo, which
 * logs in with it. The anonymous-access case runs inside the site hosted by SitioAspNet, so the
 * full request pipeline applies.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Security;
using AgricolaMVC.Areas.Seguridad.Controllers;
using Base.Infraestructure.Data.Security.ViewModels;
using Microsoft.AspNet.Identity;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    public class SeguridadTests
    {
        [Fact]
        public async Task Iniciar_sesion_pone_el_id_del_usuario_en_el_principal_y_las_claves_de_sesion()
        {
            // The second argument is a plan id, the same kind of value as plan.IdTipoPlan further
            // down. The owner's username is the RUC, which is why the same string is used as
            // Usuario below.
            var (dueno, idEmpresa) = Identidad.EmpresaConPlan("0990000001001", 1);
            var seguridad = Identidad.Controlador(new SeguridadController());

            // The login only succeeds if this is the password EmpresaConPlan gave the owner.
            var resultado = await seguridad.Login(new LoginViewModel { Usuario = "0990000001001", Contrasena = "clave123" });

            Assert.Equal("Home", Assert.IsType<RedirectToRouteResult>(resultado).RouteValues["controller"]);
            // The ticket is read back from the outgoing cookie, which is what a later request
            // would carry, rather than from the controller's User.
            var ticket = FormsAuthentication.Decrypt(seguridad.Response.Cookies[FormsAuthentication.FormsCookieName].Value);
            // The principal's user id must be the numeric Id, and its Name must be the login name.
            var usuario = MvcApplication.UsuarioDelTicket(ticket);
            Assert.Equal(dueno.Id, usuario.Identity.GetUserId<long>());
            Assert.Equal("0990000001001", usuario.Identity.Name);
            // Other code reads these three session keys, so their names and value types must stay
            // as they are.
            Assert.Equal(dueno.Id, seguridad.Session["_IdUsuario"]);
            Assert.Equal(idEmpresa, seguridad.Session["_IdEmpresa"]);
            Assert.Equal("0990000001001", seguridad.Session["_UserName"]);
        }

        /// <summary>
        /// nameof keeps the case name in step with the method. Correr rethrows a failure with the
        /// inner exception's text.
        /// </summary>
        [Fact]
        public void Sin_sesion_una_accion_lleva_al_inicio_de_sesion_y_el_registro_de_una_empresa_no()
            => SitioAspNet.Correr<Casos>(nameof(Casos.SinSesion));

        /// <summary>
        /// As an EnSitio (MarshalByRefObject), an instance is created in the site's AppDomain by
        /// Anfitrion.Crear, and its methods run there.
        /// </summary>
        public class Casos : SitioAspNet.EnSitio
        {
            public void SinSesion()
            {
                var listar = SitioAspNet.Pedir("Personas/Listar");
                var registro = SitioAspNet.Pedir("Usuario/RegistrarUsuarioExterno");

                // Without a session, the listing redirects to the login page under the /zalvidex
                // virtual path that the host was created with.
                Assert.Equal(302, listar.Estado);
                Assert.StartsWith("/zalvidex/Seguridad/Login?ReturnUrl=", listar.Ubicacion);
                // The registration page must stay reachable without logging in.
                Assert.Equal(200, registro.Estado);
                Assert.Contains("Registrar mi empresa", registro.Cuerpo);
            }
        }

        [Fact]
        public async Task Iniciar_sesion_rechaza_una_clave_equivocada()
        {
            Identidad.EmpresaConPlan("0990000004001", 1);
            var seguridad = Identidad.Controlador(new SeguridadController());

            var resultado = await seguridad.Login(new LoginViewModel { Usuario = "0990000004001", Contrasena = "otra-clave" });

            // A failed login redisplays the form instead of redirecting. The error sits in
            // ModelState, and neither a cookie nor a session user is set.
            Assert.IsType<ViewResult>(resultado);
            Assert.False(seguridad.ModelState.IsValid);
            Assert.DoesNotContain(FormsAuthentication.FormsCookieName, seguridad.Response.Cookies.AllKeys);
            Assert.Null(seguridad.Session["_IdUsuario"]);
        }

        [Fact]
        public async Task El_registro_externo_crea_el_usuario_con_su_rol_y_su_empresa_y_le_envia_sus_credenciales()
        {
            // The property is read and discarded ahead of any call that sends mail.
            _ = Identidad.Correos;
            var modelo = new UsuarioExternoViewModel { Ruc = "1790000002001", NombreComercial = "Ferretería Sur", Movil = "0991111111", Correo = "ferreteria@ejemplo.ec" };

            // Each call gets a new controller, so the second one does not see state left by the
            // first.
            var resultado = await Identidad.Controlador(new UsuarioController()).RegistrarUsuarioExterno(modelo);
            var repetido = await Identidad.Controlador(new UsuarioController()).RegistrarUsuarioExterno(modelo);

            // JsonResult.Data is an anonymous object, and its ToString prints members as "Name =
            // Value".
            Assert.Contains("Success = True", Assert.IsType<JsonResult>(resultado).Data.ToString());
            // Registering the same RUC again is refused with a message that names it.
            Assert.Contains("Existe usuario con los siguientes datos: RUC 1790000002001", Assert.IsType<JsonResult>(repetido).Data.ToString());
            var usuario = Identidad.Buscar("1790000002001");
            Assert.Equal("Externo", Identidad.Rol(usuario));
            using (var db = BaseDatos.Contexto())
            {
                // Single requires exactly one company link for the new user.
                var empresa = db.UsuariosxEmpresas.Single(c => c.IdUsuario == usuario.Id).Empresa;
                Assert.Equal("Ferretería Sur", empresa.NombreComercial);
            }
            Assert.Contains("Usuario: 1790000002001</p>", Identidad.CorreoPara("ferreteria@ejemplo.ec"));
            await IngresaConLaClaveDelCorreo("1790000002001", "ferreteria@ejemplo.ec");
        }

        [Fact]
        public async Task El_registro_externo_del_area_crea_el_administrador_de_empresa_y_lleva_a_iniciar_sesion()
        {
            _ = Identidad.Correos;
            var (dueno, _) = Identidad.EmpresaConPlan("0990000007001", 2);
            var modelo = new UsuarioExternoViewModel { Ruc = "1790000005001", NombreComercial = "Panadería Norte", Movil = "0993333333", Correo = "panaderia@ejemplo.ec" };

            // The area controller acts as the logged-in owner, unlike the anonymous
            // UsuarioController path above.
            var resultado = await Identidad.Controlador(new AdministracionController(), dueno.Id).RegistrarUsuarioExterno(modelo);

            Assert.Equal("IniciarSesion", Assert.IsType<RedirectToRouteResult>(resultado).RouteValues["action"]);
            var usuario = Identidad.Buscar("1790000005001");
            // This path gives the new user a different role ("Administrador Empresa") from the
            // public path ("Externo").
            Assert.Equal("Administrador Empresa", Identidad.Rol(usuario));
            using (var db = BaseDatos.Contexto())
            {
                Assert.False(db.UsuariosxEmpresas.Any(c => c.IdUsuario == usuario.Id)); // no entra a la empresa de quien lo registró
            }
            await IngresaConLaClaveDelCorreo("1790000005001", "panaderia@ejemplo.ec");
        }

        [Fact]
        public async Task CreateUserEmpresa_no_crea_un_usuario_mas_de_los_que_da_el_plan()
        {
            _ = Identidad.Correos;
            var plan = new AgricolaData.Entities.TipoPlanes { Activo = true, Codigo = "P2U", Nombre = "Plan Dos", CantUsuarios = 2, DuracionMeses = 12 };
            using (var db = BaseDatos.Contexto())
            {
                db.TipoPlanes.Add(plan);
                db.SaveChanges();
            }
            var (dueno, _) = Identidad.EmpresaConPlan("0990000003001", plan.IdTipoPlan);
            RegisterNewUserViewModel Modelo(string cedula) => new RegisterNewUserViewModel { IdRol = Identidad.IdRol("Vendedor"), Identificacion = cedula, Nombres = "Luis", Apellidos = "Mora", Celular = "0992222222", Email = cedula + "@ejemplo.ec", IdEstablecimiento = 0 };

            // Separate controllers keep each call's TempData notification apart.
            var primero = Identidad.Controlador(new AdministracionController(), dueno.Id);
            await primero.CreateUserEmpresa(Modelo("0911111112"));
            var administracion = Identidad.Controlador(new AdministracionController(), dueno.Id);
            // According to the assertions, the owner plus the first user already fill the plan of
            // 2, so this third user is refused.
            var resultado = await administracion.CreateUserEmpresa(Modelo("0911111111"));

            Assert.Contains("Se registro correctamente", (string)primero.TempData["notification"]);
            // A refused creation redirects back to CreateUser.
            Assert.Equal("CreateUser", Assert.IsType<RedirectToRouteResult>(resultado).RouteValues["action"]);
            // The message upper-cases the plan name and gives CantUsuarios.
            Assert.Contains("(PLAN DOS), tiene una capacidad de 2 usuario(s)", (string)administracion.TempData["notification"]);
            // No user exists under the name the refused call would have produced.
            Assert.Null(Identidad.Buscar("0911111111_Vendedor"));
        }

        [Fact]
        public async Task CreateUserEmpresa_crea_el_usuario_de_la_empresa_con_su_rol_dentro_del_plan()
        {
            _ = Identidad.Correos;
            var (dueno, idEmpresa) = Identidad.EmpresaConPlan("0990000006001", 2);
            var administracion = Identidad.Controlador(new AdministracionController(), dueno.Id);
            var modelo = new RegisterNewUserViewModel { IdRol = Identidad.IdRol("Contador"), Identificacion = "0922222222", Nombres = "Eva", Apellidos = "Ruiz", Celular = "0994444444", Email = "eva@ejemplo.ec", IdEstablecimiento = 0 };

            await administracion.CreateUserEmpresa(modelo);

            var usuario = Identidad.Buscar("0922222222_Contador");
            Assert.Equal("Contador", Identidad.Rol(usuario));
            using (var db = BaseDatos.Contexto())
            {
                // IdEstablecimiento 0 links the user to every establishment of the owner's
                // company.
                Assert.True(db.UsuariosxEmpresas.Single(c => c.IdUsuario == usuario.Id).TodosEstablecimientos);
                Assert.Equal(idEmpresa, db.UsuariosxEmpresas.Single(c => c.IdUsuario == usuario.Id).IdEmpresa);
            }
            Assert.Contains("Usuario: 0922222222_Contador", Identidad.CorreoPara("eva@ejemplo.ec"));
            await IngresaConLaClaveDelCorreo("0922222222_Contador", "eva@ejemplo.ec");
        }

        /// <summary>La primera contraseña que llega por correo no es el nombre de usuario (ni el RUC), y con ella se inicia sesión.</summary>
        internal static async Task IngresaConLaClaveDelCorreo(string usuario, string correo)
        {
            var clave = Identidad.ClaveDelCorreo(correo);
            // Split('_')[0] removes the role suffix, so "0922222222_Contador" is checked as
            // "0922222222". A RUC username has no underscore and is checked whole.
            Assert.DoesNotContain(usuario.Split('_')[0], clave);
            // Any redirect counts as a successful login, because a failed login returns a
            // ViewResult.
            Assert.IsType<RedirectToRouteResult>(await Identidad.Controlador(new SeguridadController()).Login(new LoginViewModel { Usuario = usuario, Contrasena = clave }));
        }
    }
}
