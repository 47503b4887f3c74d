/*
 * Billing order of a company. It holds a code, detail text, an optional issue date, a required
 * FechaMaximaFacturacion, optional tax and regime ids, and a required TipoArticulo link.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class OrdenFacturacion : CrudAuditoria
    {
        [Key]
        public long IdOrdenFacturacion { get; set; }
        public string CodigoOrden { get; set; }
        public string DetalleFacturas { get; set; }
        public DateTime? FechaEmision { get; set; }
        /// <summary>
        /// FilasOrdenFacturacion rows reference this order by IdOrdenFacturacion.
        /// </summary>
        public DateTime FechaMaximaFacturacion { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdImpuesto { get; set; }
        public long? IdRegimen { get; set; }
        public long IdTipoArticulo { get; set; }
        public virtual TipoArticulo TipoArticulo { get; set; }
    }
}
