/*
 * Lists, creates, edits and removes the products of the signed-in user's company, and moves
 * products onto the general VAT rate in force. Create and edit build or fetch a Producto, check
 * the model with Validar and fill the entity with Copiar through the base's CrearRegistro or
 * EditarRegistro. After a successful result they pass the product to ConImpuestoPorFecha, which
 * may swap a general VAT rate chosen on the form for the one in force today. Lookups by Id match
 * only active products of the user's company.
 */
using System;
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;

namespace Efacturity.Logic.Productos
{
    /// <summary>Los productos y servicios de la empresa del usuario que inició sesión.</summary>
    public class ProductosClient : ClienteBase
    {
        /// <summary>
        /// Message passed to EditarRegistro and EliminarRegistro for when DeLaEmpresa finds
        /// nothing.
        /// </summary>
        private const string NoExiste = "El producto no existe.";

        /// <summary>Los productos activos que el usuario ve (los de su establecimiento si solo trabaja en uno); con IdProducto, solo ese.</summary>
        public ListarProductosViewModel ListarProductos(long? IdProducto)
        {
            var usuarioEmpresa = GetUsuarioEmpresa();
            var modelo = new ListarProductosViewModel { IdProducto = IdProducto };
            // Without a company link, the model is returned with only IdProducto set.
            if (usuarioEmpresa == null)
                return modelo;
            var productos = _context.Productos.Where(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
            if (usuarioEmpresa.TodosEstablecimientos != true && usuarioEmpresa.IdEstablecimiento > 0)
                productos = productos.Where(c => c.IdEstablecimiento == usuarioEmpresa.IdEstablecimiento);
            // A null or non-positive IdProducto leaves this filter off, because a lifted
            // comparison with null is false.
            if (IdProducto > 0)
                productos = productos.Where(c => c.IdProducto == IdProducto);
            // ToList runs the query before mapping because null-conditional operators can't appear
            // in an expression tree. Products come out ordered by name.
            modelo.Productos = productos.OrderBy(c => c.Nombre).ToList().Select(c => new ItemProductoViewModel
            {
                IdProducto = c.IdProducto,
                IdTipoArticulo = c.IdTipoArticulo,
                IdCategoria = c.IdCategoria,
                IdUnidadMedida = c.IdUnidadMedida,
                IdImpuesto = c.IdImpuesto,
                Codigo = c.Codigo,
                Nombre = c.Nombre,
                CodigoAuxiliar = c.CodigoAuxiliar,
                Descripcion = c.Descripcion,
                ProductoIva = c.ProductoIva,
                Precio = c.Precio,
                PrecioManual = c.PrecioManual ?? false,
                NombreUnidadMedida = c.UnidadMedida?.Nombre,
                NombreImpuesto = c.Impuesto?.Nombre
            }).ToList();
            return modelo;
        }

        public ModeloBaseRespuesta CrearProducto(ItemProductoViewModel modelo)
        {
            var usuarioEmpresa = GetUsuarioEmpresa();
            // A new product takes the establishment of the user's company link, which may be null.
            var producto = new Producto { IdEmpresa = usuarioEmpresa?.IdEmpresa ?? 0, IdEstablecimiento = usuarioEmpresa?.IdEstablecimiento };
            var respuesta = CrearRegistro(usuarioEmpresa == null ? "El usuario no pertenece a ninguna empresa." : Validar(modelo, producto.IdEmpresa), producto, p => Copiar(modelo, p));
            modelo.IdProducto = producto.IdProducto;
            // The tax is checked against today's general rate only after a successful create. The
            // response from that check is discarded, so the caller still gets the create result.
            return ConImpuestoPorFecha(respuesta, producto);
        }

        public ModeloBaseRespuesta EditarProducto(ItemProductoViewModel modelo)
        {
            // ConImpuestoPorFecha updates this same fetched entity, and validation uses its stored
            // IdEmpresa.
            var producto = DeLaEmpresa(modelo.IdProducto);
            return ConImpuestoPorFecha(EditarRegistro(producto, NoExiste, p => Validar(modelo, p.IdEmpresa), p => Copiar(modelo, p)), producto);
        }

        public ModeloBaseRespuesta EliminarProducto(long IdProducto) => EliminarRegistro(DeLaEmpresa(IdProducto), NoExiste);

        /// <summary>
        /// El IVA del producto según la fecha: si el impuesto elegido es una tarifa general de IVA (las de ImpuestoByDates),
        /// el producto queda con la tarifa general vigente hoy (p. ej. "IVA 12%" pasa a "IVA 15%" desde el 2024-04-01);
        /// los demás impuestos (0 %, 5 %, no objeto, exento...) quedan como se eligieron.
        /// </summary>
        public ModeloBaseRespuesta RegistroEdicionImpuestoPorFecha(Producto producto, long IdImpuesto)
        {
            // Example: active rows exist for tax 3 from an earlier date and for tax 7 from a later
            // date that has already passed, so vigente is tax 7. A product with tax 3 moves to 7,
            // one with tax 7 stays, and one whose tax is in no row stays. A row starting after now
            // is ignored until that moment.
            var hoy = DateTime.Now;
            var tarifasGenerales = _context.ImpuestoByDates.Where(c => c.Activo).ToList();
            var vigente = tarifasGenerales.Where(c => c.FechaInicio <= hoy).OrderByDescending(c => c.FechaInicio).FirstOrDefault();
            // When nothing changes, the result is a default response: Exitoso true and no message.
            if (vigente == null || !tarifasGenerales.Any(c => c.IdImpuesto == IdImpuesto) || vigente.IdImpuesto == IdImpuesto)
                return new ModeloBaseRespuesta();
            // The stored row is loaded by key and changed. The passed object is updated afterwards
            // as well, so both carry the new tax.
            var guardado = _context.Productos.Find(producto.IdProducto);
            if (guardado == null)
                return Fallo(NoExiste);
            guardado.IdImpuesto = vigente.IdImpuesto;
            guardado.UsuarioModificacion = "SYSTEM";
            guardado.FechaModificacion = hoy;
            _context.SaveChanges();
            producto.IdImpuesto = vigente.IdImpuesto;
            return new ModeloBaseRespuesta { Mensaje = "El producto toma la tarifa de IVA vigente." };
        }

        private ModeloBaseRespuesta ConImpuestoPorFecha(ModeloBaseRespuesta respuesta, Producto producto)
        {
            // Runs only on success; RegistroEdicionImpuestoPorFecha saves its own change.
            if (respuesta.Exitoso)
                RegistroEdicionImpuestoPorFecha(producto, producto.IdImpuesto);
            return respuesta;
        }

        private Producto DeLaEmpresa(long IdProducto)
        {
            long IdEmpresa = GetIdEmpresa();
            return _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == IdProducto && c.IdEmpresa == IdEmpresa);
        }

