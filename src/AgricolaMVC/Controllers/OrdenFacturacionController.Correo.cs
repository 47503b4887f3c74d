using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgricolaData.ViewModel;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController
    {
        /// <summary>Avisa por correo de cada documento que creó la orden cargada (uno por documento, no por fila).</summary>
        private async Task SendOrdenFacturacionEmail(List<ItemFilaArchivoViewModel> filas)
        {
            foreach (var IdDocumento in filas.Where(c => c.IdDocumentoGenerado > 0).Select(c => c.IdDocumentoGenerado).Distinct().ToList())
            {
                if (!await dlCorreo.EnviarCorreOrdenFacturacionDocAsync(IdDocumento.Value))
                    _logger.Warn("OrdenFacturacion - no se envió el correo del documento " + IdDocumento);
            }
        }
    }
}
