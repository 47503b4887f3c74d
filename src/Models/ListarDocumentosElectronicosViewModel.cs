/*
 * Holds one page of the electronic document listing: two document lists, optional filters and
 * per-state counts. The constructor creates both lists empty, so a new model never starts with
 * null lists.
 */
using System;
using System.Collections.Generic;
using Efacturity.Models;

namespace ZalviDex.Models
{
    /// <summary>Lista de documentos electrónicos con sus filtros y contadores (órdenes de facturación, documentos emitidos).</summary>
    public class ListarDocumentosElectronicosViewModel
    {
        public ListarDocumentosElectronicosViewModel()
        {
            DocumentoElectronicos = new List<DocumentoElectronicoModel>();
            DocumentosCaducados = new List<DocumentoElectronicoModel>();
        }

        public List<DocumentoElectronicoModel> DocumentoElectronicos { get; set; }
        public List<DocumentoElectronicoModel> DocumentosCaducados { get; set; }
        /// <summary>
        /// Each filter is nullable or a string, so null means the filter was left unset. The class
        /// applies none of the filters itself.
        /// </summary>
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public string TipoSeleccionTab { get; set; }
        public string ExtensionDoc { get; set; }
        public string CodigoOrdenFacturacion { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdPersona { get; set; }
        /// <summary>
        /// The counters are plain ints that start at 0. Nothing here keeps them in step with the
        /// lists or with each other, so whoever fills the model sets every one.
        /// </summary>
        public int NumDocEnviados { get; set; }
        public int NumDocFirmados { get; set; }
        public int NumDocRecibidos { get; set; }
        public int NumDocTotales { get; set; }
        public int NumDocEmitidos { get; set; }
        public int NumDocNoEnviados { get; set; }
        public int NumDocAnulados { get; set; }
        public int NumDocCobrados { get; set; }
        public int NumOrdenesCaducadas { get; set; }
        public int NumDocumentosError { get; set; }
        public bool ImpresionPos { get; set; }
    }
}
