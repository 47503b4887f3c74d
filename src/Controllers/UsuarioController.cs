/*
 * Serves the MVC pages and JSON endpoints for company accounts and their users. These cover
 * editing one's own company profile and logo, registering, editing, listing and deleting company
 * users, renewing a company plan, showing plan details, self-registration of external users, and
 * looking up a RUC with the SRI. Most reads and writes go through configuracionUsuarioClient, and
 * the dropdown lists come from classCombos and are placed in the ViewBag. Identity accounts are
 * created, given roles and reset through UserManager and RoleManager, while a few pages query the
 * Entity Framework context directly. Outcomes are stored as a notification in TempData, built by
 * alertController, so they survive the redirect that follows almost every POST.
 */
using ZalviDex.Clases;
using Agricola.Seguridad.Context;
using Agricola.Seguridad.Entidades;
using AgricolaData;
using Base.Infraestructure.Data.Security.Entities;
using AgricolaData.ViewModel;
using AgricolaData.Entities;
using AgricolaMVC.Views.Helpers;
using ZalviDex.Services;
using ZalviDex.Services.Enum;
using Efacturity.Models.General.ConfiguracionUsuarioViewModels;
using Base.Infraestructure.Security.Managers;
using Efacturity.Logic.Services;
using Efacturity.Logic.Usuarios;
using Efacturity.Logic.Validar;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using NLog;
using Base.Infraestructure.Data.Security.ViewModels;
using ZalviDex.EmailServerManager;
using Base.Infraestructura.Data;
using Efacturity.Logic.General;
using Efacturity.Models.Sri.RetencionModels;
using Microsoft.Owin;
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using AgricolaMVC.Controllers;
using AgricolaData.ViewModel.EmailViewModels;

namespace ZalviDex.Controllers
{
    public class UsuarioController : Controller
    {
        /// <summary>
        /// Assigned only by the constructor that takes managers; otherwise null, so the UserManager
        /// property falls back to the OWIN context.
        /// </summary>
        protected BaseUserManager _userManager;
        protected BaseRoleManager _roleManager;
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Entity Framework context queried directly for TipoPersonas, Users, Personas and
        /// PlanesxUsuarios, outside the client service.
        /// </summary>
        private MelroraData.Context _context = new MelroraData.Context();
        public Base.Infraestructura.Data.BaseDbContext dbSeguridad = new Base.Infraestructura.Data.BaseDbContext("DefaultConnection");
        private ClassCombos classCombos = new ClassCombos();
        /// <summary>
        /// Created only by the parameterless constructor, as is ConsultaRuc; the constructor taking
        /// managers leaves both unassigned.
        /// </summary>
        private Efacturity.Logic.Usuarios.ConfiguracionesUsuariosClient configuracionUsuarioClient;
        /// <summary>
        /// Used only to build the notification payload that is written to TempData["notification"]
        /// before each redirect.
        /// </summary>
        private AlertController alertController = new AlertController();
        private CConsultaSri ConsultaRuc;

        public UsuarioController()
        {
            _context = new MelroraData.Context();
            configuracionUsuarioClient = new ConfiguracionesUsuariosClient();
            ConsultaRuc = new CConsultaSri();
        }

        /// <summary>
        /// Lets callers supply the identity managers; the other fields keep only their inline
        /// initializers here.
        /// </summary>
        public UsuarioController(BaseUserManager userManager, BaseRoleManager roleManager)
        {
            UserManager = userManager;
            RoleManager = roleManager;
        }

        public BaseUserManager UserManager
        {
            get
            {
                // An injected manager wins; otherwise it is resolved from the current request's
                // OWIN context on every access, without being cached, so this needs a live
                // HttpContext.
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
                // GetUserManager<T> is a typed lookup in the OWIN environment, so it returns the
                // BaseRoleManager instance registered there for the request.
                return _roleManager ?? HttpContext.GetOwinContext().GetUserManager<BaseRoleManager>();
            }

            private set
            {
                _roleManager = value;
            }
        }

        #region Mi Perfil

        /// <summary>
        /// Renders the profile view with an empty model; no data is loaded.
        /// </summary>
        public ActionResult PerfilUsuario()
        {
            var modelo = new ItemUsuarioPerfilViewModel();
            return View(modelo);
        }

