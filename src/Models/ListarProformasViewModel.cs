/*
 * Holds a page of proformas, as CotizacionModel items, with optional date, person and tab filters.
 * The constructor starts the list empty rather than null.
 */
using System;
using System.Collections.Generic;
using Efacturity.Models;

namespace ZalviDex.Models
{
    /// <summary>Lista de proformas de la empresa con sus filtros.</summary>
    public class ListarProformasViewModel
    {
        public ListarProformasViewModel() { DocumentoElectronicos = new List<CotizacionModel>(); }

        public List<CotizacionModel> DocumentoElectronicos { get; set; }
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public long? IdPersona { get; set; }
        public string TipoSeleccionTab { get; set; }
    }
}
