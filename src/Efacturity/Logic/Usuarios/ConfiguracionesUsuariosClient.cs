/*
 * Reads and writes a company's profile, its owner's person, its plan and its user links, and
 * removes companies and their users. Each write here runs its changes inside Guardar, which saves
 * the shared _context, commits any open transaction and, on failure, rolls back and detaches
 * everything tracked. GuardarEmpresa holds the create-or-update logic shared by the profile and
 * user-management entry points, and NuevoPlan closes the active plans before opening a new one.
 * Identity users live in a separate BaseDbContext on DefaultConnection, which BorrarUsuario and
 * ValidarDatosNuevoUsuario open and dispose on each call.
 */
using AgricolaData.Entities;
using Base.Infraestructura.Data;
using Base.Infraestructure.Data.Security.Entities;
using Base.Infraestructure.Data.Security.ViewModels;
using Efacturity.Logic.General;
using Efacturity.Models.General.ConfiguracionUsuarioViewModels;
using MelroraData;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using ZalviDex.Clases;
using ZalviDex.Enum;

namespace Efacturity.Logic.Usuarios
{
    /// <summary>
    /// Los datos de las empresas y de sus usuarios. Una empresa guarda sus datos en Empresa y en la persona de su dueño
    /// (Persona con IdUsuario del dueño); su plan en PlanesxUsuarios; sus usuarios en UsuariosxEmpresas.
    /// </summary>
    public partial class ConfiguracionesUsuariosClient : ClienteBase
    {
        /// <summary>
        /// Guardar logs failures here with the USUARIOS prefix.
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>Las extensiones de imagen que se aceptan para un logo (se guarda en una carpeta que el sitio sirve).</summary>
        public static readonly string[] ExtensionesLogo = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        /// <summary>La primera contraseña de un usuario nuevo, al azar; se le envía por correo.</summary>
        public string GenerarContrasena()
        {
            // Nine random bytes give exactly 12 Base64 characters with no padding; '+' and '/'
            // become 'x' and 'z', leaving only letters and digits.
            var bytes = new byte[9];
            using (var azar = System.Security.Cryptography.RandomNumberGenerator.Create()) azar.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace('+', 'x').Replace('/', 'z');
        }

        public PerfilUsuarioViewModel CargarDatosEmpresa()
        {
            return CargarDatosUsuarioEmpresa(GetIdUsuario());
        }