        public ActionResult Perfil()
        {
            // The client decides which company is loaded; each combo below is then built with that
            // company's current value preselected.
            var modelo = configuracionUsuarioClient.CargarDatosEmpresa();
            ViewBag.IdActividadEconomica = classCombos.ListarComboProfesión(modelo.IdActividadEconomica);
            ViewBag.IdTipoContribuyenteRimpe = classCombos.ListarComboContribuyenteRimpe(modelo.IdTipoContribuyenteRimpe);
            ViewBag.IdTipoExportador = classCombos.ListarComboTipoExportador(modelo.IdTipoExportador);
            ViewBag.IdTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoPersona);
            // The combo expects a long?, so a present NumDecimales is widened and a null stays
            // null.
            ViewBag.NumDecimales = classCombos.ListarComboNumDecimales(modelo.NumDecimales != null ? (long?)modelo.NumDecimales : null);
            ViewBag.NumerodeResolucion = classCombos.ListarResoluciones(modelo.NumerodeResolucion);

            return View(modelo);
        }

        /// <summary>
        /// Order matters: the logo is written to disk and its path stored before the regime checks
        /// run, so a submission rejected by those checks still replaces the logo.
        /// </summary>
        [HttpPost]
        public ActionResult Perfil(PerfilUsuarioViewModel modelo)
        {
            try
            {
                // Stays empty when no file is posted, and nothing below reads it outside the logo
                // branch.
                string SubPath = "";
                if (modelo.ArchivoLogo != null)
                {
                    // The check below traces like this: for a RUC of 0999999999001 the path ends
                    // in LogosEmpresas\0999999999001\, GetDirectoryName applied twice yields the
                    // LogosEmpresas folder, and that must equal GetDirectoryName of the
                    // LogosEmpresas root; a RUC containing separators or ".." gives a different
                    // parent and is rejected. The extension is lowercased before it is compared
                    // with ExtensionesLogo.
                    SubPath = Server.MapPath("/LogosEmpresas/" + modelo.Ruc + "/");
                    // La carpeta del logo es la del RUC, dentro de /LogosEmpresas/; el logo, una imagen.
                    if (Path.GetDirectoryName(Path.GetDirectoryName(SubPath)) != Path.GetDirectoryName(Server.MapPath("/LogosEmpresas/")) || !ConfiguracionesUsuariosClient.ExtensionesLogo.Contains(Path.GetExtension(modelo.ArchivoLogo.FileName).ToLower()))
                    {
                        // The message lists the allowed extensions joined with ", ".
                        TempData["notification"] = alertController.Alerts("Registro", "Verifique sus datos. El logo debe ser una imagen (" + string.Join(", ", ConfiguracionesUsuariosClient.ExtensionesLogo) + ") y el RUC un número valido", NotificationType.error);
                        return RedirectToAction("Perfil", "Usuario", new { area = "" });
                    }
                    if (!Directory.Exists(SubPath))
                    {
                        Directory.CreateDirectory(SubPath);
                    }
                    // Every existing file in the folder is removed first, so that a new logo with
                    // a different extension (logo.jpg after logo.png) leaves exactly one logo
                    // behind.
                    DirectoryInfo di = new DirectoryInfo(SubPath);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        file.Delete();
                    }
                    // The stored name is always "logo" plus the uploaded extension in its original
                    // case, e.g. Foto.PNG becomes logo.PNG.
                    modelo.ArchivoLogo.SaveAs(SubPath + "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName));
                    // Runs before NombreImagen and RutaImagen are assigned just below, so the
                    // client receives the values posted with the form; EditarMiEmpresa later
                    // receives the new ones.
                    ModeloBaseRespuesta respuesta = configuracionUsuarioClient.GuardarRutaImagen(modelo);

                    modelo.NombreImagen = "logo" + Path.GetExtension(modelo.ArchivoLogo.FileName);
                    // A full physical path on the server, not a URL.
                    modelo.RutaImagen = Path.Combine(SubPath, modelo.NombreImagen);
                }

                if (modelo.EsContribuyenteEspecial)
                {
                    // A special contributor must give a resolution number of at least three
                    // characters; null or empty is rejected.
                    if (string.IsNullOrEmpty(modelo.ResolucionContribuyenteEspecial) || modelo.ResolucionContribuyenteEspecial.Length < 3)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Verifique sus datos. Como Contribuyente Especial debe de agregar un No. Resolución de Contribuyente Especial valido", NotificationType.error);
                        return RedirectToAction("Perfil", "Usuario", new { area = "" });
                    }
                }

                if (modelo.EsContribuyenteRimpe)
                {
                    // Zero means no Rimpe type was chosen in the dropdown.
                    if (modelo.IdTipoContribuyenteRimpe == 0)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Verifique sus datos. Como Contribuyente Rimpe debe de seleccionar un Tipo de Contribuyente Rimpe", NotificationType.error);
                        return RedirectToAction("Perfil", "Usuario", new { area = "" });
                    }
                }


