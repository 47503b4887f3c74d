/*
 * Lists the active document sequences of the signed-in user's company as view-model rows. The
 * sequences are loaded first, and then each row gets its document type name and its establishment
 * and point-of-sale codes from separate lookups.
 */
using System.Linq;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;

namespace Efacturity.Logic.NumeracionDocumento
{
    public class NumeracionDocumentosClient : ClienteBase
    {
        /// <summary>
        /// Las secuencias activas de la empresa del usuario, con su tipo de documento, establecimiento y punto de venta.
        /// </summary>
        public ListarNumeracionDocumentosViewModel ListarSecuencia()
        {
            long IdEmpresa = GetIdEmpresa();
            var secuencias = _context.SecuenciaDocumentos.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList();
            // ToList runs the sequence query before mapping, so each row then makes three lookups
            // of its own. A missing establishment or point of sale gives 0 for its Id and a null
            // code, because a null key matches no row.
            return new ListarNumeracionDocumentosViewModel
            {
                Secuencias = secuencias.Select(c => new ItemNumeracionDocumentoVIewModel
                {
                    IdSecuenciaDocumento = c.IdSecuenciaDocumento,
                    IdTipoDocumento = c.IdTipoDocumento,
                    IdEstablecimiento = c.IdEstablecimiento ?? 0,
                    IdPuntoVenta = c.IdPuntoVenta ?? 0,
                    Secuencia = c.SecuenciaDocumento,
                    TipoDocumento = _context.TipoDocumentos.Where(t => t.IdTipoDocumento == c.IdTipoDocumento).Select(t => t.Nombre).FirstOrDefault(),
                    Establecimiento = _context.Establecimientos.Where(e => e.IdEstablecimiento == c.IdEstablecimiento).Select(e => e.Codigo).FirstOrDefault(),
                    PuntoVenta = _context.PuntoVentas.Where(p => p.IdPuntoVenta == c.IdPuntoVenta).Select(p => p.Codigo).FirstOrDefault()
                }).ToList()
            };
        }
    }
}
