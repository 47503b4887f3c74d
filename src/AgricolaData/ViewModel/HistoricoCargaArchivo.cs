/*
 * History of uploaded files: the wrapper's constructor creates an empty Items list, so callers can
 * add rows without a null check.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListItemHistoricoCargaArchivo
    {
        public ListItemHistoricoCargaArchivo()
        {
            Items = new List<ItemHistoricoCargaArchivo>();
        }

        public List<ItemHistoricoCargaArchivo> Items { get; set; }
    }

    public class ItemHistoricoCargaArchivo
    {
        public long IdArchivo { get; set; }
        /// <summary>
        /// Activo, ValidoHasta and FechaEmitido are strings ready for display; only FechaCarga is a
        /// DateTime.
        /// </summary>
        public string Activo { get; set; }
        public DateTime FechaCarga { get; set; }
        public string ValidoHasta { get; set; }
        public string CompanyIssuer { get; set; }
        public string FechaEmitido { get; set; }
    }
}
