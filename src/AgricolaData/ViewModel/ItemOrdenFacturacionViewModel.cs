/*
 * Billing order view models: an order with its article type, tax settings, invoicing deadline, the
 * rows read from its file and counts of total, failed and correct rows, plus a wrapper listing
 * orders.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ItemOrdenFacturacionViewModel
    {
        public long IdOrdenFacturacion { get; set; }
        public string CodigoOrden { get; set; }
        public long SecuenciaOrden { get; set; }
        public long IdTipoArticulo { get; set; }
        public string NombreTipoArticulo { get; set; }
        public long IdRegimen { get; set; }
        public long IdImpuesto { get; set; }
        public bool GeneraIva { get; set; }
        public DateTime FechaMaximaFacturacion { get; set; }
        public string DetalleFacturas { get; set; }
        /// <summary>
        /// Not initialized; it stays null until the caller assigns the rows.
        /// </summary>
        public List<ItemFilaArchivoViewModel> NuevosDocumentos { get; set; }
        public int CantidadFilasArchivo { get; set; }
        public int FilasErroneas { get; set; }
        public int FilasCorrectas { get; set; }
    }

    public class ListarOrdenesFacturacionViewModel
    {
        public List<ItemOrdenFacturacionViewModel> Ordenes { get; set; }
    }
}