        /// <summary>
        /// Price 0 is allowed but a negative price is not, and both the tax and the article type
        /// must be active. The trimmed code must be unique among the company's active products,
        /// excluding the product itself on edit.
        /// </summary>
        private string Validar(ItemProductoViewModel modelo, long IdEmpresa)
        {
            if (string.IsNullOrWhiteSpace(modelo.Codigo) || string.IsNullOrWhiteSpace(modelo.Nombre))
                return "Debe ingresar el código y el nombre del producto.";
            if (modelo.Precio < 0)
                return "El precio no puede ser negativo.";
            if (!_context.Impuestos.Any(c => c.Activo && c.IdImpuesto == modelo.IdImpuesto))
                return "Debe seleccionar el impuesto.";
            if (!_context.TipoArticulos.Any(c => c.Activo && c.IdTipoArticulo == modelo.IdTipoArticulo))
                return "Debe seleccionar el tipo de artículo.";
            var codigo = modelo.Codigo.Trim();
            if (_context.Productos.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.Codigo == codigo && c.IdProducto != modelo.IdProducto))
                return "Ya existe un producto con el código " + codigo + ".";
            return null;
        }

        private static void Copiar(ItemProductoViewModel modelo, Producto producto)
        {
            producto.IdTipoArticulo = modelo.IdTipoArticulo;
            producto.IdCategoria = modelo.IdCategoria;
            // A unit of measure Id of 0 or less is stored as null.
            producto.IdUnidadMedida = modelo.IdUnidadMedida > 0 ? modelo.IdUnidadMedida : null;
            producto.IdImpuesto = modelo.IdImpuesto;
            producto.Codigo = modelo.Codigo.Trim();
            producto.Nombre = modelo.Nombre.Trim();
            producto.CodigoAuxiliar = modelo.CodigoAuxiliar;
            // Nombre is assigned first, so an empty description falls back to the trimmed name. A
            // null ProductoIva becomes an empty string.
            producto.Descripcion = string.IsNullOrWhiteSpace(modelo.Descripcion) ? producto.Nombre : modelo.Descripcion;
            producto.ProductoIva = modelo.ProductoIva ?? "";
            producto.Precio = modelo.Precio;
            producto.PrecioManual = modelo.PrecioManual;
        }
    }
}
