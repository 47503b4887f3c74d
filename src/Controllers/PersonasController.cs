/*
 * Serves the pages that list, create, edit and delete the personas of the current user's company,
 * plus listings of establishments and points of sale, a bulk upload of personas from a file, an
 * exported report of all personas and a lookup of taxpayer data by a 13-character identifier. Most
 * actions find the current user through ClasePersona.ConsultaUsuario or the Identity user id, find
 * the company through UsuariosxEmpresas, and keep only rows with that IdEmpresa and Activo set.
 * Writes go through PersonasClient, ViewBag dropdown data comes from ClassCombos, and each outcome
 * is reported through TempData["notification"] built by AlertController. The two Session-based
 * listings redirect to Seguridad/Login when no user id is stored.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaMVC.EmailServerManager;
using ZalviDex.Clases;
using ZalviDex.Services.Enum;
using Efacturity.Logic;
using Efacturity.Logic.General;
using Efacturity.Logic.Services;
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Base.Infraestructure.Security.Managers;
using Microsoft.Reporting.WebForms;
using Microsoft.AspNet.Identity;
using NLog;
using Agricola.Seguridad.Entidades;

namespace ZalviDex.Controllers
{
    public class PersonasController : Controller
    {
        protected BaseUserManager _userManager;
        /// <summary>
        /// Named logger used by Registrar and ReporteMaestroPersonas to record exceptions with
        /// their stack traces.
        /// </summary>
        private readonly Logger _logger = LogManager.GetLogger("AppDomainLog");
        private readonly MelroraData.Context _context = new MelroraData.Context();
        /// <summary>
        /// Helper objects are created once per controller instance. ClassCombos supplies the
        /// dropdown data placed in ViewBag, PersonasClient performs the create, edit, delete and
        /// current-user calls, and AlertController formats the notification values stored in
        /// TempData.
        /// </summary>
        ClassCombos classCombos = new ClassCombos();
        PersonasClient ClasePersona = new PersonasClient();
        AgricolaEmailService EmailServerClient = new AgricolaEmailService();
        AlertController alertController = new AlertController();
        ArchivoPersonaClass ArchivoCarga = new ArchivoPersonaClass();

        CConsultaSri ConsultaRuc = new CConsultaSri();

        public PersonasController()
        {
            // Every query in the controller runs on this context for the life of the controller
            // instance.
            _context = new MelroraData.Context();
        }
        // GET: Personas
        public ActionResult Listar(long? IdPersona)
        {
            // Resolves the user, then the user's company link, and uses that company's IdEmpresa
            // to filter personas. A positive IdPersona narrows the list to that one active
            // persona. Null or zero returns every active persona of the company.
            ListarPersonasViewModel Model = new ListarPersonasViewModel();

            ModeloBaseRespuesta UsuarioCompleto = ClasePersona.ConsultaUsuario();
            long IdUsuario = UsuarioCompleto.IdUsuario.GetValueOrDefault();

            UsuariosxEmpresa UsuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            List<Persona> personas = new List<Persona>();
            if (IdPersona != null && IdPersona > 0)
            {
                personas = _context.Personas.Where(c => c.Activo == true && c.IdPersona == IdPersona && c.IdEmpresa == UsuarioEmpresa.IdEmpresa).ToList();
            }
            else
            {
                personas = _context.Personas.Where(c => c.Activo == true && c.IdEmpresa == UsuarioEmpresa.IdEmpresa).ToList();
            }
            if (personas != null)
            {
                // The projection runs in memory after ToList. It reads TipoPersona.Nombre for each
                // row and turns null EsCliente or EsProveedor into false.
                Model.Personas = personas.Select(c => new ItemPersonaViewModel()
                {
                    IdPersona = c.IdPersona,
                    IdTipoTipoPersona = c.IdTipoTipoPersona,
                    NombreTipoTipoPersona = c.TipoPersona.Nombre,
                    EsContribuyenteEspecial = c.EsContribuyenteEspecial,
                    Ruc = c.Ruc,
                    RazonSocial = c.RazonSocial,
                    NombreComercial = c.NombreComercial,
                    Direccion = c.Direccion,
                    Telefono = c.Telefono,
                    Extranjero = c.Extranjero,
                    Correo = c.Correo,
                    Correo2 = c.Correo2,
                    IdUsuario = c.IdUsuario,
                    IdTipoIdentificacion = c.IdTipoIdentificacion,
                    EsCliente = c.EsCliente.GetValueOrDefault(),
                    EsProveedor = c.EsProveedor.GetValueOrDefault()
                }).ToList();
            }

            // The persona dropdown is built from Model.IdPersona on the new view model, not from
            // the IdPersona argument, and is limited to the same company.
            ViewBag.IdPersona = classCombos.ListarComboPersonaEmpresa(Model.IdPersona, UsuarioEmpresa.IdEmpresa);
            return View(Model);
        }

        public ActionResult Registrar()
        {
            // The empty form starts with both role flags false and no preselected item in any of
            // the three dropdowns.
            ItemPersonaViewModel Modelo = new ItemPersonaViewModel();
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(null);
            ViewBag.IdRegimen = classCombos.ListarComboRegimen(null);
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(null);
            Modelo.EsCliente = false;
            Modelo.EsProveedor = false;
            return PartialView("Registrar", Modelo);
        }

        [HttpPost]
        public PartialViewResult Registrar(ItemPersonaViewModel modelo)
        {
            // Success returns the partial at once, with a success alert and a RedirectSuccess
            // header pointing to Listar. Every other path falls through to the shared tail at the
            // end: a rejection from CrearPersona, invalid model state or an exception. The tail
            // sends the accumulated text inside an error alert.
            string error = "";
            try
            {
                if (ModelState.IsValid)
                {
                    string[] listadireccion = modelo.Direccion.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    ModeloBaseRespuesta Respuesta = ClasePersona.CrearPersona(modelo);
                    if (Respuesta.Exitoso==true)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado la persona con éxito", NotificationType.success);
                        ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoTipoPersona);
                        ViewBag.IdRegimen = classCombos.ListarComboRegimen(modelo.IdRegimen);
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                        // HTML helpers prefer values held in ModelState over the model's own
                        // values, so clearing it makes the partial render from modelo.
                        ModelState.Clear();
                        Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                        return PartialView("Registrar", modelo);
                    }
                    else
                    {
                        // The leading space separates the service message from the generic
                        // sentence it is appended to in the final alert.
                        error = " " + Respuesta.Mensaje;
                    }    
                }
                else
                {
                    // Each check appends its own sentence, so all missing fields are reported
                    // together. For example, an empty RazonSocial and an empty Correo give "Debe
                    // ingresar la Razon Social. Debe ingresar el Correo. ".
                    if (string.IsNullOrEmpty(modelo.RazonSocial))
                    {
                        error += "Debe ingresar la Razon Social. ";
                    }
                    if (string.IsNullOrEmpty(modelo.Direccion))
                    {
                        error += "Debe ingresar la dirección. ";
                    }
                    if (string.IsNullOrEmpty(modelo.Correo))
                    {
                        error += "Debe ingresar el Correo. ";
                    }
                    if (modelo.IdTipoTipoPersona <= 0)
                    {
                        error += "Error. Debe seleccionar Tipo de Persona Natural/Juridica";
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, error keeps whatever text was built before the throw, and
                // the shared tail still runs.
                _logger.Error("Personas - Registrar: " + ex.Message + " ST: " + ex.StackTrace);
            }
            // The failure tail also adds the RedirectSuccess header and rebuilds the dropdowns
            // with no selection, so the user's earlier picks are not preselected.
            ModelState.Clear();
            Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(null);
            ViewBag.IdRegimen = classCombos.ListarComboRegimen(null);
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(null);
            TempData["notification"] = alertController.Alerts("Registro", "Hubo un error en el registro. Verifique nuevamente la data ingresada. " + error, NotificationType.error);
            return PartialView("Registrar", modelo);
        }

        public ActionResult Editar(long IdPersona)
        {
            // The persona is loaded only if it is active and belongs to the current user's
            // company. Its fields are then copied into the edit view model.
            long IdUsuario = ClasePersona.ConsultaUsuario().IdUsuario.GetValueOrDefault();
            UsuariosxEmpresa UsuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
            Persona Model = _context.Personas.FirstOrDefault(c => c.Activo == true && c.IdPersona == IdPersona && c.IdEmpresa == UsuarioEmpresa.IdEmpresa);

            ItemPersonaViewModel item = new ItemPersonaViewModel();
            {
                item.IdPersona = Model.IdPersona;
                item.IdTipoTipoPersona = Model.IdTipoTipoPersona;
                // The null-conditional reads leave NombreTipoTipoPersona and NombreRegimen null
                // when the related row is not loaded. Usuario is always sent as an empty string.
                item.NombreTipoTipoPersona = Model.TipoPersona?.Nombre;
                item.EsContribuyenteEspecial = Model.EsContribuyenteEspecial;
                item.Ruc = Model.Ruc;
                item.RazonSocial = Model.RazonSocial;
                item.NombreComercial = Model.NombreComercial;
                item.Direccion = Model.Direccion;
                item.Telefono = Model.Telefono;
                item.Extranjero = Model.Extranjero;
                item.Correo = Model.Correo;
                item.Correo2 = Model.Correo2;
                item.Usuario = "";
                item.IdUsuario = Model.IdUsuario;
                item.IdRegimen = Model.IdRegimen;
                item.NombreRegimen = Model.Regimen?.Descripcion;
                item.EsAgenteRetencion = Model.EsAgenteRetencion;
                item.IdTipoIdentificacion = Model.IdTipoIdentificacion;
                item.EsCliente = Model.EsCliente.GetValueOrDefault();
                item.EsProveedor = Model.EsProveedor.GetValueOrDefault();
            }
            // Each dropdown is preselected with the persona's stored id.
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(item.IdTipoTipoPersona);
            ViewBag.IdRegimen = classCombos.ListarComboRegimen(item.IdRegimen);
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(item.IdTipoIdentificacion);

            return PartialView("Editar", item);
        }

        [HttpPost]
        public PartialViewResult Editar(ItemPersonaViewModel modelo)
        {
            // Success returns early, with a success alert and a RedirectSuccess header. All other
            // outcomes reach the shared tail at the end. The tail rebuilds the dropdowns with the
            // posted selections and stores an error alert in TempData, and that alert replaces any
            // notification set earlier on these paths.
            string error = "";
            if (ModelState.IsValid)
            {
                try
                {
                    ModeloBaseRespuesta response = ClasePersona.EditarPersona(modelo);
                    if (response.Exitoso)
                    {
                        TempData["notification"] = alertController.Alerts("Registro", "Se ha registrado la persona con éxito", NotificationType.success);

                        ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoTipoPersona);
                        ViewBag.IdRegimen = classCombos.ListarComboRegimen(modelo.IdRegimen);
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                        ModelState.Clear();
                        Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
                        return PartialView("Editar", modelo);
                    }
                    else
                    {
                        // When EditarPersona rejects the edit, the code looks for a more specific
                        // cause. It first finds the active identification types by their
                        // Descripcion text, and they must exist for the comparisons below.
                        error = response.Mensaje + " Se ha producido un error al registrar la persona.<br>";
                        TipoIdentificacion Ruc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo == true && c.Descripcion == "Ruc");
                        TipoIdentificacion Cedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo == true && c.Descripcion == "Cedula");
                        TipoIdentificacion ConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo == true && c.Descripcion == "Venta a consumidor final");
                        // Each check assigns rather than appends, so the last failing check
                        // decides the message. For example, with the Cedula type and a Ruc of
                        // "12345" (5 characters after Trim), the text becomes the 10-character
                        // message unless a later check also fails.
                        if (modelo.IdTipoIdentificacion == Cedula.IdTipoIdentificacion && modelo.Ruc.Trim().Length != 10)
                        {
                            error = "Error. La identificación debe ser de 10 carácteres.";
                        }
                        if (modelo.IdTipoIdentificacion == Ruc.IdTipoIdentificacion && modelo.Ruc.Trim().Length != 13)
                        {
                            error = "Error. La identificación debe ser de 13 carácteres.";
                        }

                        if (modelo.Ruc.Length <= 0)
                        {
                            error = "Error. Debe ingresar el numero de identificación";
                        }
                        if (modelo.RazonSocial.Length <= 0)
                        {
                            error = "Error. Debe ingresar el numero de identificación";
                        }
                        if (modelo.Direccion.Length <= 0)
                        {
                            error = "Error. Debe ingresar la dirección.";
                        }
                        if (modelo.Correo.Length <= 0)
                        {
                            error = "Error. Debe ingresar el Correo.";
                        }
                        if (modelo.IdTipoTipoPersona <= 0)
                        {
                            error = "Error. Debe seleccionar Tipo de identificación";
                        }
                        // The shared tail at the end overwrites this plain string with an alert
                        // that wraps error.
                        TempData["notification"] = error;
                        ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoTipoPersona);
                        ViewBag.IdRegimen = classCombos.ListarComboRegimen(modelo.IdRegimen);
                        ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                    }
                }
                catch (Exception ex)
                {
                    // Execution continues to the shared tail after this catch, where
                    // TempData["notification"] is assigned again.
                    TempData["notification"] = alertController.Alerts("Registro", "Se ha producido un error al registrar al persona .<br>" + ex.Message.ToString(), NotificationType.error);
                }
            }
            else
            {
                // When model state is invalid, error is set to the generic text and EditarPersona
                // is never called.
                ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoTipoPersona);
                ViewBag.IdRegimen = classCombos.ListarComboRegimen(modelo.IdRegimen);
                ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
                error = "No cumple con los campos requeridos";
            }
            ViewBag.IdTipoTipoPersona = classCombos.ListarComboTipoPersona(modelo.IdTipoTipoPersona);
            ViewBag.IdRegimen = classCombos.ListarComboRegimen(modelo.IdRegimen);
            ViewBag.IdTipoIdentificacion = classCombos.ListarComboTipoIdentificacion(modelo.IdTipoIdentificacion);
            ModelState.Clear();
            Response.Headers.Add("RedirectSuccess", Url.Action("Listar"));
            TempData["notification"] = alertController.Alerts("Editar", "Se ha producido un error al registrar al persona .<br>" + error, NotificationType.error);
            return PartialView("Editar", modelo);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Eliminar(long IdPersona)
        {
            try
            {
                // Both outcomes and any exception end in a redirect to Listar, with the result
                // shown as a TempData alert.
                var response = ClasePersona.EliminarPersona(IdPersona);
                if (response.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha eliminado el registro de persona.", NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de persona.<br>" + response.Mensaje, NotificationType.error);
                }
                return RedirectToAction("Listar");
            }
            catch (Exception ex)
            {
                TempData["notification"] = alertController.Alerts("Eliminacion", "Se ha producido un error al eliminar el registro de persona.<br>" + ex.Message.ToString(), NotificationType.error);
                return RedirectToAction("Listar");
            }
        }

        public ActionResult ListarEstablecimiento()
        {
            ListarEstablecimientoViewModel Model = new ListarEstablecimientoViewModel();
            // Unlike Listar, this action reads the user and company ids from Session rather than
            // from PersonasClient.
            string IdUsuario = null;
            string IdEmpresa = null;

            if (Session["_IdUsuario"] != null)
            {
                IdUsuario = Session["_IdUsuario"].ToString();
            }
            if (Session["_IdEmpresa"] != null)
            {
                IdEmpresa = Session["_IdEmpresa"].ToString();
            }


            long Usuario = 0; //Variable de sesion para saber que usuario está logiado
            long IdEmpresaEstablecimiento = 0;

            // A missing user id in Session sends the request to Seguridad/Login with an empty
            // mensajeSesion.
            if (IdUsuario == null)
            {
                return RedirectToAction("Login", "Seguridad", new { mensajeSesion = "" });
            }
            // TryParse leaves the value at 0 when the text is null or not a number. For example,
            // with no "_IdEmpresa" in Session, the query below matches only establishments whose
            // IdEmpresa is 0.
            long.TryParse(IdUsuario, out Usuario);
            long.TryParse(IdEmpresa, out IdEmpresaEstablecimiento);

            // The list is built only when a user with Id equal to 1 exists. Otherwise the view
            // receives a model with no Establecimiento list set.
            AgricolaUser UsuarioRegistrado = _context.Users.FirstOrDefault(c => c.Id == 1);
            if (UsuarioRegistrado != null)
            {
                List<Establecimiento> establecimientos = _context.Establecimientos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresaEstablecimiento).ToList();
                if (establecimientos != null)
                {
                    // IdPersona is taken from the establishment's IdUsuario. NombrePersona and
                    // NombreEmpresa both show the company's NombreComercial.
                    Model.Establecimiento = establecimientos.Select(c => new ItemEstablecimientoViewModel()
                    {
                        Ruc = c.Empresa.Ruc,
                        RazonSocial = c.Empresa.RazonSocial,
                        IdEstablecimiento = c.IdEstablecimiento,
                        Nombre = c.Nombre,
                        Codigo = c.Codigo,
                        IdPersona = c.IdUsuario,
                        NombrePersona = c.Empresa?.NombreComercial,
                        IdEmpresa = c.IdEmpresa,
                        NombreEmpresa = c.Empresa?.NombreComercial
                    }).ToList();
                }
            }
            return View(Model);
        }

        /// <summary>
        /// Sends a fixed HTML welcome message over SMTP with SSL. Host and port come from the
        /// SmtpHost and SmtpPort app settings. The method reports success as a bool and never
        /// throws: a missing or non-numeric port, a connection error or a send failure all return
        /// false.
        /// </summary>
        public bool EnviarCorreo()
        {
            try
            {


                EmpresasController FormularioEmpresa = new EmpresasController();

                // Both using blocks dispose the message and the SMTP client even when Send throws.
                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress("noreply@facturacion.example");
                    mail.To.Add("soporte@facturacion.example");
                    mail.Subject = "Bienvenido a jalvotec";
                    mail.Body = "<h1>Hello</h1>";
                    mail.IsBodyHtml = true;

                    using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<SMTP_PASSWORD>");
                        smtp.EnableSsl = true;
                        smtp.Send(mail);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ActionResult ListarPuntoVenta()
        {
            ListarPuntoVentaViewModel Modelo = new ListarPuntoVentaViewModel();
            // Follows the same Session, login-redirect and user-Id-1 checks as
            // ListarEstablecimiento. Here it filters active points of sale by the company id taken
            // from Session.
            string IdUsuario = null;
            string IdEmpresa = null;

            if (Session["_IdUsuario"] != null)
            {
                IdUsuario = Session["_IdUsuario"].ToString();
            }
            if (Session["_IdEmpresa"] != null)
            {
                IdEmpresa = Session["_IdEmpresa"].ToString();
            }

            long IdUsuarioEnSesion = 0; //Variable de sesion para saber que usuario está logiado
            long IdEmpresaEnSesion = 0;

            if (IdUsuario == null)
            {
                return RedirectToAction("Login", "Seguridad", new { mensajeSesion = "" });
            }
            long.TryParse(IdUsuario, out IdUsuarioEnSesion);
            long.TryParse(IdEmpresa, out IdEmpresaEnSesion);

            AgricolaUser UsuarioRegistrado = _context.Users.FirstOrDefault(c => c.Id == 1);
            if (UsuarioRegistrado != null)
            {
                List<PuntoVenta> puntosVenta = _context.PuntoVentas.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresaEnSesion).ToList();
                if (puntosVenta != null)
                {
                    // Persona, Establecimiento and Empresa are read per row. The persona's Ruc and
                    // NombreComercial fall back to null when no persona is linked.
                    Modelo.PuntosVenta = puntosVenta.Select(c => new ItemPuntoVentaViewModel()
                    {
                        IdPuntoVenta = c.IdPuntoVenta,
                        IdEstablecimiento = c.IdEstablecimiento,
                        NombrePv = c.Nombre,
                        CodigoPv = c.Codigo,
                        IdPersona = c.IdUsuario,
                        NombrePersona = c.Persona?.NombreComercial,
                        IdEmpresa = c.IdEmpresa,
                        NombreEmpresa = c.Empresa.NombreComercial,
                        Ruc = c.Persona?.Ruc,
                        RazonSocial = c.Persona.RazonSocial,
                        NombreEstablecimiento = c.Establecimiento?.Nombre,
                        CodigoEstablecimiento = c.Establecimiento?.Codigo
                    }).ToList();
                }
            }
            return View(Modelo);
        }

        public ActionResult CargarPersonas()
        {
            // Renders the upload form with an empty model after resolving the current user's
            // company.
            ItemArchivoProductoViewModel Model = new ItemArchivoProductoViewModel();

            ModeloBaseRespuesta UsuarioCompleto = ClasePersona.ConsultaUsuario();
            long IdUsuario = UsuarioCompleto.IdUsuario.GetValueOrDefault();

            Empresa UsuarioEmpresa = _context.Empresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

            return View(Model);
        }


        /// <summary>
        /// Metodo para importar información de personas a traves de un archivo de excel.
        /// </summary>
        /// <param name="fc"></param>
        /// <param name="upload">Archivo upload con la información de las personas</param>
        /// <returns>Retorna hacia la misma view</returns>
        [HttpPost]
        public async Task<ActionResult> CargarPersonas(FormCollection fc, HttpPostedFileBase upload)
        {
            // The three ids stay 0, so the dropdowns rebuilt at the end have no preselected item.
            ItemArchivoProductoViewModel Model = new ItemArchivoProductoViewModel();
            DateTime date = System.DateTime.Now;
            bool bandera = false;
            long idBodega = 0;
            long IdImpuesto = 0;
            long IdTipoArticulo = 0;

            try
            {
                ModeloBaseRespuesta UsuarioCompleto = ClasePersona.ConsultaUsuario();
                long IdUsuario = UsuarioCompleto.IdUsuario.GetValueOrDefault();

                // The user must have an active company link and the company must be active. If
                // either lookup finds nothing, reading IdEmpresa throws, and the catch below
                // reports the generic error.
                UsuariosxEmpresa UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
                Empresa UsuarioEmpresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == UsuarioxEmpresa.IdEmpresa);

                // A missing or zero-length file skips the import and reports an error.
                if (upload != null && upload.ContentLength > 0)
                {

                    // The file, company id and user id go to ArchivoCarga. Success is reported
                    // whenever the awaited call completes without throwing.
                    var result = await ArchivoCarga.RegistrarArchivoAsync(upload, UsuarioEmpresa.IdEmpresa, IdUsuario);
                    TempData["notification"] = alertController.Alerts("Registro", "Se registraron correctamente los personas", NotificationType.success);
                }
                else
                {
                    TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.", NotificationType.error);
                }
            }
            catch (Exception)
            {
                // Any exception, including one thrown during the import, produces the same message
                // as a missing file.
                TempData["notification"] = alertController.Alerts("Registro", "Verifique que todos los datos ingresados sean correctos.", NotificationType.error);
            }

            // The same view is returned on every path, with the article type and tax dropdowns
            // rebuilt.
            ViewBag.IdTipoArticulo = classCombos.ListarComboTipoArticulo(IdTipoArticulo);
            ViewBag.IdImpuesto = classCombos.ListarComboImpuesto(IdImpuesto, false);
            return View(Model);
        }

        public ActionResult ReporteMaestroPersonas(string extension)
        {
            try
            {
                _logger.Info("Inicia el Reporte");

                // Builds a typed DataSet of all active personas of the current user's company and
                // renders it with a local RDLC template. The output format is given by extension,
                // and the result is returned as a downloadable file.
                DsReporte ds = new DsReporte();
                LocalReport reporte = new LocalReport();
                String rutabase = "";

                // The user id comes from the Identity claims here, not from PersonasClient.
                // Without an active company link, no rows are added and the report renders empty.
                long IdUsuario = User.Identity.GetUserId<long>();
                UsuariosxEmpresa UsuarioXEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
                if (UsuarioXEmpresa != null)
                {
                    // This second lookup finds any link with the same IdEmpresa, so the filter
                    // below uses the same company id found just above.
                    UsuariosxEmpresa Empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdEmpresa == UsuarioXEmpresa.IdEmpresa);
                    var Contribuyentes = _context.Personas.Where(c => c.Activo == true && c.IdEmpresa == Empresa.IdEmpresa).ToList();
                    foreach (var c in Contribuyentes)
                    {
                        DsReporte.vwMaestroPersonaRow row = ds.vwMaestroPersona.NewvwMaestroPersonaRow();
                        row.IdPersona = c.IdPersona;
                        // Null NombreComercial and a missing TipoIdentificacion become empty
                        // strings. The role flags become "SI" or "NO", with null treated as "NO".
                        row.NombreTipoPersona = c?.TipoPersona.Nombre ?? "";
                        row.NombreTipoIdentificacion = c?.TipoIdentificacion == null ? "" : c.TipoIdentificacion.Descripcion;
                        row.Ruc = c.Ruc;
                        row.RazonSocial = c.RazonSocial;
                        row.NombreComercial = c.NombreComercial ?? "";
                        row.Direccion = c.Direccion;
                        row.Telefono = c.Telefono;
                        row.Correo = c.Correo;
                        if (c.EsProveedor.GetValueOrDefault())
                        {
                            row.EsProveedor = "SI";
                        }
                        else
                        {
                            row.EsProveedor = "NO";
                        }
                        if (c.EsCliente.GetValueOrDefault())
                        {
                            row.EsCliente = "SI";
                        }
                        else
                        {
                            row.EsCliente = "NO";
                        }

                        ds.vwMaestroPersona.AddvwMaestroPersonaRow(row);
                    }
                }

                // The template is read from the Plantillas folder of the site. If the file is
                // missing, the action returns the Index view instead of a file.
                rutabase = Path.Combine(Server.MapPath("~/Plantillas"), "rptMaestroPersonas.rdlc");

                if (System.IO.File.Exists(rutabase))
                {
                    reporte.ReportPath = rutabase;
                }
                else
                {
                    return View("Index");
                }

                // The data source name "DsReporte" must match the dataset name declared inside the
                // RDLC template, or rendering fails.
                ReportDataSource dataset = new ReportDataSource("DsReporte", ds.vwMaestroPersona.ToList());
                reporte.DataSources.Add(dataset);
                string reportType = extension;
                string mimeType;
                string encoding;
                string fileNameExtension;
                // The extension argument is passed unchanged as the render format name and as the
                // OutputFormat in DeviceInfo.
                string deviceInfo =
                    "<DeviceInfo>" +
                    "  <OutputFormat>" + reportType + "</OutputFormat>" +
                    "</DeviceInfo>";

                Warning[] warnings;
                string[] streams;
                // Render supplies the MIME type used in the response. Warnings and stream names
                // are not examined.
                var renderedBytes = reporte.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);

                // Only the exact value "EXCEL" maps to ".xls"; any other format name gets ".pdf".
                // For example, "PDF" produces the file name "Portafolio Personas.pdf".
                if (extension == "EXCEL")
                {
                    extension = ".xls";
                }
                else
                {
                    extension = ".pdf";
                }

                return File(renderedBytes, mimeType, "Portafolio Personas" + extension);
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so the caller sees the original
                // exception.
                _logger.Error("Error al procesar el reporte: StackTrace " + ex.StackTrace + " Message: " + ex.Message);
                throw;
            }
        }

        [HttpPost]
        public JsonResult GetDatosSri(string ruc)
        {
            // An identifier that is not exactly 13 characters long gets an empty
            // DatosPersonaSriJalvotec back, and the external lookup is skipped.
            var DatosSri = new DatosPersonaSriJalvotec();
            if (ruc.Length == 13)
            {
                var IdUsuario = User.Identity.GetUserId<long>();
                // GetRucSri may return null, and in that case the empty object is returned too.
                DatosPersonaSri dtPersonaSri = ConsultaRuc.GetRucSri(ruc);

                if (dtPersonaSri != null)
                {
                    DatosSri.numeroRuc = dtPersonaSri.numeroRuc;
                    DatosSri.razonSocial = dtPersonaSri.razonSocial;
                    // Optional text fields are turned from null into "", while numeroRuc and
                    // razonSocial are copied as they are.
                    DatosSri.nombreComercial = dtPersonaSri.nombreComercial ?? "";
                    DatosSri.estadoPersonaNatural = dtPersonaSri.estadoPersonaNatural ?? "";
                    DatosSri.estadoSociedad = dtPersonaSri.estadoSociedad ?? "";
                    DatosSri.claseContribuyente = dtPersonaSri.claseContribuyente ?? "";
                    DatosSri.obligado = dtPersonaSri.obligado ?? "";
                    DatosSri.actividadContribuyente = dtPersonaSri.actividadContribuyente ?? "";
                    DatosSri.personaSociedad = dtPersonaSri.personaSociedad ?? "";
                    DatosSri.subtipoContribuyente = dtPersonaSri.subtipoContribuyente ?? "";
                    if (dtPersonaSri.personaEstablecimientos.Count > 0)//si tiene establecimientos (es persona natural)
                    {
                        foreach (var sEstablecimiento in dtPersonaSri.personaEstablecimientos)
                        {
                            // Only establishments typed "MAT" fill the address. If several match,
                            // the last one in the list wins. If none match, tipoEstablecimiento
                            // and direccionCompleta stay unset.
                            if (sEstablecimiento.tipoEstablecimiento == "MAT")
                            {
                                DatosSri.tipoEstablecimiento = sEstablecimiento.tipoEstablecimiento;
                                DatosSri.direccionCompleta = sEstablecimiento.direccionCompleta;
                            }
                        }
                    }
                }
            }
            // The result is serialized as JSON. This action accepts only POST requests, so it
            // needs no allow-get setting.
            return Json(DatosSri);
        }
    }
}