        public PerfilUsuarioViewModel CargarDatosUsuarioEmpresa(long IdUsuario)
        {
            // With no company for the user, only IdUsuario and the default of 2 decimals are
            // filled.
            var modelo = new PerfilUsuarioViewModel { IdUsuario = IdUsuario, NumDecimales = 2 };
            var empresa = EmpresaDe(IdUsuario);
            if (empresa == null) return modelo;
            // Without a person row an empty Persona is used, so those fields come back null.
            var persona = PersonaDe(IdUsuario, empresa.IdEmpresa) ?? new Persona();
            modelo.IdEmpresa = empresa.IdEmpresa;
            modelo.Ruc = empresa.Ruc;
            modelo.RazonSocial = empresa.RazonSocial;
            modelo.NombreComercial = empresa.NombreComercial;
            modelo.Correo = empresa.Correo;
            modelo.DireccionDomiciaria = empresa.Direccion;
            modelo.Ciudad = persona.Ciudad;
            modelo.Movil = persona.Movil;
            modelo.Telefono = persona.Telefono;
            modelo.IdTipoPersona = persona.IdTipoTipoPersona;
            modelo.EsContribuyenteEspecial = persona.EsContribuyenteEspecial;
            modelo.ResolucionContribuyenteEspecial = persona.NumeroResolucion;
            modelo.AgenteRetencíon = persona.EsAgenteRetencion ?? false;
            modelo.NumerodeResolucion = empresa.NumeroResolucion;
            modelo.EsContribuyenteRimpe = empresa.IdRegimen == (long)RegimenEnum.Contribuyente_Regimen_RIMPE;
            // General is any set regime other than RIMPE, so a null IdRegimen leaves both flags
            // false.
            modelo.EsContribuyenteGeneral = empresa.IdRegimen != null && !modelo.EsContribuyenteRimpe;
            modelo.EsContribuyenteSimplificadoSociedades = empresa.EsContribuyenteSimplificadoSociedades ?? false;
            modelo.IdTipoContribuyenteRimpe = empresa.IdTipoContribuyenteRimpe ?? 0;
            modelo.ObligadollevarContabilidad = empresa.ObligadoLlevarContabilidad ?? false;
            modelo.NumDecimales = empresa.NumDecimales ?? 2;
            modelo.IdActividadEconomica = empresa.IdActividadEconomica ?? 0;
            // With no activity (id 0) the name lookup finds nothing unless a row has id 0, leaving
            // ActividadEconomica null.
            modelo.ActividadEconomica = _context.ActividadEconomicas.FirstOrDefault(c => c.IdActividadEconomica == modelo.IdActividadEconomica)?.Nombre;
            modelo.IdTipoExportador = empresa.IdTipoExportador ?? 0;
            modelo.IdTipoPlan = PlanActivo(empresa.IdEmpresa)?.IdTipoPlan ?? 0;
            modelo.RutaImagen = empresa.RutaImagen;
            if (!string.IsNullOrEmpty(empresa.RutaImagen))
            {
                modelo.NombreImagen = Path.GetFileName(empresa.RutaImagen);
                // The public logo path is /LogosEmpresas/{Ruc}/{file name of RutaImagen}, whatever
                // folder RutaImagen names.
                modelo.LogoEmpresa = "/LogosEmpresas/" + empresa.Ruc + "/" + modelo.NombreImagen;
            }
            return modelo;
        }

        public ModeloBaseRespuesta GuardarRutaImagen(PerfilUsuarioViewModel modelo)
        {
            return Guardar(() =>
            {
                var empresa = EmpresaDe(GetIdUsuario());
                // An empty path keeps the stored image; with no company nothing changes and
                // Guardar still saves without error.
                if (empresa != null && !string.IsNullOrEmpty(modelo.RutaImagen)) empresa.RutaImagen = modelo.RutaImagen;
            });
        }

        /// <summary>Los datos de la empresa de quien hace la petición (su plan no se cambia aquí).</summary>
        public ModeloBaseRespuesta EditarMiEmpresa(PerfilUsuarioViewModel modelo)
        {
            // Plan 0 makes GuardarEmpresa skip the plan step.
            return Guardar(() => GuardarEmpresa(modelo, GetIdUsuario(), 0));
        }

        public ModeloBaseRespuesta CreaUsuarioEmpresa(PerfilUsuarioViewModel modelo, long idUsuario)
        {
            // Creates or updates depending on whether the user already has a company; a plan is
            // added only if it differs from the active one.
            return Guardar(() => GuardarEmpresa(modelo, idUsuario, modelo.IdTipoPlan));
        }

        public ModeloBaseRespuesta EditarUsuarioEmpresa(PerfilUsuarioViewModel modelo, long idUsuario)
        {
            return Guardar(() => GuardarEmpresa(modelo, idUsuario, modelo.IdTipoPlan));
        }

        /// <summary>La empresa de quien se registró a sí mismo, con los datos del registro.</summary>
        public ModeloBaseRespuesta CreaUsuarioEmpresaExterno(UsuarioExternoViewModel model, long idUsuario)
        {
            // The trade name fills both RazonSocial and NombreComercial, and no plan is assigned.
            var modelo = new PerfilUsuarioViewModel { Ruc = model.Ruc, RazonSocial = model.NombreComercial, NombreComercial = model.NombreComercial, Movil = model.Movil, Correo = model.Correo, NumDecimales = 2 };
            return Guardar(() => GuardarEmpresa(modelo, idUsuario, 0));
        }

