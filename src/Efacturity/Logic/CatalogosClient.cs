/*
 * Lists a company's active products, optionally narrowed to what one user may see, for listing,
 * text search and checking whether a tax is in use. Every public method goes through Consulta.
 * Consulta resolves the user's active link to the company and keeps products of that user's
 * establishment plus those with no establishment.
 */
using System.Collections.Generic;
using System.Linq;
using Efacturity.Logic.General;
using Efacturity.Models;

namespace Efacturity.Logic
{
    /// <summary>Los productos que la empresa puede facturar (con su tarifa de IVA).</summary>
    public class CatalogosClient : ClienteBase
    {
        public List<ProductoModel> GetProductos(long IdEmpresa)
        {
            return Consulta(IdEmpresa, null).ToList();
        }

        /// <summary>Los productos de la empresa que ve el usuario: los de todos los establecimientos, o los del suyo si está limitado a uno.</summary>
        public IEnumerable<ProductoModel> GetProductos(long IdEmpresa, long IdUsuario)
        {
            return Consulta(IdEmpresa, IdUsuario).ToList();
        }

        public List<ProductoModel> GetProductosBusqueda(long IdEmpresa, string texto, long IdUsuario)
        {
            // Search is a case-insensitive substring match on name or code, run in memory: "CAF"
            // matches "Café molido" or code "caf-01", and empty text matches everything.
            texto = (texto ?? "").Trim().ToLower();
            return Consulta(IdEmpresa, IdUsuario).Where(c => (c.Nombre ?? "").ToLower().Contains(texto) || (c.Codigo ?? "").ToLower().Contains(texto)).ToList();
        }

        public bool GetProductosImpuesto(long IdEmpresa, long IdImpuesto, long IdUsuario)
        {
            // Runs over Consulta's materialized list, so every visible product is loaded to test
            // one tax id.
            return Consulta(IdEmpresa, IdUsuario).Any(c => c.IdImpuesto == IdImpuesto);
        }

        private IEnumerable<ProductoModel> Consulta(long IdEmpresa, long? IdUsuario)
        {
            var usuario = IdUsuario == null ? null : _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario && c.IdEmpresa == IdEmpresa);
            long? IdEstablecimiento = usuario != null && usuario.TodosEstablecimientos != true ? usuario.IdEstablecimiento : null;
            return _context.Productos.Where(c => c.Activo && c.IdEmpresa == IdEmpresa && (IdEstablecimiento == null || c.IdEstablecimiento == null || c.IdEstablecimiento == IdEstablecimiento))
                .OrderBy(c => c.Nombre)
                .Select(c => new ProductoModel { IdProducto = c.IdProducto, Codigo = c.Codigo, Nombre = c.Nombre, Precio = c.Precio, PrecioManual = c.PrecioManual, IdImpuesto = c.IdImpuesto, NombreImpuesto = c.Impuesto.Nombre, Tarifa = c.Impuesto.Tarifa ?? 0 })
                .ToList();
        }
    }
}
