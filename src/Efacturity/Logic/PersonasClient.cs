/*
 * Creates, edits and removes the people (customers and suppliers) of the signed-in user's company.
 * Each public action builds or looks up a Persona, checks the model with Validar and fills the
 * entity with Copiar, then hands these to the base's CrearRegistro, EditarRegistro or
 * EliminarRegistro. Lookups by Id match only active records of the user's own company; anything
 * else comes back null, which is the case NoExiste is passed for.
 */
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;

namespace Efacturity.Logic
{
    /// <summary>Los clientes y proveedores (personas) de la empresa del usuario que inició sesión.</summary>
    public class PersonasClient : ClienteBase
    {
        /// <summary>
        /// Message passed to EditarRegistro and EliminarRegistro for when DeLaEmpresa finds
        /// nothing.
        /// </summary>
        private const string NoExiste = "La persona no existe.";

        public ModeloBaseRespuesta CrearPersona(ItemPersonaViewModel modelo)
        {
            var usuarioEmpresa = GetUsuarioEmpresa();
            // NumeroResolucion, Ciudad and Movil start empty because Copiar never sets them.
            // Without a company link, IdEmpresa is 0.
            var persona = new Persona { IdEmpresa = usuarioEmpresa?.IdEmpresa ?? 0, IdUsuario = GetIdUsuario(), NumeroResolucion = "", Ciudad = "", Movil = "" };
            // When the user has no company link, the fixed message takes the place of validation,
            // so Validar is not called at all.
            var respuesta = CrearRegistro(usuarioEmpresa == null ? "El usuario no pertenece a ninguna empresa." : Validar(modelo, persona.IdEmpresa), persona, p => Copiar(modelo, p));
            // The entity's key is copied back into the model after CrearRegistro returns.
            modelo.IdPersona = persona.IdPersona;
            return respuesta;
        }

        /// <summary>
        /// Validation uses the stored record's IdEmpresa, not a value from the model.
        /// </summary>
        public ModeloBaseRespuesta EditarPersona(ItemPersonaViewModel modelo)
            => EditarRegistro(DeLaEmpresa(modelo.IdPersona), NoExiste, p => Validar(modelo, p.IdEmpresa), p => Copiar(modelo, p));

        public ModeloBaseRespuesta EliminarPersona(long IdPersona) => EliminarRegistro(DeLaEmpresa(IdPersona), NoExiste);

        private Persona DeLaEmpresa(long IdPersona)
        {
            long IdEmpresa = GetIdEmpresa();
            return _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == IdPersona && c.IdEmpresa == IdEmpresa);
        }

        /// <summary>Los datos obligatorios y la identificación: 13 dígitos para un RUC, 10 para una cédula, sin repetirse en la empresa.</summary>
        private string Validar(ItemPersonaViewModel modelo, long IdEmpresa)
        {
            // Checks run in order and return the first failure's message; null means the model
            // passed every check.
            if (string.IsNullOrWhiteSpace(modelo.Ruc))
                return "Debe ingresar el número de identificación.";
            if (string.IsNullOrWhiteSpace(modelo.RazonSocial) || string.IsNullOrWhiteSpace(modelo.Direccion) || string.IsNullOrWhiteSpace(modelo.Correo))
                return "Debe ingresar la Razón Social, la dirección y el correo.";
            if (!_context.TipoPersonas.Any(c => c.Activo && c.IdTipoPersona == modelo.IdTipoTipoPersona))
                return "Debe seleccionar el tipo de persona (Natural/Jurídica).";
            var tipo = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.IdTipoIdentificacion == modelo.IdTipoIdentificacion);
            if (tipo == null)
                return "Debe seleccionar el tipo de identificación.";
            // Example: " 1234567890 " with type Cedula trims to 10 digits and passes, while a
            // 13-character value containing a letter fails as a Ruc. A type whose Descripcion is
            // neither exactly "Ruc" nor "Cedula" skips the length and digit checks.
            var identificacion = modelo.Ruc.Trim();
            var digitos = identificacion.All(char.IsDigit);
            if (tipo.Descripcion == "Ruc" && (identificacion.Length != 13 || !digitos))
                return "El RUC debe tener 13 dígitos.";
            if (tipo.Descripcion == "Cedula" && (identificacion.Length != 10 || !digitos))
                return "La cédula debe tener 10 dígitos.";
            // On edit the record itself is excluded, so saving an unchanged identification passes.
            // Inactive records don't count, so the identification of a removed person can be used
            // again.
            if (_context.Personas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.Ruc == identificacion && c.IdPersona != modelo.IdPersona))
                return "Ya existe una persona con la identificación " + identificacion + ".";
            return null;
        }

        private static void Copiar(ItemPersonaViewModel modelo, Persona persona)
        {
            // The same trimmed identification fills Ruc, Identificacion and NumIdentificacion. The
            // Trim calls rely on Validar having rejected a blank Ruc, RazonSocial, Direccion and
            // Correo.
            var identificacion = modelo.Ruc.Trim();
            persona.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
            persona.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
            // A regime Id of 0 or less is stored as null.
            persona.IdRegimen = modelo.IdRegimen > 0 ? modelo.IdRegimen : null;
            persona.Ruc = identificacion;
            persona.Identificacion = identificacion;
            persona.NumIdentificacion = identificacion;
            persona.RazonSocial = modelo.RazonSocial.Trim();
            persona.NombreComercial = modelo.NombreComercial;
            persona.Direccion = modelo.Direccion.Trim();
            persona.Telefono = modelo.Telefono;
            persona.Correo = modelo.Correo.Trim();
            persona.Correo2 = modelo.Correo2;
            persona.EsContribuyenteEspecial = modelo.EsContribuyenteEspecial;
            persona.Extranjero = modelo.Extranjero;
            persona.EsAgenteRetencion = modelo.EsAgenteRetencion;
            persona.EsCliente = modelo.EsCliente;
            persona.EsProveedor = modelo.EsProveedor;
        }
    }
}
