/*
 * View models that list, per document type, the labels of up to ten additional information fields;
 * the wrapper holds one item for each record.
 */
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    /// <summary>
    /// Campos is not initialized, so it is null until the caller assigns a list.
    /// </summary>
    public class ListarCamposAdicionalesViewModel
    {
        public List<ItemCamposAdicionalesViewModel> Campos { get; set; }
    }

    public class ItemCamposAdicionalesViewModel
    {
        public long IdCamposInformacionAdicional { get; set; }
        public long IdTipoDocumento { get; set; }
        public string TipoDocumento { get; set; }
        /// <summary>
        /// The ten labels are separate numbered properties, so an eleventh label needs a new
        /// property rather than a longer list.
        /// </summary>
        public string NombreInformacionAdicional_1 { get; set; }
        public string NombreInformacionAdicional_2 { get; set; }
        public string NombreInformacionAdicional_3 { get; set; }
        public string NombreInformacionAdicional_4 { get; set; }
        public string NombreInformacionAdicional_5 { get; set; }
        public string NombreInformacionAdicional_6 { get; set; }
        public string NombreInformacionAdicional_7 { get; set; }
        public string NombreInformacionAdicional_8 { get; set; }
        public string NombreInformacionAdicional_9 { get; set; }
        public string NombreInformacionAdicional_10 { get; set; }
    }
}
