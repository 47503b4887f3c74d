/*
 * Integration tests that drive the administration, user and security controllers against a shared
 * database. They check results through returned views and redirects, direct database reads, login
 * attempts and captured mail. Each test sets up its own company or user with a distinct tax-id
 * string through the Identidad helpers. Controllers are built fresh for every action with
 * Identidad.Controlador, usually acting as the company owner's id, so each call reads the state
 * left by the previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using AgricolaData.ViewModel;
using AgricolaMVC.Areas.Seguridad.Controllers;
using Base.Infraestructure.Data.Security.ViewModels;
using Efacturity.Models.General.ConfiguracionUsuarioViewModels;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    public class UsuariosTests
    {
        [Fact]
        public async Task El_administrador_crea_un_usuario_con_su_rol_lo_ve_en_su_rol_y_se_lo_cambia()
        {
            // The owner's id scopes the administration controller, and idEmpresa is the company a
            // user registered by that owner should join.
            var (dueno, idEmpresa) = Identidad.EmpresaConPlan("0990000010001", 2);
            var administracion = Identidad.Controlador(new AdministracionController(), dueno.Id);
            var modelo = new RegisterNewUserViewModel { IdRol = Identidad.IdRol("Digitador"), Usuario = "rosa.vera", Contrasena = "Digita123", Identificacion = "0933333333", Nombres = "Rosa", Apellidos = "Vera", Celular = "0995555555", Email = "rosa@ejemplo.ec" };

            await administracion.RegistrarUsuario(modelo);
            var porRol = (List<RoleUserListViewModel>)Assert.IsType<ViewResult>(Identidad.Controlador(new AdministracionController(), dueno.Id).Index(null, null)).Model;
            // The user is looked up by name because the result of RegistrarUsuario is not used.
            var rosa = Identidad.Buscar("rosa.vera");
            var edicion = new EditUserViewModel { Id = rosa.Id, Usuario = "rosa.vera", Nombres = "Rosa María", Apellidos = "Vera", Identificacion = "0933333333", Email = "rosa@ejemplo.ec", IdRol = Identidad.IdRol("Vendedor") };
            var editado = await Identidad.Controlador(new AdministracionController(), dueno.Id).EditarUsuario(edicion);

            Assert.Equal(new[] { "Contador", "Digitador", "Vendedor" }, porRol.Select(r => r.Nombre));
            Assert.Contains("rosa.vera", porRol.Single(r => r.Nombre == "Digitador").Usuarios.Select(u => u.Usuario));
            using (var db = BaseDatos.Contexto())
            {
                Assert.Equal(idEmpresa, db.UsuariosxEmpresas.Single(c => c.IdUsuario == rosa.Id).IdEmpresa); // entra a la empresa de quien lo registró
            }
            Assert.Equal("IndexSeguridades", Assert.IsType<RedirectToRouteResult>(editado).RouteValues["action"]);
            // The user is read again so the checks see the persisted edit rather than the snapshot
            // taken before it.
            rosa = Identidad.Buscar("rosa.vera");
            Assert.Equal("Vendedor", Identidad.Rol(rosa));
            Assert.Equal("Rosa María", rosa.Nombres);
        }

        [Fact]
        public async Task El_administrador_cambia_la_contrasena_de_otro_usuario()
        {
            var (dueno, _) = Identidad.EmpresaConPlan("0990000011001", 2);
            var otro = Identidad.Usuario("0944444444_Vendedor", "0944444444_Vendedor", "Vendedor");

            var administracion = Identidad.Controlador(new AdministracionController(), dueno.Id);
            var resultado = await administracion.ReseteoManualClaveUsuario(new ManualPasswordResetViewModel { Id = otro.Id, Contrasena = "ClaveNueva9" });

            // A successful reset redirects to the Home controller.
            Assert.Equal("Home", Assert.IsType<RedirectToRouteResult>(resultado).RouteValues["controller"]);
            // A ViewResult here is the rejected login that shows the form again, and the
            // RedirectToRouteResult on the next line is the accepted one.
            Assert.IsType<ViewResult>(await Identidad.Controlador(new SeguridadController()).Login(new LoginViewModel { Usuario = "0944444444_Vendedor", Contrasena = "0944444444_Vendedor" }));
            Assert.IsType<RedirectToRouteResult>(await Identidad.Controlador(new SeguridadController()).Login(new LoginViewModel { Usuario = "0944444444_Vendedor", Contrasena = "ClaveNueva9" }));
        }

        [Fact]
        public void El_plan_de_la_sesion_muestra_los_datos_de_la_empresa_y_de_su_plan()
        {
            var (dueno, idEmpresa) = Identidad.EmpresaConPlan("0990000012001", 2);
            using (var db = BaseDatos.Contexto())
            {
                db.Personas.Add(new AgricolaData.Entities.Persona { Activo = true, IdUsuario = dueno.Id, IdEmpresa = idEmpresa, IdTipoTipoPersona = 2, Ruc = "0990000012001", RazonSocial = "Empresa 0990000012001", Ciudad = "Quito" });
                db.PlanesxUsuarios.Single(c => c.IdUsuario == dueno.Id).VigenciaPlan = 12;
                db.SaveChanges();
                // UsuarioController.TipoPlan lee el usuario 1, que otra prueba puede haber borrado.
                db.Database.ExecuteSqlCommand("INSERT OR IGNORE INTO AspNetUsers (Id, UserName, FechaRegistro) VALUES (1, 'usuario1', '2024-01-01')");
            }
            var usuarios = Identidad.Controlador(new UsuarioController(), dueno.Id);
            // TipoPlan is exercised with the owner's id stored in session under _IdUsuario.
            usuarios.Session["_IdUsuario"] = dueno.Id;

            var plan = (TipoPlanViewModel)Assert.IsType<ViewResult>(usuarios.TipoPlan()).Model;

            Assert.Equal("0990000012001", plan.Ruc);
            Assert.Equal("Quito", plan.Ciudad);
            Assert.Equal(12, plan.VigenciaPlan);
        }

        [Fact]
        public async Task El_archivo_de_notificacion_se_sube_se_notifica_y_se_elimina()
        {
            var anterior = Directory.GetCurrentDirectory();
            // The working directory is process-wide, so the finally block restores it even when an
            // assertion fails.
            Directory.SetCurrentDirectory(BaseDatos.Carpeta);
            try
            {
                var (dueno, _) = Identidad.EmpresaConPlan("0990000013001", 1);
                var archivo = new ArchivoSubido("aviso.txt", "text/plain", new byte[] { 65, 66 });

                await Identidad.Controlador(new AdministracionController(), dueno.Id).RegistrarArchivoNotificacion(new FormCollection(), archivo);
                // CompanyIssuer holds the stored file's path, so the new entry is found by its
                // ending in the uploaded file name.
                var item = Lista(dueno.Id).Single(i => i.CompanyIssuer.EndsWith("aviso.txt"));
                Identidad.Controlador(new AdministracionController(), dueno.Id).ActivarNotificacion(item.IdArchivo);
                // After activation, ValidoHasta carries the status text, which is expected to be
                // NOTIFICADO.
                var notificado = Lista(dueno.Id).Single(i => i.IdArchivo == item.IdArchivo).ValidoHasta;
                Identidad.Controlador(new AdministracionController(), dueno.Id).Eliminar(item.IdArchivo);

                Assert.Equal(new byte[] { 65, 66 }, File.ReadAllBytes(item.CompanyIssuer));
                Assert.Equal("NOTIFICADO", notificado);
                Assert.DoesNotContain(Lista(dueno.Id), i => i.IdArchivo == item.IdArchivo);
            }
            finally
            {
                Directory.SetCurrentDirectory(anterior);
            }
        }

        /// <summary>
        /// Calls the parameterless RegistrarArchivoNotificacion view and returns its items, using a
        /// new controller each time so every call reflects the current stored state.
        /// </summary>
        private static List<ItemHistoricoCargaArchivo> Lista(long idUsuario)
        {
            var vista = Assert.IsType<ViewResult>(Identidad.Controlador(new AdministracionController(), idUsuario).RegistrarArchivoNotificacion());
            return ((ListItemHistoricoCargaArchivo)vista.Model).Items;
        }

        [Fact]
        public async Task La_empresa_cliente_se_registra_para_su_usuario_se_le_renueva_el_plan_y_se_elimina()
        {
            _ = Identidad.Correos;
            var usuario = Identidad.Usuario("1790000014001", "1790000014001", "Administrador Empresa");
            var modelo = new PerfilUsuarioViewModel { Ruc = "1790000014001", RazonSocial = "Textiles Andes S.A.", NombreComercial = "Textiles Andes", Ciudad = "Ambato", Correo = "textiles@ejemplo.ec", EsContribuyenteSimplificadoSociedades = true, NumDecimales = 2 };

            await Identidad.Controlador(new UsuarioController()).RegistrarUsuarioEmpresa(modelo);
            await SeguridadTests.IngresaConLaClaveDelCorreo("1790000014001", "textiles@ejemplo.ec");
            // With all filters null, every client company is listed, and the new one is found by
            // its Ruc.
            var lista = (ListarUsuarioEmpresaViewModel)Assert.IsType<ViewResult>(Identidad.Controlador(new UsuarioController()).ListarUsuarioEmpresa(null, null, null)).Model;
            var empresa = lista.Empresas.Single(e => e.Ruc == "1790000014001");
            await Identidad.Controlador(new UsuarioController()).RenovarPlanEmpresa(new PerfilUsuarioRenovarPlanViewModel { Ruc = "1790000014001", IdEmpresa = empresa.IdEmpresa, IdTipoPlan = 3 });
            // Filtering by the company id must yield exactly one company, since Single throws
            // otherwise.
            var renovada = ((ListarUsuarioEmpresaViewModel)((ViewResult)Identidad.Controlador(new UsuarioController()).ListarUsuarioEmpresa(null, null, empresa.IdEmpresa)).Model).Empresas.Single();
            Identidad.Controlador(new UsuarioController()).Eliminar(usuario.Id);

            Assert.Equal(usuario.Id, empresa.IdUsuario);
            Assert.Equal("Textiles Andes S.A.", empresa.RazonSocial);
            // The company has no plan name until it is renewed, and renewing with plan type 3 is
            // expected to show "Plan Ilimitado".
            Assert.Null(empresa.Plan);
            Assert.Equal("Plan Ilimitado", renovada.Plan);
            Assert.Contains("Usuario: 1790000014001", Identidad.CorreoPara("textiles@ejemplo.ec"));
            Assert.DoesNotContain(((ListarUsuarioEmpresaViewModel)((ViewResult)Identidad.Controlador(new UsuarioController()).ListarUsuarioEmpresa(null, null, null)).Model).Empresas, e => e.Ruc == "1790000014001");
            Assert.Null(Identidad.Buscar("1790000014001"));
        }

        [Fact]
        public void El_formulario_de_empresa_cliente_se_llena_con_datos_del_SRI_sin_tipo_de_persona()
        {
            // The SRI data has no persona type, and the form must still render with the business
            // name copied into RazonSocial.
            var vista = Identidad.Controlador(new UsuarioController()).RegistrarUsuarioEmpresa(new Efacturity.Logic.Services.DatosPersonaSri { razonSocial = "Bazar Sur", personaSociedad = null });

            Assert.Equal("Bazar Sur", ((PerfilUsuarioViewModel)Assert.IsType<ViewResult>(vista).Model).RazonSocial);
        }
    }
}
