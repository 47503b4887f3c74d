/*
 * Document numbering view models: each item ties a document type, establishment and point of sale,
 * by id and by name, to its current sequence number.
 */
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarNumeracionDocumentosViewModel
    {
        public List<ItemNumeracionDocumentoVIewModel> Secuencias { get; set; }
    }

    public class ItemNumeracionDocumentoVIewModel
    {
        public long IdSecuenciaDocumento { get; set; }
        public long IdTipoDocumento { get; set; }
        public long IdEstablecimiento { get; set; }
        public long IdPuntoVenta { get; set; }
        public long Secuencia { get; set; }
        public string TipoDocumento { get; set; }
        public string Establecimiento { get; set; }
        public string PuntoVenta { get; set; }
    }

    /// <summary>
    /// Pairs a sequence number with a document id, apart from the numbering list.
    /// </summary>
    public class DetalleSaldosViewModel
    {
        public long Secuencia { get; set; }
        public long IdDocumentosSimplexDomus { get; set; }
    }
}
