/*
 * List and form models for carriers. The list starts empty, and IdTransportista may mark one
 * entry. Validation requires an identification and a business name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.ViewModel
{
    public class ListarTransportistaViewModel
    {
        public List<ItemTransportistaViewModel> Transportistas { get; set; } = new List<ItemTransportistaViewModel>();
        public long? IdTransportista { get; set; }
    }

    public class ItemTransportistaViewModel
    {
        public long IdTransportista { get; set; }
        /// <summary>
        /// Non-nullable here, while the Transportista entity's matching key is nullable.
        /// </summary>
        public long IdTipoIdentificacion { get; set; }
        [Required(ErrorMessage = "Debe ingresar la identificación.")]
        public string Identificacion { get; set; }
        [Required(ErrorMessage = "Debe ingresar la Razón Social.")]
        public string RazonSocial { get; set; }
        public string Correo { get; set; }
        public string Matricula { get; set; }
        public string Telefono { get; set; }
    }
}
