using System.Linq;
using Efacturity.Logic.General;
using Efacturity.Models;

namespace Efacturity.Logic.Cotizacion
{
    /// <summary>Proformas de la empresa del usuario.</summary>
    public class CotizacionClient : ClienteBase
    {
        /// <summary>Cabecera, líneas y totales de una proforma de la empresa, para copiarla en una factura.</summary>
        public CotizacionModel GetDatosProforma(long IdProformaCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            var proforma = _context.ProformaCabeceras.FirstOrDefault(c => c.Activo && c.IdProformaCabecera == IdProformaCabecera && c.IdEmpresa == IdEmpresa);
            if (proforma == null) return null;
            var modelo = new CotizacionModel
            {
                IdProformaCabecera = proforma.IdProformaCabecera, Descripcion = proforma.Descripcion, IdPersona = proforma.IdPersona,
                ComprobantevSubtotal = proforma.ComprobantevSubtotal0 + (proforma.ComprobantevSubtotal12 ?? 0) + proforma.ComprobantevSubtotal5,
                ComprobantevSubtotal12 = proforma.ComprobantevSubtotal12, ComprobantevTotal = proforma.ComprobantevTotal,
                TieneComprobantevSubtotalIva5 = proforma.ComprobantevSubtotal5 > 0
            };
            foreach (var d in _context.ProformaDetalles.Include("Producto.Impuesto").Where(c => c.Activo && c.IdProformaCabecera == IdProformaCabecera).ToList())
            {
                decimal valorDescuento = d.Cantidad * d.Precio - d.SubTotal;
                modelo.Items.Add(new ItemCotizacionCabeceraModel
                {
                    IdProducto = d.IdProducto ?? 0, Descripcion = d.Producto?.Nombre, Cantidad = d.Cantidad, Precio = d.Precio, Descuento = d.Descuento,
                    ValorDescuento = valorDescuento, PrecioManual = d.Producto?.PrecioManual, TienePrecioManual = d.Producto?.PrecioManual == true,
                    Ivatotal = d.Total - d.SubTotal, Total = d.Total
                });
            }
            return modelo;
        }
    }
}