                // At least one of the four regime flags must be set, or nothing is saved.
                if (!modelo.EsContribuyenteEspecial && !modelo.EsContribuyenteRimpe && !modelo.EsContribuyenteGeneral && !modelo.EsContribuyenteSimplificadoSociedades)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique sus datos. Debe de seleccionar por lo menos un Regimen", NotificationType.error);
                    return RedirectToAction("Perfil", "Usuario", new { area = "" });
                }

                // The response is not inspected; the success notification follows whenever no
                // exception is thrown.
                ModeloBaseRespuesta respuestaEdicion = configuracionUsuarioClient.EditarMiEmpresa(modelo);

                TempData["notification"] = alertController.Alerts("Registro", "Se registraron correctamente los datos de la empresa.", NotificationType.success);
                return RedirectToAction("Index", "Home", new { area = "" });
            }
            catch (Exception)
            {
                // Any exception, including disk errors from the logo steps, ends here with a
                // generic message and a redirect to Home.
                TempData["notification"] = alertController.Alerts("Registro", "Error al guardar la información.", NotificationType.error);
                return RedirectToAction("Index", "Home", new { area = "" });
            }
        }

        #endregion

        #region Registro Usuario Empresa
        /// <summary>
        /// Reachable without login; when SRI lookup data is supplied it prefills the form,
        /// otherwise the empty model is shown.
        /// </summary>
        [AllowAnonymous]
        public ActionResult RegistrarUsuarioEmpresa(DatosPersonaSri GetDatosSri = null)
        {
            var modelo = new PerfilUsuarioViewModel();
            var mailService = new MailService();

            // Combos are built with no preselected value for a new registration.
            ViewBag.IdActividadEconomica = classCombos.ListarComboProfesión();
            ViewBag.IdTipoContribuyenteRimpe = classCombos.ListarComboContribuyenteRimpe();
            ViewBag.IdTipoExportador = classCombos.ListarComboTipoExportador();
            ViewBag.IdTipoPersona = classCombos.ListarComboTipoPersona();
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa();
            ViewBag.NumDecimales = classCombos.ListarComboNumDecimales();
            ViewBag.NumerodeResolucion = classCombos.ListarResoluciones();
            if (GetDatosSri != null)
            {
                // The RUC is left empty rather than copied from the SRI data, and most contact
                // fields are reset to empty strings below.
                modelo.IdTipoPersona = 0;
                modelo.Ruc = "";
                modelo.RazonSocial = GetDatosSri.razonSocial;
                modelo.NombreComercial = GetDatosSri.nombreComercial?.ToString() ?? "";
                // Only a case-insensitive "NO" clears the accounting obligation; null or any other
                // value, e.g. "SI", sets it to true.
                if (GetDatosSri.obligado != null && GetDatosSri.obligado.ToUpper() == "NO")
                    modelo.ObligadollevarContabilidad = false;
                else
                    modelo.ObligadollevarContabilidad = true;

                // "PERSONA NATURAL" maps to the active TipoPersona named "Natural"; any other
                // value, including null, maps to "Jurídica". The id falls back to 0 if no active
                // row matches.
                if (GetDatosSri.personaSociedad?.ToUpper() == "PERSONA NATURAL")
                {
                    var TipoPersona = _context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre == "Natural");
                    modelo.IdTipoPersona = TipoPersona?.IdTipoPersona ?? 0;
                }
                else
                {
                    var TipoPersona = _context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre == "Jurídica");
                    modelo.IdTipoPersona = TipoPersona?.IdTipoPersona ?? 0;
                }
                modelo.EsContribuyenteEspecial = false;
                modelo.NumerodeResolucion = "";
                modelo.IdTipoExportador = 0;

                // Only the exact value "RIMPE" marks the company as Rimpe, and its type is left at
                // 0 for the user to choose.
                if (GetDatosSri.claseContribuyente != "")
                {
                    if (GetDatosSri.claseContribuyente == "RIMPE")
                    {
                        modelo.EsContribuyenteRimpe = true;
                        modelo.IdTipoContribuyenteRimpe = 0;
                    }
                }
                modelo.AgenteRetencíon = false;
                modelo.Ciudad = "";
                modelo.Movil = "";
                modelo.Telefono = "";
                modelo.Correo = "";
                modelo.DireccionDomiciaria = "";
                modelo.IdActividadEconomica = 0;
                modelo.LogoEmpresa = "";
                modelo.ActividadEconomica = "";
                // Two decimals is the default precision offered for a new company.
                modelo.NumDecimales = 2;
                modelo.RutaImagen = "";
                modelo.NombreImagen = "";
                modelo.IdTipoPlan = 0;
            }

            return View(modelo);
        }

        /// <summary>
        /// Flow: look up the identity user whose cedula equals the RUC, check the regimes, create
        /// the company data, reset that user's password to a generated one, and email the RUC and
        /// the new password.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RegistrarUsuarioEmpresa(PerfilUsuarioViewModel modelo)
        {

            try
            {
                // The identity user must already exist for this RUC, because its Id is passed to
                // the client and used for the password reset.
                var ApplicationUser = RazorIdentityHelper.GetUserByCedula(modelo.Ruc);

                // Fails with a redirect to Perfil, unlike the other outcomes, which go to
                // ListarUsuarioEmpresa.
                if (!modelo.EsContribuyenteEspecial && !modelo.EsContribuyenteRimpe && !modelo.EsContribuyenteGeneral && !modelo.EsContribuyenteSimplificadoSociedades)
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique los datos ingresados. Debe de seleccionar por lo menos un Regimen", NotificationType.error);
                    return RedirectToAction("Perfil", "Usuario", new { area = "" });
                }


                ModeloBaseRespuesta respuestaCreacion = configuracionUsuarioClient.CreaUsuarioEmpresa(modelo, ApplicationUser.Id);
                var contrasena = configuracionUsuarioClient.GenerarContrasena();
                // Once this succeeds the old password no longer works; if the email below then
                // throws, the catch shows an error although the data and password were already
                // changed.
                await UserManager.ManualResetPasswordAsync(ApplicationUser.Id, contrasena);

                var nuevoUsuario = new Credenciales()
                {
                    UserName = modelo.Ruc,
                    Password = contrasena
                };

                // The plain generated password travels only in this welcome email, with the RUC as
                // user name.
                await new MailService().SendWelcomeEmail(modelo.Correo, nuevoUsuario);



                TempData["notification"] = alertController.Alerts("Datos de mi empresa - Registro", "Se registraron los datos de su empresa, de manera exitosa.", NotificationType.success);
            }
            catch (Exception)
            {
                // Any failure, from the lookup to the email, collapses into this single generic
                // message.
                TempData["notification"] = alertController.Alerts("Datos de mi empresa - Registro", "Ocurrio un error inesperado", NotificationType.error);
            }

            return RedirectToAction("ListarUsuarioEmpresa");
        }
        #endregion

        #region Editar Usuario Empresa
        public ActionResult EditarUsuarioEmpresa(Int64 IdUsuario)
        {
            // Loads the company data for the given user; IdUsuario is then taken from the request
            // value, and the plan-type combo is added for this view.
            var modelo = configuracionUsuarioClient.CargarDatosUsuarioEmpresa(IdUsuario);
            modelo.IdUsuario = IdUsuario;
            ViewBag.IdActividadEconomica = classCombos.ListarComboProfesión(modelo.IdActividadEconomica);
            ViewBag.IdTipoContribuyenteRimpe = classCombos.ListarComboContribuyenteRimpe(modelo.IdTipoContribuyenteRimpe);
            ViewBag.IdTipoExportador = classCombos.ListarComboTipoExportador(modelo.IdTipoExportador);
            ViewBag.IdTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoPersona);
            ViewBag.NumDecimales = classCombos.ListarComboNumDecimales(modelo.NumDecimales != null ? (long?)modelo.NumDecimales : null);
            ViewBag.IdTipoPlan = classCombos.ListarComboTipoPlan(modelo.IdTipoPlan);

            return View(modelo);
        }
        [HttpPost]
        public async Task<ActionResult> EditarUsuarioEmpresa(PerfilUsuarioViewModel modelo)
        {
            try
            {
                // The identity user is found by RUC, and its Id identifies whose company data the
                // client updates.
                var ApplicationUser = RazorIdentityHelper.GetUserByCedula(modelo.Ruc);

                // The response is not inspected; only an exception produces the error
                // notification.
                ModeloBaseRespuesta respuestaEdicion = configuracionUsuarioClient.EditarUsuarioEmpresa(modelo, ApplicationUser.Id);

                TempData["notification"] = alertController.Alerts("Datos de mi empresa - Registro", "Se editaron correctamente los datos del cliente de manera exitosa.", NotificationType.success);
            }
            catch (Exception)
            {
                TempData["notification"] = alertController.Alerts("Datos de mi empresa - Edición", "Ocurrio un error inesperado", NotificationType.error);
            }

            return RedirectToAction("ListarUsuarioEmpresa");
        }
        #endregion

        #region Renovar Plan Empresa
        public ActionResult RenovarPlanEmpresa(Int64 IdEmpresa)
        {
            // Loads the company and plan data for the given company id, with each combo
            // preselected from it.
            var modelo = configuracionUsuarioClient.CargarDatosRenovacionPlanEmpresa(IdEmpresa);
            ViewBag.IdActividadEconomica = classCombos.ListarComboProfesión(modelo.IdActividadEconomica);
            ViewBag.IdTipoContribuyenteRimpe = classCombos.ListarComboContribuyenteRimpe(modelo.IdTipoContribuyenteRimpe);
            ViewBag.IdTipoExportador = classCombos.ListarComboTipoExportador(modelo.IdTipoExportador);
            ViewBag.IdTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoPersona);
            ViewBag.NumDecimales = classCombos.ListarComboNumDecimales(modelo.NumDecimales != null ? (long?)modelo.NumDecimales : null);
            ViewBag.IdTipoPlan = classCombos.ListarComboTipoPlan(modelo.IdTipoPlan);

            return View(modelo);
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<ActionResult> RenovarPlanEmpresa(PerfilUsuarioRenovarPlanViewModel modelo)
        {
            try
            {
                var ApplicationUser = RazorIdentityHelper.GetUserByCedula(modelo.Ruc);
                // The only action in this region that checks the client's result: on failure the
                // client's own Mensaje is shown to the user.
                var respuesta = configuracionUsuarioClient.GuardarRenovacionPlanEmpresa(modelo, ApplicationUser.Id);
                if (respuesta.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Datos de mi empresa - Registro", "Se renovo correctamente el plan.", NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Renovar Plan Empresa - Edición", respuesta.Mensaje, NotificationType.error);
                }
                
            }
            catch (Exception)
            {
                TempData["notification"] = alertController.Alerts("Datos de mi empresa - Edición", "Ocurrio un error inesperado", NotificationType.error);
            }

            return RedirectToAction("ListarUsuarioEmpresa");
        }
        #endregion

        #region TipoPlan

        public ActionResult TipoPlan()
        {
            // The session holds the user id as text; if it is missing the user is sent to login,
            // and if it does not parse the id stays 0.
            Int64 IdUsuarioSesion = 0;

            string idUsuario = null;
            if (Session["_IdUsuario"] != null)
            {
                idUsuario = Session["_IdUsuario"].ToString();

                Int64.TryParse(idUsuario, out IdUsuarioSesion);
            }

            #region Usuarios Planes
            var ApplicationUser = _context.Users.FirstOrDefault(c => c.Id == 1);
            var persona = new Persona();
            var planUsuarioElegido = new PlanesxUsuarios();
            if (idUsuario == null)
            {
                return RedirectToAction("Login", "Seguridad", new { area = "" });
            }

            Int64.TryParse(idUsuario, out IdUsuarioSesion);

            // Only active rows for the session user are used; with no try/catch here, a user
            // lacking an active Persona or plan row raises NullReferenceException on the property
            // reads below.
            planUsuarioElegido = _context.PlanesxUsuarios.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuarioSesion);
            persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuarioSesion);
            #endregion

            TipoPlanViewModel modelo = new TipoPlanViewModel();
            modelo.IdUsuario = ApplicationUser.Id;
            modelo.Ruc = persona.Ruc;
            modelo.RazonSocial = persona.RazonSocial;
            modelo.NombreComercial = persona.NombreComercial;
            modelo.Nombre = "";
            modelo.Ciudad = persona.Ciudad;
            modelo.Telefono = persona.Telefono;
            modelo.Correo = persona.Correo;
            modelo.Movil = persona.Movil;
            modelo.Direccion = persona.Direccion;
            modelo.ActividadEconomica = "";
            modelo.TipoPlanContratado = "";
            // The annual value, validity and document count are copied from the user's active
            // plan; the name, economic activity and plan-type fields are left as empty strings.
            modelo.ValorAnual = planUsuarioElegido.Valor;
            modelo.VigenciaPlan = planUsuarioElegido.VigenciaPlan;
            modelo.CantidadDocumentosContratados = planUsuarioElegido.CantidadDocumentosEmitidos;
            modelo.CantidadDocumentosDisponibles = planUsuarioElegido.CantidadDocumentosEmitidos;

            return View(modelo);
        }
        #endregion

        #region Registrar Usuario

        /// <summary>
        /// Builds an empty user model with IdUsuario 0 and the current time as the last password
        /// change, plus the company combos.
        /// </summary>
        public ActionResult RegistrarUsuario()
        {
            long IdUsuario = 0;
            string stringIdUsuario = null;
            if (Session["_IdUsuario"] != null)
            {
                stringIdUsuario = Session["_IdUsuario"].ToString();
                Int64.TryParse(stringIdUsuario, out IdUsuario);
            }

            Int64.TryParse(stringIdUsuario, out IdUsuario);

            #region Usuarios Planes
            var ApplicationUser = _context.Users.FirstOrDefault(c => c.Id == 1);
            #endregion

            Cat_UsuariosViewModel modelo = new Cat_UsuariosViewModel();
            modelo.FechaUltimoCambioClave = DateTime.Now;
            modelo.IdUsuario = 0;

            ViewBag.IdActividadEconomica = classCombos.ListarComboProfesión();
            ViewBag.IdTipoContribuyenteRimpe = classCombos.ListarComboContribuyenteRimpe();
            ViewBag.IdTipoExportador = classCombos.ListarComboTipoExportador();
            ViewBag.IdTipoPersona = classCombos.ListarComboTipoPersona();

            return View(modelo);
        }

        [HttpPost]
        public ActionResult RegistrarUsuario(Cat_UsuariosViewModel modelo)
        {
            try
            {
                TempData["MensajeExito"] = "Se registro correctamente el Usuario.";
            }
            catch (Exception)
            {
                TempData["MensajeError"] = "Error al Registrar la Empresa.";
                throw;
            }
            return RedirectToAction("Listar");
        }
        #endregion

        #region SecuenciaDocumento
        /// <summary>
        /// Prepares the same empty user model and combos as RegistrarUsuario for the
        /// document-sequence view.
        /// </summary>
        public ActionResult SecuenciaDocumento()
        {
            long IdUsuario = 0;
            string stringIdUsuario = null;
            if (Session["_IdUsuario"] != null)
            {
                stringIdUsuario = Session["_IdUsuario"].ToString();
                Int64.TryParse(stringIdUsuario, out IdUsuario);
            }

            Int64.TryParse(stringIdUsuario, out IdUsuario);

            Cat_UsuariosViewModel modelo = new Cat_UsuariosViewModel();
            modelo.FechaUltimoCambioClave = DateTime.Now;
            modelo.IdUsuario = 0;

            ViewBag.IdActividadEconomica = classCombos.ListarComboProfesión();
            ViewBag.IdTipoContribuyenteRimpe = classCombos.ListarComboContribuyenteRimpe();
            ViewBag.IdTipoExportador = classCombos.ListarComboTipoExportador();
            ViewBag.IdTipoPersona = classCombos.ListarComboTipoPersona();
            return View(modelo);
        }
        #endregion
        #region Eliminar Usuario Empresa

        /// <summary>
        /// Requires the anti-forgery token posted with the form; both outcomes redirect back to the
        /// list.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(Int64 IdUsuario)
        {
            try
            {

                // The response is not inspected; only an exception leads to the error message.
                ModeloBaseRespuesta eliminarUsuario = configuracionUsuarioClient.Eliminar(IdUsuario);

                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro del usuario.", NotificationType.success);
                return RedirectToAction("ListarUsuarioEmpresa");
            }
            catch (Exception ex)
            {
                // The exception text is appended after a <br>, so the notification is expected to
                // render HTML.
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro del usaurio.<br>" + ex.Message.ToString(), NotificationType.error);
                return RedirectToAction("ListarUsuarioEmpresa");
            }

        }

        #endregion

        #region Listar Usuario Empresa

        /// <summary>
        /// Every filter is optional; null dates or company are passed straight to the client, and
        /// the selected company is preselected in the combo.
        /// </summary>
        public ActionResult ListarUsuarioEmpresa(DateTime? FechaDesde, DateTime? FechaHasta, Int64? IdEmpresa)
        {
            var modelo = new ListarUsuarioEmpresaViewModel();
            modelo = configuracionUsuarioClient.CargarDatosClientes(FechaDesde, FechaHasta, IdEmpresa);
            ViewBag.IdEmpresa = classCombos.ListarComboEmpresa(IdEmpresa);
            return View(modelo);
        }
        #endregion

        #region Registrar Usuario Externo
        [AllowAnonymous]
        public ActionResult RegistrarUsuarioExterno()
        {
            var modelo = new UsuarioExternoViewModel();
            // Returned as a partial view, so the form can be embedded in another page.
            return PartialView("_RegistroUsuarioExterno", modelo);
        }

        /// <summary>
        /// Answers with JSON instead of redirects: Success=false carries either the validation
        /// conflicts, a required-fields message, or the text of any exception.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<ActionResult> RegistrarUsuarioExterno(UsuarioExternoViewModel model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    //Revision de usuario existente
                    var respuesta = configuracionUsuarioClient.ValidarDatosNuevoUsuario(model);

                    // A non-empty list means some data already belongs to an existing user; the
                    // items are joined with ", ", e.g. ["Ruc", "Correo"] becomes "Ruc, Correo".
                    if (respuesta.Count > 0)
                    {
                        string mensajeRespuesta = "";
                        foreach (var respuestaValidacion in respuesta)
                        {
                            if (mensajeRespuesta.Length > 0)
                                mensajeRespuesta = mensajeRespuesta + ", " + respuestaValidacion;
                            else
                                mensajeRespuesta += respuestaValidacion;
                        }
                        return Json(new { Success = false, Message = "Existe usuario con los siguientes datos: " + mensajeRespuesta });
                    }




                    //Guardar en DB Seguridad
                    bool guardoSeguridad = await CrearUsuarioExternoDbSeguridad(model);
                    if (!guardoSeguridad)
                    {
                        // Thrown so that the catch below returns this text as the JSON message.
                        throw new Exception("Error al registrar nuevo usuario.");
                    }
                    return Json(new { Success = true, Message = "Registro exitoso, se enviaron las credenciales al correo registrado." });
                }
                return Json(new { Success = false, Message = "Error: Revise que todos los campos requeridos esten llenados." });
            }
            catch (Exception e)
            {
                return Json(new { Success = false, Message = e.Message });
            }
        }

        private async Task<bool> CrearUsuarioDbSeguridad(UsuarioExternoViewModel model)
        {
            var nuevoUsuario = new BaseUser()
            {
                UserName = model.Ruc,
                Nombres = model.NombreComercial,
                Celular = model.Movil,
                Apellidos = model.NombreComercial,
                TipoUsuario = "Administrador Empresa",
                Cedula = model.Ruc,
                Email = model.Correo
            };

            var contrasena = configuracionUsuarioClient.GenerarContrasena();
            var adminresult = await UserManager.CreateAsync(nuevoUsuario, contrasena);
            var IdUsuarioSesion = User.Identity.GetUserId<long>();
            var IdEmpresa = RazorIdentityHelper.GetEmpresaUsuarioId(IdUsuarioSesion, nuevoUsuario.Id);

            if (adminresult.Succeeded)
            {
                var role = RoleManager.FindByName("Administrador Empresa");
                var roleresult = await RoleManager.FindByIdAsync(role.Id);
                await UserManager.AddToRoleAsync(nuevoUsuario.Id, roleresult.Name);

                configuracionUsuarioClient.CreaUsuarioEmpresaExterno(model, nuevoUsuario.Id);

                var nuevaCuenta = new Credenciales()
                {
                    UserName = model.Ruc,
                    Password = contrasena,
                };

                var mailService = new MailService();
                await mailService.SendWelcomeEmail(model.Correo, nuevaCuenta);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the identity account for an external user: the RUC serves as both user name and
        /// cedula, and the trade name fills both Nombres and Apellidos.
        /// </summary>
        private async Task<bool> CrearUsuarioExternoDbSeguridad(UsuarioExternoViewModel model)
        {
            var nuevoUsuario = new BaseUser()
            {
                UserName = model.Ruc,
                Nombres = model.NombreComercial,
                Celular = model.Movil,
                Apellidos = model.NombreComercial,
                TipoUsuario = "Externo",
                Cedula = model.Ruc,
                Email = model.Correo
            };

            // The generated password is kept here only long enough to create the account and email
            // it.
            var contrasena = configuracionUsuarioClient.GenerarContrasena();
            var adminresult = await UserManager.CreateAsync(nuevoUsuario, contrasena);
            // On an anonymous request there is no user id claim, and GetUserId<long> then yields
            // 0.
            var IdUsuarioSesion = User.Identity.GetUserId<long>();
            var IdEmpresa = RazorIdentityHelper.GetEmpresaUsuarioId(IdUsuarioSesion, nuevoUsuario.Id);

            // When creation fails, the identity errors are dropped and false is returned; the
            // caller turns that into an exception.
            if (adminresult.Succeeded)
            {
                // The "Externo" role must exist; its name is looked up, re-read by Id, and
                // assigned to the new account.
                var role = RoleManager.FindByName("Externo");
                var roleresult = await RoleManager.FindByIdAsync(role.Id);
                await UserManager.AddToRoleAsync(nuevoUsuario.Id, roleresult.Name);

                // The company data is stored only after the account and role exist, because it is
                // keyed by the new user's Id.
                configuracionUsuarioClient.CreaUsuarioEmpresaExterno(model, nuevoUsuario.Id);

                var nuevaCuenta = new Credenciales()
                {
                    UserName = model.Ruc,
                    Password = contrasena,
                };

                var mailService = new MailService();
                await mailService.SendWelcomeEmail(model.Correo, nuevaCuenta);
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Only a 13-character RUC is looked up; any other length returns an object with every
        /// field unset.
        /// </summary>
        [HttpPost]
        public JsonResult GetDatosSri(string ruc)
        {
            var respuesta = new DatosPersonaSriEfacturity();
            if (ruc.Length == 13)
            {
                long Id = User.Identity.GetUserId<long>();

                var respuesta2 = ConsultaRuc.GetRucSri(ruc);
                // A null result or the exact error text " No existe contribuyente con ese Ruc",
                // leading space included, also leaves the response empty.
                if (respuesta2 != null && respuesta2.Error != " No existe contribuyente con ese Ruc")
                {
                    respuesta.numeroRuc = respuesta2.numeroRuc;
                    respuesta.razonSocial = respuesta2.razonSocial;
                    // Null text fields from the SRI are turned into empty strings so the client
                    // script gets strings throughout.
                    respuesta.nombreComercial = respuesta2.nombreComercial ?? "";
                    respuesta.estadoPersonaNatural = respuesta2.estadoPersonaNatural ?? "";
                    respuesta.estadoSociedad = respuesta2.estadoSociedad ?? "";
                    respuesta.claseContribuyente = respuesta2.claseContribuyente ?? "";
                    respuesta.obligado = respuesta2.obligado ?? "";
                    respuesta.actividadContribuyente = respuesta2.actividadContribuyente ?? "";
                    respuesta.personaSociedad = respuesta2.personaSociedad ?? "";
                    respuesta.subtipoContribuyente = respuesta2.subtipoContribuyente ?? "";
                    if (respuesta2.personaEstablecimientos != null)
                        if (respuesta2.personaEstablecimientos.Count > 0)
                            foreach (var establecimiento in respuesta2.personaEstablecimientos)
                            {
                                // Only establishments of type "MAT" are used; if several match,
                                // the last one overwrites the type and address.
                                if (establecimiento.tipoEstablecimiento == "MAT")
                                {
                                    respuesta.tipoEstablecimiento = establecimiento.tipoEstablecimiento;
                                    respuesta.direccionCompleta = establecimiento.direccionCompleta;
                                }
                            }
                }
            }

            // Returned as JSON to this POST; the default JsonRequestBehavior would reject a GET.
            return Json(respuesta);
        }
    }
}
