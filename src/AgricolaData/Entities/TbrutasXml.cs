/*
 * Records the generated and signed XML paths for a document through four nullable document ids.
 * Unlike most entities here, it does not inherit CrudAuditoria.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class TbrutasXml
    {
        [Key]
        public long Id { get; set; }
        public long? FkComprobanteVenta { get; set; }
        public long? IdDocumentoCabeceraLiquidacion { get; set; }
        public long? IdDocumentoFacturaReembolsoCabecera { get; set; }
        public long? IdNotaDebitoCabecera { get; set; }
        public string RutaFirmado { get; set; }
        public string RutaGenerado { get; set; }
    }
}
