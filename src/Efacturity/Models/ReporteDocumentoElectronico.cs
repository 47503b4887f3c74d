/*
 * Holds an invoice's RIDE data as strings, together with its lines. ReporteDocumentoElectronico
 * carries the header values, totals and up to ten additional-information pairs.
 * ReporteDocumentoElectronicoDetalle is one detail line. Because every amount is already a string,
 * any rounding and number formatting must happen before the values are set.
 */
using System.Collections.Generic;

namespace Efacturity.Models
{
    /// <summary>Los datos del RIDE de una factura, como texto listo para los parámetros del informe (rptFactura*.rdlc).</summary>
    public class ReporteDocumentoElectronico
    {
        public string ClaveAccesoXML { get; set; }
        /// <summary>
        /// ImpresionPos is a plain flag, false unless it is set.
        /// </summary>
        public bool ImpresionPos { get; set; }
        public string Par_EmpresaRuc { get; set; }
        public string Par_Secuencial { get; set; }
        public string Par_NumAutorizacion { get; set; }
        public string Par_FechaHora { get; set; }
        public string Par_EmpresaRazonSocial { get; set; }
        public string Par_EmpresaNombreComercial { get; set; }
        public string Par_EmpresaDireccion { get; set; }
        public string Par_EmpresaEstablecimiento { get; set; }
        public string Par_EmpresaObligado { get; set; }
        public string Par_RazonSocialComprador { get; set; }
        public string Par_IdentificacionComprador { get; set; }
        public string Par_FechaEmision { get; set; }
        public string Par_DireccionComprador { get; set; }
        public string Par_NumGuia { get; set; }
        /// <summary>
        /// The subtotals come one per IVA bucket (12, 0, 5, 8, not subject, exempt) plus the
        /// subtotal without tax, and each is stored as preformatted text.
        /// </summary>
        public string Subtotal12 { get; set; }
        public string Par_Subtotal0 { get; set; }
        public string Par_Subtotal5 { get; set; }
        public string Par_Subtotal8 { get; set; }
        public string Par_SubTotalNoObjeto { get; set; }
        public string Par_SubtotalExentoIva { get; set; }
        public string Par_SubtotalSinImpuesto { get; set; }
        public string Par_Descuento { get; set; }
        /// <summary>
        /// IVA amounts exist only for the 12, 5 and 8 rates, and Par_PorcentajeIVA holds the rate
        /// as text.
        /// </summary>
        public string Par_Iva12 { get; set; }
        public string Par_Iva5 { get; set; }
        public string Par_Iva8 { get; set; }
        public string Par_PorcentajeIVA { get; set; }
        public string Par_Total { get; set; }
        public string Par_Notas { get; set; }
        public string Par_ImagenEmpresa { get; set; }
        public string Par_Correo { get; set; }
        public string Par_Regimen { get; set; }
        public string Par_FormaPago { get; set; }
        public string Par_AgenteRetencion { get; set; }
        public string Par_ContribuyenteEspecial { get; set; }
        /// <summary>
        /// The additional information goes in ten fixed name and content pairs, so more than ten
        /// fields cannot be carried and any unused pair stays null.
        /// </summary>
        public string Par_NombreInfo1 { get; set; }
        public string Par_ContenidoInfo1 { get; set; }
        public string Par_NombreInfo2 { get; set; }
        public string Par_ContenidoInfo2 { get; set; }
        public string Par_NombreInfo3 { get; set; }
        public string Par_ContenidoInfo3 { get; set; }
        public string Par_NombreInfo4 { get; set; }
        public string Par_ContenidoInfo4 { get; set; }
        public string Par_NombreInfo5 { get; set; }
        public string Par_ContenidoInfo5 { get; set; }
        public string Par_NombreInfo6 { get; set; }
        public string Par_ContenidoInfo6 { get; set; }
        public string Par_NombreInfo7 { get; set; }
        public string Par_ContenidoInfo7 { get; set; }
        public string Par_NombreInfo8 { get; set; }
        public string Par_ContenidoInfo8 { get; set; }
        public string Par_NombreInfo9 { get; set; }
        public string Par_ContenidoInfo9 { get; set; }
        public string Par_NombreInfo10 { get; set; }
        public string Par_ContenidoInfo10 { get; set; }
        /// <summary>
        /// The line list starts empty, so a document with no lines still supplies a list rather
        /// than null.
        /// </summary>
        public List<ReporteDocumentoElectronicoDetalle> DetalleDocumentoElectronico { get; set; } = new List<ReporteDocumentoElectronicoDetalle>();
    }

    /// <summary>Una línea del RIDE (columnas de DsReporte.vwDetalleFactura).</summary>
    public class ReporteDocumentoElectronicoDetalle
    {
        /// <summary>
        /// Every column is a string. A line carries only the 0 and 12 IVA values, even though the
        /// header has subtotals for 5 and 8.
        /// </summary>
        public string CodPrincipal { get; set; }
        public string CodAuxiliar { get; set; }
        public string Descripcion { get; set; }
        public string Cantidad { get; set; }
        public string PrecioUnitario { get; set; }
        public string Descuento { get; set; }
        public string PorcentajeDescuento { get; set; }
        public string ValorIva0 { get; set; }
        public string ValorIva12 { get; set; }
        public string Total { get; set; }
    }
}
