/*
 * List and form models for products and services. The wrapper's Productos list starts empty, and
 * IdProducto may mark one item. MVC validation requires a code and a name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.ViewModel
{
    public class ListarProductosViewModel
    {
        public List<ItemProductoViewModel> Productos { get; set; } = new List<ItemProductoViewModel>();
        public long? IdProducto { get; set; }
    }

    /// <summary>Un producto o servicio de la empresa (formularios Registrar/Editar, el formulario rápido de las facturas y proformas).</summary>
    public class ItemProductoViewModel
    {
        public long IdProducto { get; set; }
        public long IdTipoArticulo { get; set; }
        public long? IdCategoria { get; set; }
        public long? IdUnidadMedida { get; set; }
        public long IdImpuesto { get; set; }
        [Required(ErrorMessage = "Debe ingresar el código.")]
        public string Codigo { get; set; }
        [Required(ErrorMessage = "Debe ingresar el nombre.")]
        public string Nombre { get; set; }
        public string CodigoAuxiliar { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// ProductoIva is a string kept apart from IdImpuesto and NombreImpuesto.
        /// </summary>
        public string ProductoIva { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// PrecioManual and NumDecimales travel with Precio; this model does no rounding of its
        /// own.
        /// </summary>
        public bool PrecioManual { get; set; }
        public int NumDecimales { get; set; }
        public string NombreUnidadMedida { get; set; }
        public string NombreImpuesto { get; set; }
    }
}