        /// <summary>Los datos de registro que ya tiene otro usuario o empresa.</summary>
        public List<string> ValidarDatosNuevoUsuario(UsuarioExternoViewModel model)
        {
            var repetidos = new List<string>();
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                // A RUC counts as taken when an active company has it or an identity user has it
                // as user name or Cedula.
                if (_context.Empresas.Any(c => c.Activo && c.Ruc == model.Ruc) || db.Users.Any(c => c.UserName == model.Ruc || c.Cedula == model.Ruc))
                    repetidos.Add("RUC " + model.Ruc);
                if (db.Users.Any(c => c.Email == model.Correo))
                    repetidos.Add("correo " + model.Correo);
            }
            // Empty when neither value is taken.
            return repetidos;
        }

        public PerfilUsuarioRenovarPlanViewModel CargarDatosRenovacionPlanEmpresa(long IdEmpresa)
        {
            // An unknown company yields an empty Empresa, so the view gets id 0 and null texts.
            var empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa) ?? new Empresa();
            // With no active plan the view shows "Sin plan", no end date and plan 0.
            var plan = PlanActivo(IdEmpresa);
            return new PerfilUsuarioRenovarPlanViewModel
            {
                IdEmpresa = empresa.IdEmpresa,
                Ruc = empresa.Ruc,
                RazonSocial = empresa.RazonSocial,
                IdActividadEconomica = empresa.IdActividadEconomica ?? 0,
                IdTipoExportador = empresa.IdTipoExportador ?? 0,
                IdTipoContribuyenteRimpe = empresa.IdTipoContribuyenteRimpe ?? 0,
                IdTipoPersona = empresa.IdUsuario == null ? 0 : PersonaDe(empresa.IdUsuario.Value, empresa.IdEmpresa)?.IdTipoTipoPersona ?? 0,
                NumDecimales = empresa.NumDecimales,
                PlanActual = plan?.TipoPlanes.Nombre ?? "Sin plan",
                FechaFinalPlan = plan?.FechaFinalPlan.ToString("dd/MM/yyyy"),
                IdTipoPlan = plan?.IdTipoPlan ?? 0,
            };
        }

        public ModeloBaseRespuesta GuardarRenovacionPlanEmpresa(PerfilUsuarioRenovarPlanViewModel modelo, long idUsuario)
        {
            // The company comes from idUsuario, not from modelo.IdEmpresa.
            var empresa = EmpresaDe(idUsuario);
            if (empresa == null || modelo.IdTipoPlan <= 0)
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = empresa == null ? "La empresa no existe." : "Seleccione el plan." };
            // Unlike GuardarEmpresa, this always opens a new plan, even of the type already
            // active.
            return Guardar(() => NuevoPlan(empresa, idUsuario, modelo.IdTipoPlan));
        }

        /// <summary>Da de baja la empresa de ese usuario (con sus usuarios y planes) y borra el usuario.</summary>
        public ModeloBaseRespuesta Eliminar(long IdUsuario)
        {
            var empresa = EmpresaDe(IdUsuario);
            if (empresa == null) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "La empresa no existe." };
            return Guardar(() =>
            {
                // All soft deletes: the company, its active user links and its active plans.
                Baja(empresa);
                _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa).ToList().ForEach(Baja);
                _context.PlanesxUsuarios.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa).ToList().ForEach(Baja);
                // BorrarUsuario saves on its own context inside the action, before
                // _context.SaveChanges, so a later failure here does not restore the identity
                // user.
                BorrarUsuario(IdUsuario);
            });
        }

        /// <summary>Quita de la empresa de quien hace la petición a uno de sus usuarios y borra ese usuario.</summary>
        public ModeloBaseRespuesta EliminarUser(long IdUsuario)
        {
            // When the caller has no company, idEmpresa is null and no link matches, so the
            // request is refused.
            var idEmpresa = EmpresaDe(GetIdUsuario())?.IdEmpresa;
            var enlaces = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == idEmpresa).ToList();
            // A caller cannot remove themself, nor a user without an active link to their company.
            if (IdUsuario == GetIdUsuario() || enlaces.Count == 0)
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "El usuario no es de su empresa." };
            return Guardar(() =>
            {
                enlaces.ForEach(Baja);
                BorrarUsuario(IdUsuario);
            });
        }

        public ListarUsuarioEmpresaViewModel CargarDatosClientes(DateTime? FechaDesde, DateTime? FechaHasta, long? IdEmpresa)
        {
            var desde = FechaDesde?.Date;
            // Only the date part of either bound counts, and the upper bound becomes the next
            // midnight and is exclusive, so a FechaHasta on day 10 keeps records created at any
            // time that day and drops those from day 11.
            var hasta = FechaHasta?.Date.AddDays(1);
            // A null or 0 IdEmpresa lists all companies, newest id first.
            var empresas = _context.Empresas.Where(c => c.Activo
                && (IdEmpresa == null || IdEmpresa == 0 || c.IdEmpresa == IdEmpresa)
                && (desde == null || c.FechaCreacion >= desde) && (hasta == null || c.FechaCreacion < hasta))
                .OrderByDescending(c => c.IdEmpresa).ToList();
            var modelo = new ListarUsuarioEmpresaViewModel { FechaDesde = FechaDesde, FechaHasta = FechaHasta };
            foreach (var empresa in empresas)
            {
                // One PlanActivo query per listed company.
                var plan = PlanActivo(empresa.IdEmpresa);
                modelo.Empresas.Add(new ItemUsuarioEmpresaViewModel
                {
                    IdUsuario = empresa.IdUsuario ?? 0, IdEmpresa = empresa.IdEmpresa, Ruc = empresa.Ruc, RazonSocial = empresa.RazonSocial,
                    Correo = empresa.Correo, FechaRegistro = empresa.FechaCreacion, Plan = plan?.TipoPlanes.Nombre, FechaFinalPlan = plan?.FechaFinalPlan,
                });
            }
            return modelo;
        }

        private Empresa EmpresaDe(long idUsuario)
        {
            // Only active links to active companies; the query has no ordering, so with several
            // links which one comes back is not fixed.
            return _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == idUsuario && c.Empresa.Activo).Select(c => c.Empresa).FirstOrDefault();
        }

        private Persona PersonaDe(long idUsuario, long idEmpresa)
        {
            return _context.Personas.FirstOrDefault(c => c.Activo && c.IdUsuario == idUsuario && c.IdEmpresa == idEmpresa);
        }

        private PlanesxUsuarios PlanActivo(long idEmpresa)
        {
            // The active plan with the highest id, the most recently inserted.
            return _context.PlanesxUsuarios.Where(c => c.Activo && c.IdEmpresa == idEmpresa).OrderByDescending(c => c.IdPlanesxUsuarios).FirstOrDefault();
        }

        private static string UsuarioActual()
        {
            // "SYSTEM" when there is no request or no signed-in name.
            return HttpContext.Current?.User?.Identity?.Name ?? "SYSTEM";
        }

        private ModeloBaseRespuesta Guardar(Action cambios)
        {
            try
            {
                cambios();
                _context.SaveChanges();
                // Commits only when a transaction is open, which GuardarEmpresa opens for a new
                // company.
                _context.Database.CurrentTransaction?.Commit();
                return new ModeloBaseRespuesta();
            }
            catch (Exception ex)
            {
                _context.Database.CurrentTransaction?.Rollback();
                // Detaching every tracked entry keeps the failed changes of this shared context
                // from being saved again by a later SaveChanges.
                _context.ChangeTracker.Entries().ToList().ForEach(e => e.State = System.Data.Entity.EntityState.Detached);
                _logger.Error("USUARIOS: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
                return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "Ocurrió un error al guardar los datos." };
            }
        }

        /// <summary>Crea o actualiza la empresa del usuario y la persona de su dueño; con idTipoPlan le da ese plan si no es el que tiene.</summary>
        private void GuardarEmpresa(PerfilUsuarioViewModel modelo, long idUsuario, long idTipoPlan)
        {
            var empresa = EmpresaDe(idUsuario);
            if (empresa == null)
            {
                // La empresa nueva necesita su id ya aquí: Guardar confirma la transacción con todo lo demás, o la deshace si algo falla.
                _context.Database.BeginTransaction();
                empresa = _context.Empresas.Add(new Empresa { Activo = true, IdUsuario = idUsuario, FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual() });
                _context.SaveChanges();
                // The owner's link gives access to all establishments.
                _context.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, TodosEstablecimientos = true, FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual() });
                // La numeración de sus órdenes de facturación (OrdenFacturacion/Registrar la lee y la avanza).
                _context.TipoDocumentos.Add(new TipoDocumento { Activo = true, IdEmpresa = empresa.IdEmpresa, Nombre = "Orden de facturación", DocumentoSri = false, SecuenciaDocumento = 1, FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual() });
            }
            else
            {
                empresa.FechaModificacion = DateTime.Now;
                empresa.UsuarioModificacion = UsuarioActual();
            }
            empresa.Ruc = modelo.Ruc;
            empresa.RazonSocial = modelo.RazonSocial;
            empresa.NombreComercial = modelo.NombreComercial;
            empresa.Correo = modelo.Correo;
            empresa.Direccion = modelo.DireccionDomiciaria;
            // RIMPE wins over general when both are set; general maps to regime 1 and neither to
            // null.
            empresa.IdRegimen = modelo.EsContribuyenteRimpe ? (long)RegimenEnum.Contribuyente_Regimen_RIMPE : modelo.EsContribuyenteGeneral ? 1 : (long?)null;
            // The RIMPE subtype is kept only for RIMPE with a positive id, otherwise cleared.
            empresa.IdTipoContribuyenteRimpe = modelo.EsContribuyenteRimpe && modelo.IdTipoContribuyenteRimpe > 0 ? modelo.IdTipoContribuyenteRimpe : (long?)null;
            empresa.EsContribuyenteSimplificadoSociedades = modelo.EsContribuyenteSimplificadoSociedades;
            empresa.ObligadoLlevarContabilidad = modelo.ObligadollevarContabilidad;
            // The resolution is stored only for a withholding agent and when it is not "0";
            // otherwise it is cleared.
            empresa.NumeroResolucion = modelo.AgenteRetencíon && modelo.NumerodeResolucion != "0" ? modelo.NumerodeResolucion : null;
            empresa.NumDecimales = modelo.NumDecimales ?? 2;
            // Ids of 0 or less are stored as null.
            empresa.IdActividadEconomica = modelo.IdActividadEconomica > 0 ? modelo.IdActividadEconomica : (long?)null;
            empresa.IdTipoExportador = modelo.IdTipoExportador > 0 ? modelo.IdTipoExportador : (long?)null;
            if (!string.IsNullOrEmpty(modelo.RutaImagen)) empresa.RutaImagen = modelo.RutaImagen;

            // Reuses the owner's person in this company or adds one; for a new company none exists
            // yet.
            var persona = PersonaDe(idUsuario, empresa.IdEmpresa)
                ?? _context.Personas.Add(new Persona { Activo = true, IdUsuario = idUsuario, IdEmpresa = empresa.IdEmpresa, IdTipoIdentificacion = 1, EsCliente = false, EsProveedor = false, FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual() });
            // Used only when no IdTipoPersona is sent: a third RUC character of 9 or 6 picks
            // "Jurídica" and anything else "Natural", so "119..." is Jurídica and "111..." is
            // Natural.
            var juridica = modelo.Ruc != null && modelo.Ruc.Length > 2 && (modelo.Ruc[2] == '9' || modelo.Ruc[2] == '6');
            // First throws if no TipoPersona has that name; Guardar catches it and rolls back.
            persona.IdTipoTipoPersona = modelo.IdTipoPersona > 0 ? modelo.IdTipoPersona : _context.TipoPersonas.First(c => c.Nombre == (juridica ? "Jurídica" : "Natural")).IdTipoPersona;
            persona.Ruc = persona.Identificacion = modelo.Ruc;
            persona.RazonSocial = modelo.RazonSocial;
            persona.NombreComercial = modelo.NombreComercial;
            persona.Ciudad = modelo.Ciudad;
            persona.Telefono = modelo.Telefono;
            persona.Movil = modelo.Movil;
            persona.Correo = modelo.Correo;
            persona.Direccion = modelo.DireccionDomiciaria;
            persona.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
            persona.NumeroResolucion = modelo.EsContribuyenteEspecial ? modelo.ResolucionContribuyenteEspecial : null;
            persona.EsAgenteRetencion = modelo.AgenteRetencíon;
            // The person copies the company's regime so both hold the same value.
            persona.IdRegimen = empresa.IdRegimen;

            // A plan is added only when one is requested and it differs from the active type, so
            // sending the same plan again keeps its dates.
            if (idTipoPlan > 0 && PlanActivo(empresa.IdEmpresa)?.IdTipoPlan != idTipoPlan) NuevoPlan(empresa, idUsuario, idTipoPlan);
        }

        /// <summary>Cierra el plan activo (guardando los documentos que emitió) y abre uno nuevo desde hoy.</summary>
        private void NuevoPlan(Empresa empresa, long idUsuario, long idTipoPlan)
        {
            // First throws for an unknown or inactive plan type, which Guardar turns into a failed
            // response.
            var tipo = _context.TipoPlanes.First(c => c.Activo && c.IdTipoPlan == idTipoPlan);
            // The count is taken once, before closing, and the same emitted total goes to every
            // active plan: 100 contracted and 30 available records 70.
            var conteo = new ConteoDocumentosClass().ConteoDocumentosAutorizados(empresa.IdEmpresa, AgricolaData.ViewModel.TipoDocumentoPlan.DOCUMENTO);
            foreach (var anterior in _context.PlanesxUsuarios.Where(c => c.Activo && c.IdEmpresa == empresa.IdEmpresa).ToList())
            {
                anterior.CantidadDocumentosEmitidos = conteo.CantidadDocumentosContratados - conteo.CantidadDocumentosDisponibles;
                Baja(anterior);
            }
            // The new plan starts now and ends DuracionMeses later, 12 months from now for a
            // 12-month type; Valor and the duration are copied from the type.
            _context.PlanesxUsuarios.Add(new PlanesxUsuarios
            {
                Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, IdTipoPlan = tipo.IdTipoPlan, Valor = tipo.Valor, VigenciaPlan = tipo.DuracionMeses,
                FechaInicialPlan = DateTime.Now, FechaFinalPlan = DateTime.Now.AddMonths(tipo.DuracionMeses), FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual(),
            });
        }

        private static void Baja(CrudAuditoria registro)
        {
            // Soft delete: the row stays, marked inactive with who and when.
            registro.Activo = false;
            registro.FechaEliminacion = DateTime.Now;
            registro.UsuarioEliminacion = UsuarioActual();
        }

        private static void BorrarUsuario(long idUsuario)
        {
            using (var db = new BaseDbContext("DefaultConnection"))
            {
                // A missing identity user is ignored.
                var usuario = db.Users.Find(idUsuario);
                if (usuario == null) return;
                // Role links are removed before the user in this separate context, which saves on
                // its own.
                foreach (var rol in usuario.Roles.ToList()) db.Set<BaseUserUserRole>().Remove(rol);
                db.Users.Remove(usuario);
                db.SaveChanges();
            }
        }
    }
}
