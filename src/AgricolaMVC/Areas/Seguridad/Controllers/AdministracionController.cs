/*
 * Serves the Seguridad area's administration pages: uploading and toggling notification-file
 * records, listing users by role, creating and editing users, manual password and SRI portal-key
 * resets, the plan summary and the company-user screens. UserManager and RoleManager come from the
 * injected fields or, when those are null, from the OWIN context. Most data work goes through the
 * shared _context field, while the upload action opens its own context and transaction. Role lists
 * and dropdowns are limited by the Prioridad of the logged-in user's first role. POST actions
 * mostly put an alert from alertController into TempData["notification"] and redirect to a list
 * action such as CreateUser or RegistrarArchivoNotificacion.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaData.ViewModel.EmailViewModels;
using AgricolaMVC.Views.Helpers;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.EmailServerManager;
using ZalviDex.Services.Enum;
using MelroraData;
using Base.Infraestructura.Data;
using Base.Infraestructure.Data.Security.Entities;
using Base.Infraestructure.Data.Security.ViewModels;
using Base.Infraestructure.Security.Managers;
using Efacturity.Logic;
using Efacturity.Logic.General;
using Efacturity.Logic.LecturaXMLFactura;
using Efacturity.Logic.Usuarios;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace AgricolaMVC.Areas.Seguridad.Controllers
{
    /// <summary>
    /// MVC builds a new instance for each request, so every field initialiser below runs once per
    /// request and the contexts live only for that request.
    /// </summary>
    public class AdministracionController : Controller
    {

        /// <summary>
        /// Backing fields for UserManager and RoleManager; they are set only by the injecting
        /// constructor, and while they stay null the properties fetch the managers from OWIN.
        /// </summary>
        protected BaseUserManager _userManager;
        protected BaseRoleManager _roleManager;
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// A separate BaseDbContext on the "DefaultConnection" string; CreateUser reads identity
        /// users from it with Find, and EditarUsuario calls SaveChangesAsync on it.
        /// </summary>
        public BaseDbContext db = new BaseDbContext("DefaultConnection");
        /// <summary>
        /// Shared business-data context used by most actions; the upload POST declares a local
        /// context of the same type, which hides this field inside that method.
        /// </summary>
        protected Context _context = new Context();
        /// <summary>
        /// Supplies the current user id (GetIdUsuario), generated passwords (GenerarContrasena) and
        /// user deletion (EliminarUser) to several actions below.
        /// </summary>
        private ConfiguracionesUsuariosClient claseUsuario = new ConfiguracionesUsuariosClient();
        private ProcesoXMLFactura procesoXMLFactura = new ProcesoXMLFactura();
        private ArchivoOrdenClass classCatalogo = new ArchivoOrdenClass();
        private ArchivoP12Client ClaseArchivo = new ArchivoP12Client();
        private AlertController alertController = new AlertController();
        private ClassCombos classCombos = new ClassCombos();
        private PlanClass MiPlan = new PlanClass();
        private FacturacionClass ClaseFacturacion = new FacturacionClass();
        [HttpPost]
        public async Task<ActionResult> RegistrarArchivoNotificacion(FormCollection fc, HttpPostedFileBase archivoFirmaElectronica)
        {
            // A local context is used so that the transaction below covers exactly the reads and
            // writes of this action.
            using (Context _context = new Context())
            {
                using (var transaction = _context.Database.BeginTransaction())
                {
                    try
                    {
                        // claveFirma is a fixed non-empty literal, so whether the next branch runs
                        // depends only on whether a file was posted.
                        var claveFirma = "fc[clav].ToString()";
                        if (((archivoFirmaElectronica != null)) && (!string.IsNullOrEmpty(claveFirma)))
                        {
                            var archivoP12Dto = new ArchivoP12Dto();
                            archivoP12Dto = ClaseArchivo.ConfigurarArchivoP12(claveFirma);
                            // SubirArchivoMensaje turns the posted file into a
                            // MensajeArchivoNotificacion entity; a null result is treated as a
                            // failed upload.
                            var archivoSubido = await ClaseFacturacion.SubirArchivoMensaje(archivoFirmaElectronica);

                            if (archivoSubido == null)
                            {
                                TempData["notification"] = alertController.Alerts("Archivo notificacion - Registro", "La electrónica, proporcionada no son correctas", NotificationType.error);
                                // Nothing has been saved yet at this point, so rolling back only
                                // closes the transaction before the redirect.
                                transaction.Rollback();
                                return RedirectToAction("RegistrarArchivoNotificacion");
                            }

                            // Earlier active records are switched off first; the GET action lists
                            // only rows with Activo set, so they leave that list.
                            var listadoArchivos = _context.MensajeArchivoNotificacions.Where(c => c.Activo).ToList();
                            foreach (var item in listadoArchivos)
                            {
                                item.Activo=false;
                            }
                            archivoSubido.ActivarMensaje = "";
                            _context.MensajeArchivoNotificacions.Add(archivoSubido);
                            // One SaveChanges writes both the deactivations and the insert, and
                            // Commit then makes them permanent together.
                            _context.SaveChanges();
                            transaction.Commit();
                            TempData["notification"] = alertController.Alerts("Archivo notificacion - Registro","Se registro correctamente archivo notificacion", NotificationType.success);
                            return RedirectToAction("RegistrarArchivoNotificacion");
                        }
                        else
                        {
                            // No file was posted; the transaction is left uncommitted and is
                            // disposed with the using block.
                            TempData["notification"] = alertController.Alerts("Archivo notificacion - Registro", "Doc., son requeridos", NotificationType.error);
                            return RedirectToAction("RegistrarArchivoNotificacion");
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any failure is logged with its stack trace and the transaction is rolled
                        // back, so neither the deactivations nor the insert persist.
                        _logger.Error("CARGAR FIRMA ELECTRONICA: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
                        transaction.Rollback();
                        TempData["notification"] = alertController.Alerts("Archivo notificacion - Registro", "Ocurrio un error inesperado. Intente más tarde", NotificationType.error);
                        return RedirectToAction("RegistrarArchivoNotificacion");
                    }
                }
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long id)
        {
            var registroNotificacion = _context.MensajeArchivoNotificacions.Find(id);
            registroNotificacion.Activo = false;
            registroNotificacion.FechaEliminacion = DateTime.Now;
            registroNotificacion.UsuarioEliminacion =User.Identity.Name;
            _context.SaveChanges();
            TempData["notification"] = alertController.Alerts("Notificar - Eliminar", "Se elimino correctamente la notificacion", NotificationType.success);
            return RedirectToAction("RegistrarArchivoNotificacion");
        }
        /// <summary>
        /// Flips ConfirmacionMensajeNotificacion, so calling it twice restores the first state; the
        /// same success message is shown whichever way it flips.
        /// </summary>
        public ActionResult ActivarNotificacion(long id)
        {
            var registroNotificacion = _context.MensajeArchivoNotificacions.Find(id);
            if (registroNotificacion.ConfirmacionMensajeNotificacion)
            {
                registroNotificacion.ConfirmacionMensajeNotificacion = false;
            }
            else
            {
                registroNotificacion.ConfirmacionMensajeNotificacion = true;
            }
            // The elimination date and user fields are reused here as a last-change stamp for the
            // toggle.
            registroNotificacion.FechaEliminacion = DateTime.Now;
            registroNotificacion.UsuarioEliminacion = User.Identity.Name;
            _context.SaveChanges();
            TempData["notification"] = alertController.Alerts("Notificacion - Activacion", "Se activo correctamente la notificacion", NotificationType.success);
            return RedirectToAction("RegistrarArchivoNotificacion");
        }

        /// <summary>
        /// Builds the history list shown on the upload page from active records only.
        /// </summary>
        public ActionResult RegistrarArchivoNotificacion()
        {
            var Model = new ListItemHistoricoCargaArchivo();
            var UserId = User.Identity.GetUserId<long>();
            // Every row is active because of the filter, so Activo is the constant "ACTIVO";
            // ValidoHasta shows "NOTIFICADO" when the confirmation flag is set and is empty
            // otherwise, and CompanyIssuer carries the stored file path.
            var listadoArchivos = _context.MensajeArchivoNotificacions.Where(c => c.Activo).Select(e => new ItemHistoricoCargaArchivo
            {
                Activo = "ACTIVO",
                FechaCarga = e.FechaCreacion.Value,
                ValidoHasta = e.ConfirmacionMensajeNotificacion? "NOTIFICADO": "",
                CompanyIssuer = e.RutaArchivo,
                IdArchivo = e.IdMensajeNotificacion,
            }).ToList();
            Model.Items = listadoArchivos;
            
            return View(Model);
        }

        /// <summary>
        /// Used by the default MVC controller factory; the managers are then resolved from OWIN on
        /// each access.
        /// </summary>
        public AdministracionController()
        {
        }

        /// <summary>
        /// Lets the managers be supplied directly, which bypasses the OWIN lookup in the
        /// properties.
        /// </summary>
        public AdministracionController(BaseUserManager userManager, BaseRoleManager roleManager)
        {
            UserManager = userManager;
            RoleManager = roleManager;
        }

        public BaseUserManager UserManager
        {
            get
            {
                // The OWIN lookup runs on every read while the field is null; the result is not
                // stored in the field.
                return _userManager ?? HttpContext.GetOwinContext().GetUserManager<BaseUserManager>();
            }
            private set
            {
                _userManager = value;
            }
        }

        public BaseRoleManager RoleManager
        {
            get
            {
                // GetUserManager<T> returns whatever instance of T was registered in the OWIN
                // context, so it works for the role manager as well.
                return _roleManager ?? HttpContext.GetOwinContext().GetUserManager<BaseRoleManager>();
            }
            private set
            {
                _roleManager = value;
            }
        }

        //
        // GET: /Seguridad/
        public ActionResult Index(long? recentId, DateTime?FechaRgistro)
        {
            var user = new List<Base.Infraestructure.Data.Security.ViewModels.RoleUserListViewModel>();

            var UserId = User.Identity.GetUserId<long>();
            // Only the first role of the logged-in user counts; First throws if that user has no
            // roles.
            var RoleId = UserManager.FindById(UserId)?.Roles?.First()?.RoleId;
            var Primaria = RoleManager.FindById(RoleId.Value);
            // The Prioridad of that role decides which roles AvailableEditRolesUsuarioFinal
            // returns.
            var roles = RoleManager.AvailableEditRolesUsuarioFinal(Primaria.Prioridad).ToList();
            foreach (var userrole in roles)
            {
                var listusu = new Base.Infraestructure.Data.Security.ViewModels.RoleUserListViewModel
                {
                    Id = userrole.Id,
                    Nombre = userrole.Plural,
                    Bloqueado = userrole.Sistema,
                    Descripcion = userrole.Descripcion,
                };

                // Runs one user query per listed role.
                var ListarUsuario = UserManager.GetUsersInRole(userrole.Id);
                listusu.Usuarios = ListarUsuario.Select(c => new Base.Infraestructure.Data.Security.ViewModels.RoleUserListItemViewModel
                {
                    Id = c.Id,
                    Usuario = c.UserName,
                    Celular = c.Celular,
                    Nombres = c.Nombres,
                    Apellidos = c.Apellidos,
                   FechaRegistro = c.FechaRegistro,
                }).ToList();
                user.Add(listusu);
            }
            return View(user);
        }


        /// <summary>
        /// Same grouping as Index, but starts from AvailableEditRoles and then narrows the result
        /// by role name.
        /// </summary>
        public ActionResult IndexSeguridades(long? recentId)
        {
            var user = new List<Base.Infraestructure.Data.Security.ViewModels.RoleUserListViewModel>();

            var UserId = User.Identity.GetUserId<long>();
            var RoleId = UserManager.FindById(UserId)?.Roles?.First()?.RoleId;
            var Primaria = RoleManager.FindById(RoleId.Value);
            // The match is on Plural, not Name; for example, a role whose Plural is "Contador" is
            // dropped even when AvailableEditRoles returns it.
            var roles = RoleManager.AvailableEditRoles(Primaria.Prioridad).Where(c=> c.Plural == "AdministradorEmpresa" || c.Plural=="Digitador" || c.Plural == "Vendedor").ToList();

            //aqui se estan recogiendo solo los roles disponibles 
            foreach (var userrole in roles)
            {
                var listusu = new Base.Infraestructure.Data.Security.ViewModels.RoleUserListViewModel
                {
                    Id = userrole.Id,
                    Nombre = userrole.Plural,
                    Bloqueado = userrole.Sistema,
                    Descripcion = userrole.Descripcion,
                };

                var ListarUsuario = UserManager.GetUsersInRole(userrole.Id);
                listusu.Usuarios = ListarUsuario.Select(c => new Base.Infraestructure.Data.Security.ViewModels.RoleUserListItemViewModel
                {
                    Id = c.Id,
                    Usuario = c.UserName,
                    Celular = c.Celular,
                    Nombres = c.Nombres,
                    Apellidos = c.Apellidos,
                    FechaRegistro = c.FechaRegistro,
                }).ToList();
                user.Add(listusu);
            }
            return View(user);
        }

        /// <summary>
        /// ChildActionOnly lets this run only from inside a view, through Html.Action or
        /// Html.RenderAction, and never from a direct URL.
        /// </summary>
        [ChildActionOnly]
        public PartialViewResult ListaUsuarioRol(Base.Infraestructure.Data.Security.ViewModels.RoleUserListViewModel model)
        {
            return PartialView(model);
        }



        //
        // GET: /Seguridad/RegistrarUsuario
        [HttpGet]
        public async Task<ActionResult> RegistrarUsuario(int? idRol)
        {
            // When idRol names an existing role, the form opens with that role preselected and
            // flagged as chosen; an unknown id leaves the form unchanged.
            var model = new Base.Infraestructure.Data.Security.ViewModels.RegisterNewUserViewModel();
           
            var UserId = User.Identity.GetUserId<long>();
            var empresaUsuario = RazorIdentityHelper.GetEmpresaId(User.Identity);
            model.IdEmpresa = empresaUsuario;
            if (idRol != null)
            {
                var rol = await RoleManager.FindByIdAsync(idRol.GetValueOrDefault());
                if (rol != null)
                {
                    model.Rol = rol.Name;
                    model.RolSeleccionado = true;
                    model.IdRol = idRol.Value;
                }
            }
            // The role dropdown is limited by the priority of the logged-in user's first role, the
            // same rule used by Index.
            var roleId = UserManager.FindById(User.Identity.GetUserId<long>())?.Roles?.First()?.RoleId;
            var Primaria = RoleManager.FindById(roleId.Value);
            ViewBag.IdRol = new SelectList(RoleManager.AvailableEditRolesUsuarioFinal(Primaria.Prioridad), "Id", "Name", model.IdRol);
            return View(model);
        }

        //
        // POST: /Seguridad/RegistrarUsuario
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> RegistrarUsuario(Base.Infraestructure.Data.Security.ViewModels.RegisterNewUserViewModel model)
        {

            // The role's Name is copied into TipoUsuario, so the user record carries the role name
            // as well as the role membership added later.
            var Role = RoleManager.FindById(model.IdRol);
            var nuevoUsuario = new Base.Infraestructure.Data.Security.Entities.BaseUser
            {
                UserName = model.Usuario,
                Nombres = model.Nombres,
                Celular = model.Celular,
                Apellidos = model.Apellidos,
                TipoUsuario = Role.Name,
                Cedula = model.Identificacion,
                Email = model.Email,
            };
            var result = await UserManager.CreateAsync(nuevoUsuario, model.Contrasena);
            // Id is read after CreateAsync, once the store has saved the user.
            var newUserId = nuevoUsuario.Id;
            if (result.Succeeded)
            {
                // Called with the creator's id and the new user's id, only after creation
                // succeeded.
                var idEmpresa = RazorIdentityHelper.GetEmpresaUsuarioId(User.Identity.GetUserId<long>(), newUserId);
                var roleInDb = await RoleManager.FindByIdAsync(model.IdRol);
                await UserManager.AddToRoleAsync(nuevoUsuario.Id, roleInDb.Name);




                // recentId passes the new user's id on to the list page.
                return RedirectToAction("IndexSeguridades", new { recentId = nuevoUsuario.Id });
            }

            // Only the first identity error is shown, attached to the Usuario field.
            ModelState.AddModelError("Usuario", result.Errors.First());

            var roleID = UserManager.FindById(User.Identity.GetUserId<long>())?.Roles?.First()?.RoleId;
            var role = RoleManager.FindById(roleID.Value);

            // The dropdown is rebuilt because ViewBag does not survive from the GET request.
            ViewBag.IdRol = new SelectList(RoleManager.AvailableEditRolesUsuarioFinal(role.Prioridad), "Id", "Name", model.IdRol);
            return View(model);
        }

        [HttpGet]
        public async Task<ActionResult> RegistrarUsuarioExterno()
        {
           
            return View();
        }
        [HttpPost]

        public async Task<ActionResult> RegistrarUsuarioExterno(Base.Infraestructure.Data.Security.ViewModels.UsuarioExternoViewModel model)
        {

            // The RUC serves as both user name and Cedula, and the commercial name fills both
            // Nombres and Apellidos.
            if (ModelState.IsValid)
            {
                var nuevoUsuario = new BaseUser
                {
                    UserName = model.Ruc,
                    Nombres = model.NombreComercial,
                    Celular = model.Movil,
                    Apellidos =model.NombreComercial,
                    TipoUsuario = "Administrador Empresa",
                    Cedula = model.Ruc,
                    Email = model.Correo,
                };
                // The generated password is sent to the user by e-mail after the account is
                // created.
                var contrasena = claseUsuario.GenerarContrasena();
              var result =  await UserManager.CreateAsync(nuevoUsuario, contrasena);
                var UserId = User.Identity.GetUserId<long>();
                // This runs before result.Succeeded is checked, so it is called whether or not
                // CreateAsync succeeded.
                var idEmpresa = RazorIdentityHelper.GetEmpresaUsuarioId(UserId, nuevoUsuario.Id);

                if (result.Succeeded)
                {
                    // The role is found under the name "Administrador Empresa" with a space, while
                    // RegistrarUsuarioExternoAsync uses "AdministradorEmpresa" without one.
                    BaseUserRole role = RoleManager.FindByName("Administrador Empresa");
                    var roleInDb = await RoleManager.FindByIdAsync(role.Id);
                    await UserManager.AddToRoleAsync(nuevoUsuario.Id, roleInDb.Name);
                    await new MailService().SendWelcomeEmail(model.Correo, new Credenciales { UserName = model.Ruc, Password = contrasena });

                    return RedirectToAction("IniciarSesion");
                }
                // Success, failed creation and invalid input all redirect to IniciarSesion, so the
                // caller cannot tell these cases apart from the response.
                return RedirectToAction("IniciarSesion");
            }

            return RedirectToAction("IniciarSesion");
        }
        [HttpGet]
        public async Task<ActionResult> ReseteoManualClaveSRI()
        {
            long userId = claseUsuario.GetIdUsuario();

            var usuario = await UserManager.FindByIdAsync(userId);


            if (usuario == null)
            {
                return HttpNotFound();
            }

            // The key belongs to the company, reached through the first active user-company link.
            var usuarioEmpresaQuery = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == userId);

            var result = new IdentityResult();

            var EmpresaUsuario = usuarioEmpresaQuery.FirstOrDefault().Empresa;

            ManualPasswordResetViewModelSRI viewModel = new ManualPasswordResetViewModelSRI
            {
                Id = usuario.Id,
                Usuario = usuario.UserName,
                Contrasena = EmpresaUsuario.ClavePortalSRI,
            };


            return View(viewModel);
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ReseteoManualClaveSRI(ManualPasswordResetViewModelSRI viewModel)
        {

            var userId = claseUsuario.GetIdUsuario();



            var usuario = await UserManager.FindByIdAsync(userId);


            if (usuario == null)
            {
                return HttpNotFound();
            }


            if (ModelState.IsValid)
            {
                var usuarioEmpresaQuery = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == userId);

                var result = new IdentityResult();

                var EmpresaUsuario = usuarioEmpresaQuery.FirstOrDefault().Empresa;

                // Checked before the assignment below, because afterwards the old value is no
                // longer available.
                var sinClavePrevia = string.IsNullOrEmpty(EmpresaUsuario.ClavePortalSRI);

                EmpresaUsuario.ClavePortalSRI = viewModel.Contrasena;
                // The key is saved before any SRI call, so it stays saved even if a later fetch
                // fails.
                _context.SaveChanges();

                if(sinClavePrevia)
                {
                    // First key for this company: ObtenerFacturaSRI is called for every month from
                    // 1 to the current month of the current year; in April that makes four calls,
                    // for months 1, 2, 3 and 4.
                    var mestotal = DateTime.Now.Month;

                    for (int i = 1; i <= mestotal; i++)
                    {
                        string result1 = await procesoXMLFactura.ObtenerFacturaSRI(EmpresaUsuario.Ruc, EmpresaUsuario.ClavePortalSRI, 0, i, 0, DateTime.Now.Year, EmpresaUsuario);

                    }
                }
                else
                {
                    // A key already existed, so only the current month is fetched, and the fifth
                    // argument is 1 instead of 0.
                    var cod1 = await procesoXMLFactura.ObtenerFacturaSRI(EmpresaUsuario.Ruc, EmpresaUsuario.ClavePortalSRI, 0, DateTime.Now.Month, 1, DateTime.Now.Year, EmpresaUsuario);
                }

                TempData["notification"] = alertController.Alerts("Registro", "Se actualizo correctamente su clave SRI", NotificationType.success);
                return RedirectToAction("Index", "Home", new { area = "", mensaje = "" });
            }

            ModelState.AddModelError("Contrasena", ModelState.Values.First().Errors.ToString());
            TempData["notification"] = alertController.Alerts("Registro", "Error al actualizar su clave.", NotificationType.error);



            // Email and user name are reloaded from the stored user so that the redisplayed form
            // shows them.
            viewModel.Email = usuario.Email;
            viewModel.Usuario = usuario.UserName;
            return View(viewModel);
        }

        [HttpGet]
        public async Task<ActionResult> ReseteoManualClaveUsuario(long id)
        {


            var usuario = await UserManager.FindByIdAsync(id);


            if (usuario == null)
            {
                return HttpNotFound();
            }

            ManualPasswordResetViewModel viewModel = new ManualPasswordResetViewModel
            {
                Id = usuario.Id,
                Usuario = usuario.UserName
            };


            return View(viewModel);
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ReseteoManualClaveUsuario(ManualPasswordResetViewModel viewModel)
        {


            // The user comes from the posted Id, so this POST can target any account the form
            // names.
            var id = viewModel.Id;

            var usuario = await UserManager.FindByIdAsync(id);


            if (usuario == null)
            {
                return HttpNotFound();
            }


            if (ModelState.IsValid)
            {
                // ManualResetPasswordAsync sets the new password directly, without the old
                // password or a reset token.
                var result = await UserManager.ManualResetPasswordAsync(usuario.Id, viewModel.Contrasena);

                if (result.Succeeded)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Se actualizo correctamente su clave", NotificationType.success);
                    return RedirectToAction("Index", "Home", new { area = "", mensaje = "" });
                }

                // Only the first identity error is shown, on the password field, and the form is
                // redisplayed.
                ModelState.AddModelError("Contrasena", result.Errors.First());
                TempData["notification"] = alertController.Alerts("Registro", "Error al actualizar su clave.", NotificationType.error);
            }

            viewModel.Email = usuario.Email;
            viewModel.Usuario = usuario.UserName;
            return View(viewModel);
        }

        [HttpGet]
              public async Task<ActionResult> ReseteoManualClave()
        {
            long userId = claseUsuario.GetIdUsuario();

            var usuario = await UserManager.FindByIdAsync(userId);


            if (usuario == null)
            {
                return HttpNotFound();
            }

            ManualPasswordResetViewModel viewModel = new ManualPasswordResetViewModel
            {
                Id = usuario.Id,
                Usuario = usuario.UserName
            };


            return View(viewModel);
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ReseteoManualClave(ManualPasswordResetViewModel viewModel)
        {

            // The posted Id is not used; the account always comes from GetIdUsuario, so this form
            // changes only the caller's own password.
            var userId = claseUsuario.GetIdUsuario();

    

            var usuario = await UserManager.FindByIdAsync(userId);


            if (usuario == null)
            {
                return HttpNotFound();
            }


            if (ModelState.IsValid)
            {
                var result = await UserManager.ManualResetPasswordAsync(usuario.Id, viewModel.Contrasena);

                if (result.Succeeded)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Se actualizo correctamente su clave", NotificationType.success);
                    return RedirectToAction("Index", "Home", new { area = "", mensaje = "" });
                }

                ModelState.AddModelError("Contrasena", result.Errors.First());
                TempData["notification"] = alertController.Alerts("Registro", "Error al actualizar su clave.", NotificationType.error);
            }



            viewModel.Email = usuario.Email;
            viewModel.Usuario = usuario.UserName;
            return View(viewModel);
        }
        [HttpGet]
        public async Task<ActionResult> EditarUsuario(long id)
        {
            var usuario = await UserManager.FindByIdAsync(id);
            if (usuario == null)
            {
                return HttpNotFound();
            }
            var rol = UserManager.FindById(id)?.Roles?.First();
            var role = RoleManager.FindById(rol.RoleId);
            EditUserViewModel viewModel = new EditUserViewModel
            {
                Id = usuario.Id,
                Usuario = usuario.UserName,
                Celular = usuario.Celular,
                Nombres = usuario.Nombres,
                Apellidos = usuario.Apellidos,
                Identificacion = usuario.Cedula,
                IdEmpresa = usuario.IdEmpresa.GetValueOrDefault(),
                Email = usuario.Email,
                IdRol = role.Id,
            };
            // The role options here depend on the priority of the edited user's role, not on the
            // logged-in user's role.
            ViewBag.IdRol = new SelectList(RoleManager.AvailableEditRolesUsuarioFinal(role.Prioridad), "Id", "Name", viewModel.Id);

            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> EditarUsuario(EditUserViewModel viewModel)
        {
            var usuario = await UserManager.FindByIdAsync(viewModel.Id);
            if (usuario == null)
            {
                return HttpNotFound();
            }

            // Uniqueness is checked only when the name changes, so keeping one's own name does not
            // count as taken.
            if (usuario.UserName != viewModel.Usuario)
            {
                var checkUser = await UserManager.FindByNameAsync(viewModel.Usuario);
                if (checkUser != null)
                {
                    ModelState.AddModelError("Usuario", "Este nombre de usuario no esta disponible");
                }

            }

            if (ModelState.IsValid)
            {
                // A role change is a removal from the first current role followed by addition to
                // the new one, so the user keeps exactly one of the two.
                if (usuario?.Roles?.First().RoleId != viewModel.IdRol)
                {
                    var currentRole = await RoleManager.FindByIdAsync(usuario.Roles.First().RoleId);
                    var newRole = await RoleManager.FindByIdAsync(viewModel.IdRol);
                    await UserManager.RemoveFromRoleAsync(usuario.Id, currentRole.Name);
                    await UserManager.AddToRoleAsync(usuario.Id, newRole.Name);
                }

                if (usuario.UserName != viewModel.Usuario)
                {
                    usuario.UserName = viewModel.Usuario;
                }

                usuario.Nombres = viewModel.Nombres;
                usuario.Apellidos = viewModel.Apellidos;
                // FechaModificacion is set on every successful save, even if no field changed.
                usuario.FechaModificacion = DateTime.Now;
                usuario.Celular = viewModel.Celular;
                usuario.Cedula = viewModel.Identificacion;
                usuario.Email = viewModel.Email;

                var userUpdate = await UserManager.UpdateAsync(usuario);
                await db.SaveChangesAsync();
                if (userUpdate.Succeeded)
                {
                    return RedirectToAction("IndexSeguridades");
                }

                ModelState.AddModelError("", userUpdate.Errors.First());
            }
            // After a failed save the dropdown offers every role, unlike the filtered list in the
            // GET action.
            ViewBag.IdRol = new SelectList(RoleManager.Roles, "Id", "Name", viewModel.IdRol);




            
            return View(viewModel);
        }



        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EliminarUser(long IdUsuario)
        {
            try
            {
                var EliminarUser = claseUsuario.EliminarUser(IdUsuario);
                if (EliminarUser.Exitoso == true)
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro del usuario.", NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro del usuario.<br>", NotificationType.error);
                }
                // Success and reported failure both return to CreateUser, while an exception goes
                // to ListarUsuarioEmpresa with the exception text appended to the alert.
                return RedirectToAction("CreateUser");
            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro del usuario.<br>" + ex.Message.ToString(), NotificationType.error);
                return RedirectToAction("ListarUsuarioEmpresa");
            }

        }



        /// <summary>
        /// Creates a company-administrator account and reports the outcome as true or false instead
        /// of redirecting.
        /// </summary>
        public async Task<bool> RegistrarUsuarioExternoAsync(Base.Infraestructure.Data.Security.ViewModels.UsuarioExternoViewModel model)
        {

            // The role is looked up before the user is created, but its Id is only used after
            // creation succeeds.
            var role = RoleManager.FindByName("AdministradorEmpresa");
            var nuevoUsuario = new Base.Infraestructure.Data.Security.Entities.BaseUser
            {
                UserName = model.Usuario,
                Nombres = model.NombreComercial,
                Celular = model.Movil,
                Apellidos = model.NombreComercial,
                TipoUsuario =  "AdministradorEmpresa",
                Cedula = model.Ruc,
                Email = model.Correo,               
            };
            var contrasena = claseUsuario.GenerarContrasena();
            var result = await UserManager.CreateAsync(nuevoUsuario, contrasena);
            var UserId = User.Identity.GetUserId<long>();
            var idEmpresa = RazorIdentityHelper.GetEmpresaUsuarioId(UserId, nuevoUsuario.Id);

            if (result.Succeeded)
            {

                var roleInDb = await RoleManager.FindByIdAsync(role.Id);
                await UserManager.AddToRoleAsync(nuevoUsuario.Id, roleInDb.Name);
                // The account name from model.Usuario and the generated password are e-mailed to
                // the new user.
                await new MailService().SendWelcomeEmail(model.Correo, new Credenciales { UserName = model.Usuario, Password = contrasena });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the plan summary page for the current user's company from PlanClass data and the
        /// active plan row.
        /// </summary>
        public ActionResult PerfilPlan()
        {
            var Model = new MiPlanViewModel();            
            var Id = claseUsuario.GetIdUsuario();
            var Empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == Id);
            // With no active company link, or a user id of 0, an error alert is shown and the
            // empty model goes to the view.
            if (Empresa != null && Id != 0)
            {
                var PlanActual = new PlanesxUsuarios();                
                var DocumentosDisponiblesPlanAnterior = MiPlan.DocumentosDisponiblesPlanAnterior(Empresa.IdEmpresa);
                var RespuestaMiplan = MiPlan.DocumentosDisponiblesXEmpresa(Empresa.IdEmpresa);
                var ListaTipoPlanes = _context.TipoPlanes.Where(c => c.Activo).ToList();
                if (RespuestaMiplan != null)
                {
                    // The active plan is matched by company, not by user.
                    PlanActual = _context.PlanesxUsuarios.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa);
                    Model.FechaInicialPlan = RespuestaMiplan.FechaInicioPlan;
                    Model.FechaFinPlan = RespuestaMiplan.FechaFinalPlan;
                    Model.FechaFinPlan = RespuestaMiplan.FechaFinalPlan;
                    // The "dddd, dd MMMM yyyy" pattern with the es-ES culture writes day and month
                    // names in Spanish.
                    Model.FechaInicialPlanString = Model.FechaInicialPlan.ToString("dddd, dd MMMM yyyy", new CultureInfo("es-ES"));
                    Model.EsIlimitado = RespuestaMiplan.EsPlanIlimitado;
                    // The end-date text comes from the stored plan row, while FechaFinPlan comes
                    // from PlanClass, so the two can differ.
                    Model.FechaFinPlanString = PlanActual.FechaFinalPlan.ToString("dddd, dd MMMM yyyy", new CultureInfo("es-ES"));

                    // The catalogue is cut down to the active plan's type, so each entry added
                    // below has PlanEscogido set to true.
                    ListaTipoPlanes = ListaTipoPlanes.Where(c => c.IdTipoPlan == PlanActual.IdTipoPlan).ToList();
                    ListaTipoPlanes.ForEach(c => {
                        var TipoPlanViewModel = new TipoPlanViewModel();
                        TipoPlanViewModel.CantidadDocumentosContratados = c.CantidaDocumentosContratados;
                        TipoPlanViewModel.CantUsuariosPlan = c.CantUsuarios;
                        TipoPlanViewModel.TipoPlanContratado = c.Nombre;
                        TipoPlanViewModel.CodigoPlan = c.Codigo;
                        TipoPlanViewModel.PlanEscogido = PlanActual.IdTipoPlan == c.IdTipoPlan;
                        TipoPlanViewModel.ValorAnual = c.Valor;
                        TipoPlanViewModel.VigenciaPlan = c.DuracionMeses;
                        Model.CatalogoPlanes.Add(TipoPlanViewModel);
                        // Set inside the loop, but the value is the same on every pass.
                        Model.CantDocumentosDisponibles = RespuestaMiplan.CantidadDocumentosDisponibles;
                    });

                }
                else
                {
                    // When PlanClass returns nothing, the view receives a null model.
                    Model = null;
                }

            }
            else
            {
                TempData["notification"] = alertController.Alerts("Mi plan", "Ocurrió un error al consultar la información actual de su plan", NotificationType.error);
            }
                     return View("PerfilPlan",Model);
        }

        /// <summary>
        /// Lists the users of the logged-in user's company and decides whether the page may offer a
        /// create button.
        /// </summary>
        public ActionResult CreateUser()
        {
            var ListaUsuarios = new ListUsuariosEmpresariales();
            long IdUserLogeado = User.Identity.GetUserId<long>();
            var UsuariosxEmpresarial = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUserLogeado).Select(c => c.IdUsuario).ToList();
            var PlanQueTieneActivo = _context.PlanesxUsuarios.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUserLogeado);
            // The user list is filled only when the user's own active plan allows more than one
            // user; otherwise the view gets an empty list object.
            if (PlanQueTieneActivo != null && PlanQueTieneActivo.TipoPlanes.CantUsuarios > 1)
            {
                var SoloEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUserLogeado);
                var EmpresaUserLogeado = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdEmpresa == SoloEmpresa.IdEmpresa).ToList();
                var idEmpresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == SoloEmpresa.IdEmpresa);
                var Users = new List<UserEmpresarial>();
                foreach (var user in EmpresaUserLogeado)
                {
                    if (user.Activo == true)
                    {
                        var userEmpresarial = new UserEmpresarial();
                        // Identity users are read from the separate BaseDbContext, looked up by
                        // primary key.
                        var userDb = db.Users.Find( new object[] { user.IdUsuario });
                        userEmpresarial.Apellidos = userDb.Apellidos;
                        userEmpresarial.Celular = userDb.Celular;
                        userEmpresarial.Correo = userDb.Email;
                        // FechaRegistro is converted with the server's current culture.
                        userEmpresarial.FechaRegistro = userDb.FechaRegistro.ToString().Trim();
                        userEmpresarial.Identificacion = userDb.Cedula;
                        userEmpresarial.Nombres = userDb.Nombres;
                        userEmpresarial.Usuario = userDb.UserName;
                        userEmpresarial.IdUsuario = userDb.Id;

                        Users.Add(userEmpresarial);
                    }
                }
                // Creation is allowed while the count is below the plan limit; with CantUsuarios
                // 3, two active users allow it and three do not.
                if (Users != null && Users.Count < PlanQueTieneActivo.TipoPlanes.CantUsuarios)
                {
                    ListaUsuarios.CrearUsuarios = true;
                }
                else
                {
                    ListaUsuarios.CrearUsuarios = false;
                }
                ListaUsuarios.Users = Users;
            }

            return View("CrearUsuarioEmpresa", ListaUsuarios);
        }

        [HttpGet]
        public ActionResult FormularioCrearUsuarioEmpresarial(long? id)
        {
            var model = new Base.Infraestructure.Data.Security.ViewModels.RegisterNewUserViewModel();
            try
            {
                var UserId = User.Identity.GetUserId<long>();
                long idEmpresa = 0;
                // This lookup takes the first link of the user whether active or not, unlike the
                // Activo filter used elsewhere.
                var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == UserId);
                idEmpresa = usuarioEmpresa.IdEmpresa;
                model.IdEmpresa = idEmpresa;
                var roleId = UserManager.FindById(User.Identity.GetUserId<long>())?.Roles?.First()?.RoleId;
                var Primaria = RoleManager.FindById(roleId.Value);
                // Only the Contador and Vendedor roles are offered in this modal.
                ViewBag.IdRol = new SelectList(RoleManager.Roles.Where(c => c.Name.Equals("Contador") || c.Name.Equals("Vendedor")), "Id", "Name", model.IdRol);
                ViewBag.IdEstablecimiento = classCombos.ListarComboEstablecimientoxEmpresaRegistroUsuario(null, idEmpresa);

            }
            catch (Exception ex)
            {
                _logger.Error("FORMULARIO USUARIO EMPRESA: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
            }
            return PartialView("~/Areas/Seguridad/Views/Administracion/_ModalCrearUsuarioEmpresa.cshtml", model);
        }

        [HttpPost]
        public async Task<ActionResult> CreateUserEmpresa(Base.Infraestructure.Data.Security.ViewModels.RegisterNewUserViewModel model)
        {
            try
            {
                // Only a model with Id 0, meaning a new user, is processed; any other id falls
                // through to the final redirect.
                if (model.Id == 0)
                {
                    var Role = RoleManager.FindById(model.IdRol);
                    var roleId = UserManager.FindById(User.Identity.GetUserId<long>())?.Roles?.First()?.RoleId;
                    var Primaria = RoleManager.FindById(roleId.Value);
                    ViewBag.IdRol = new SelectList(RoleManager.Roles.Where(c => !c.Name.Equals("Developers") && !c.Name.Equals("Administrador") && !c.Name.Equals("Administrador Empresa")), "Id", "Name", model.IdRol);
                    // The user name combines the trimmed identification and the role name, so
                    // identification "1234" as Vendedor becomes "1234_Vendedor", and the same
                    // person can hold one account per role.
                    var UserName = model.Identificacion.Trim()+"_"+Role.Name;
                    var user = UserManager.Users.FirstOrDefault(c=>c.UserName.Equals(UserName));
                    long IdUserLogeado = User.Identity.GetUserId<long>();
                    var EmpresaUserLogeado = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUserLogeado);
                    // The plan is looked up through the company of the creator's first active
                    // link.
                    var PlanContratado = _context.PlanesxUsuarios.FirstOrDefault(c => c.Activo && c.IdEmpresa == EmpresaUserLogeado.FirstOrDefault().IdEmpresa);
                    var tipoplanes = _context.TipoPlanes.FirstOrDefault(c => c.Activo && c.IdTipoPlan == PlanContratado.IdTipoPlan);
                    var UsuariosEmpxEntities = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUserLogeado).ToList();

                    // An establishment value of 0 marks the creator's own active link as covering
                    // all establishments, and this is saved before any of the checks below.
                    if (model.IdEstablecimiento != null && model.IdEstablecimiento == 0)
                    {
                        foreach (var usuarioEmpresa in UsuariosEmpxEntities)
                        {
                            if (usuarioEmpresa.IdUsuario == IdUserLogeado)
                            {
                                var UsuEmpx = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUserLogeado);
                                UsuEmpx.TodosEstablecimientos = true;
                                _context.SaveChanges();
                            }
                        }
                    
                    }

                    if (user !=null)
                    {
                        // A duplicate name ends the request with an alert of type success, not
                        // error.
                        TempData["notification"] = alertController.Alerts("Registro Usuario Empresa", "El usuario "+UserName+", ya se encuentra registrado." , NotificationType.success);
                        return RedirectToAction("CreateUser");
                    }
                    else  if (_context.UsuariosxEmpresas.Count(c => c.Activo && c.IdEmpresa == PlanContratado.IdEmpresa) >= tipoplanes.CantUsuarios)
                    {
                        TempData["notification"] = alertController.Alerts("Registro Usuario Empresa", "No se pudo crear su usuario, debido a que el plan con el que ud. cuenta (" + tipoplanes.Nombre.ToUpper() + "), tiene una capacidad de " + tipoplanes.CantUsuarios + " usuario(s)", NotificationType.error);
                        return RedirectToAction("CreateUser");
                    }
                    else
                    {
                        IdentityResult result;
                        {
                            var nuevoUsuario = new Base.Infraestructure.Data.Security.Entities.BaseUser
                            {
                                UserName = UserName.Trim(),
                                Nombres = model.Nombres.Trim(),
                                Celular = model.Celular.Trim(),
                                Apellidos = model.Apellidos.Trim(),
                                TipoUsuario = Role.Name,
                                Cedula = model.Identificacion.Trim(),
                                Email = model.Email.Trim(),
                            };
                            var contrasena = claseUsuario.GenerarContrasena();
                            result = await UserManager.CreateAsync(nuevoUsuario, contrasena);
                            var newUserId = nuevoUsuario.Id;
                            if (result.Succeeded)
                            {
                                var idEmpresa = RazorIdentityHelper.GetEmpresaUsuarioId(IdUserLogeado, nuevoUsuario.Id);
                                var roleInDb = await RoleManager.FindByIdAsync(model.IdRol);
                                var UsuarioEmpxempresarial = new UsuariosxEmpresa();
                                // A link for the new id may already exist; if so it is updated,
                                // otherwise a new active link to the company from
                                // GetEmpresaUsuarioId is added.
                                UsuarioEmpxempresarial = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == nuevoUsuario.Id);
                                if(UsuarioEmpxempresarial !=null)
                                {
                                    // A null or 0 establishment means access to all
                                    // establishments; any other value ties the user to that one
                                    // establishment.
                                    if(model.IdEstablecimiento == 0 || model.IdEstablecimiento == null)
                                    {
                                        UsuarioEmpxempresarial.TodosEstablecimientos = true;
                                    }
                                    else
                                    {
                                        UsuarioEmpxempresarial.IdEstablecimiento = model.IdEstablecimiento.GetValueOrDefault();
                                        UsuarioEmpxempresarial.TodosEstablecimientos = false;                      
                                    }
                                    _context.SaveChanges();
                                }
                                else
                                {
                                    UsuarioEmpxempresarial = new UsuariosxEmpresa { Activo = true, FechaCreacion = DateTime.Now, UsuarioCreacion = User.Identity.Name };
                                    UsuarioEmpxempresarial.IdEmpresa = idEmpresa;
                                    UsuarioEmpxempresarial.IdUsuario = nuevoUsuario.Id;
                                    if (model.IdEstablecimiento == 0 || model.IdEstablecimiento == null)
                                    {
                                        UsuarioEmpxempresarial.TodosEstablecimientos = true;
                                    }
                                    else
                                    {
                                        UsuarioEmpxempresarial.IdEstablecimiento = model.IdEstablecimiento.GetValueOrDefault();
                                        UsuarioEmpxempresarial.TodosEstablecimientos = false;
                                    }
                                    _context.UsuariosxEmpresas.Add(UsuarioEmpxempresarial);
                                    _context.SaveChanges();
                                }



                                // The role is assigned only after the company link is saved.
                                await UserManager.AddToRoleAsync(nuevoUsuario.Id, roleInDb.Name);
                                //////////////////MANDAR MAIL///////////////////
                                var mailService = new MailService();//---------------------MAIL-----CONTRASENA-SIN-ENCRIPTAR
                                Credenciales credenciales = new Credenciales { UserName = nuevoUsuario.UserName, Password = contrasena }; 
                                // The e-mail carries the generated password, which is not stored
                                // anywhere else in readable form.
                                await mailService.SendWelcomeEmail(nuevoUsuario.Email, credenciales);
								TempData["notification"] = alertController.Alerts("Registro Usuario Empresa", "Se registro correctamente el nuevo usuario. Las credenciales, fueron enviadas al correo: " + model.Email, NotificationType.success);
                                // ModelState is cleared so that no posted values are kept for the
                                // next form.
                                ModelState.Clear();
                                return RedirectToAction("CreateUser");
                            }
                        }
                        // Reached only when CreateAsync failed; the first identity error is shown.
                        TempData["notification"] = alertController.Alerts("Registro Usuario Empresa", "Ocurrió un error: " + result.Errors.First(), NotificationType.error);
                    }


                }
            }
            catch(Exception ex)
            {
                // Any exception, including missing role, plan or link records, ends here with its
                // message shown in the alert.
                TempData["notification"] = alertController.Alerts("Registro Usuario Empresa", "Ocurrió un error: " + ex.Message, NotificationType.error);
            }



            // Every path that does not return earlier, including a model with a non-zero Id, ends
            // on the company user list.
            return RedirectToAction("CreateUser");
        }

    }
}
