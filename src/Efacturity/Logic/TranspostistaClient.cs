/*
 * Creates, edits and deactivates carriers of the signed-in user's company, passing the lookup, the
 * validation message and the copy step to the ClienteBase helpers CrearRegistro, EditarRegistro
 * and EliminarRegistro. Each path starts from GetIdEmpresa. Edits and deletes reach only active
 * carriers of that company, and Validar returns null when the data passes or else the message to
 * show.
 */
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;

namespace Efacturity.Logic
{
    /// <summary>Los transportistas de la empresa del usuario que inició sesión.</summary>
    public class TranspostistaClient : ClienteBase
    {
        private const string NoExiste = "El transportista no existe.";

        /// <summary>El usuario que inició sesión (IdUsuario), no un transportista.</summary>
        public ModeloBaseRespuesta ConsultaTransportista() => ConsultaUsuario();

        public ModeloBaseRespuesta CrearTransportista(ItemTransportistaViewModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            var transportista = new Transportista { IdEmpresa = IdEmpresa };
            // With IdEmpresa 0 the company message is passed in place of Validar's result, so
            // Validar's queries do not run.
            var respuesta = CrearRegistro(IdEmpresa == 0 ? "El usuario no pertenece a ninguna empresa." : Validar(modelo, IdEmpresa), transportista, t => Copiar(modelo, t));
            // Copies back the id the entity holds after CrearRegistro, so the caller's model
            // carries it.
            modelo.IdTransportista = transportista.IdTransportista;
            return respuesta;
        }

        public ModeloBaseRespuesta EditarTransportista(ItemTransportistaViewModel modelo)
            => EditarRegistro(DeLaEmpresa(modelo.IdTransportista), NoExiste, t => Validar(modelo, t.IdEmpresa), t => Copiar(modelo, t));

        public ModeloBaseRespuesta EliminarTransportista(long IdTransportista) => EliminarRegistro(DeLaEmpresa(IdTransportista), NoExiste);

        /// <summary>
        /// Null when the carrier is inactive or belongs to another company; the callers pass
        /// NoExiste for that case.
        /// </summary>
        private Transportista DeLaEmpresa(long IdTransportista)
        {
            long IdEmpresa = GetIdEmpresa();
            return _context.Transportistas.FirstOrDefault(c => c.Activo && c.IdTransportista == IdTransportista && c.IdEmpresa == IdEmpresa);
        }

        private string Validar(ItemTransportistaViewModel modelo, long IdEmpresa)
        {
            if (string.IsNullOrWhiteSpace(modelo.Identificacion) || string.IsNullOrWhiteSpace(modelo.RazonSocial))
                return "Debe ingresar la identificación y la Razón Social.";
            if (!_context.TipoIdentificacions.Any(c => c.Activo && c.IdTipoIdentificacion == modelo.IdTipoIdentificacion))
                return "Debe seleccionar el tipo de identificación.";
            var identificacion = modelo.Identificacion.Trim();
            // Excludes the carrier's own id so an edit can keep its identification, and compares
            // trimmed text, as Copiar stores it trimmed.
            if (_context.Transportistas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.Identificacion == identificacion && c.IdTransportista != modelo.IdTransportista))
                return "Ya existe un transportista con la identificación " + identificacion + ".";
            return null;
        }

        /// <summary>
        /// Correo, Matricula and Telefono are stored as sent, without trimming.
        /// </summary>
        private static void Copiar(ItemTransportistaViewModel modelo, Transportista transportista)
        {
            transportista.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
            transportista.Identificacion = modelo.Identificacion.Trim();
            transportista.RazonSocial = modelo.RazonSocial.Trim();
            transportista.Correo = modelo.Correo;
            transportista.Matricula = modelo.Matricula;
            transportista.Telefono = modelo.Telefono;
        }
    }
}
