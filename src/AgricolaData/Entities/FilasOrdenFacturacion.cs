/*
 * One row of a billing order, numbered by NumFila. It holds the buyer's RUC and name, detail text,
 * quantity, unit value and total.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class FilasOrdenFacturacion : CrudAuditoria
    {
        [Key]
        public long IdFilaOrdenFacturacion { get; set; }
        public decimal Cantidad { get; set; }
        public string DetalleFila { get; set; }
        /// <summary>
        /// IdDocumentoGenerado is null while no generated document is linked to the row.
        /// </summary>
        public long? IdDocumentoGenerado { get; set; }
        public long IdOrdenFacturacion { get; set; }
        public string NombrePersona { get; set; }
        public int NumFila { get; set; }
        public string RucPersona { get; set; }
        public decimal Total { get; set; }
        public decimal ValorUnitario { get; set; }
    }
}
