/*
 * List and form models for customers and suppliers. The wrapper starts with an empty Personas list
 * and may carry a selected IdPersona. The Required attributes make MVC model validation reject a
 * person with no identification, business name, address or email, showing the Spanish messages
 * given.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.ViewModel
{
    public class ListarPersonasViewModel
    {
        /// <summary>
        /// Initialized so a view can enumerate it even when nothing is added.
        /// </summary>
        public List<ItemPersonaViewModel> Personas { get; set; } = new List<ItemPersonaViewModel>();
        public long? IdPersona { get; set; }
    }

    /// <summary>Un cliente y/o proveedor de la empresa (formularios Registrar/Editar, el formulario rápido de las facturas y proformas).</summary>
    public class ItemPersonaViewModel
    {
        public long IdPersona { get; set; }
        public long IdTipoTipoPersona { get; set; }
        public string NombreTipoTipoPersona { get; set; }
        public bool EsContribuyenteEspecial { get; set; }
        [Required(ErrorMessage = "Debe ingresar el número de identificación.")]
        public string Ruc { get; set; }
        [Required(ErrorMessage = "Debe ingresar la Razón Social.")]
        public string RazonSocial { get; set; }
        public string NombreComercial { get; set; }
        [Required(ErrorMessage = "Debe ingresar la dirección.")]
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        /// <summary>
        /// Extranjero, EsCliente and EsProveedor are separate bools, so one person can be both
        /// customer and supplier.
        /// </summary>
        public bool Extranjero { get; set; }
        [Required(ErrorMessage = "Debe ingresar el correo.")]
        public string Correo { get; set; }
        public string Correo2 { get; set; }
        public string Usuario { get; set; }
        public long? IdUsuario { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long? IdRegimen { get; set; }
        public string NombreRegimen { get; set; }
        /// <summary>
        /// Nullable, unlike the other flags, so an unset value stays distinct from false.
        /// </summary>
        public bool? EsAgenteRetencion { get; set; }
        public bool EsCliente { get; set; }
        public bool EsProveedor { get; set; }
    }
}
