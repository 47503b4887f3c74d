/*
 * Shapes for purchase settlements: the editable document with its lines and totals, the flat row
 * used in the list, and the list page with its filters and per-tab counters. Collections start
 * empty, so binding and rendering can iterate them without null checks. All money values are
 * decimal, so sums avoid binary rounding error.
 */
using System;
using System.Collections.Generic;

namespace ZalviDex.Areas.Liquidaciones.Models
{
    /// <summary>Una liquidación de compra (cabecera, líneas y totales) en los formularios y en las respuestas de crear o editar.</summary>
    public class DocumentoElectronicoLiquidacionModel
    {
        /// <summary>
        /// Items starts as an empty list, so a new model can be rendered or appended to at once;
        /// Exitoso starts true, so a response reports success unless code sets it false.
        /// </summary>
        public DocumentoElectronicoLiquidacionModel()
        {
            Items = new List<ItemDocumentoCabeceraLiquidacionModel>();
            Exitoso = true;
        }

        /// <summary>
        /// Non-nullable, so it binds to 0 when the form omits it; IdPersona behaves the same, while
        /// the other ids are nullable and bind to null instead.
        /// </summary>
        public long IdDocumentoCabeceraLiquidacion { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdPersona { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdFormaPago { get; set; }
        public int NumeroDecimales { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime FechaVencimiento { get; set; }
        /// <summary>
        /// Nullable here but int in DocumentoLiquidacionListaModel, so code filling a list row from
        /// this model has to choose a value for null.
        /// </summary>
        public int? DiasCredito { get; set; }
        public string Descripcion { get; set; }
        public string Secuencial { get; set; }
        public string ClaveAccesoXML { get; set; }
        public List<ItemDocumentoCabeceraLiquidacionModel> Items { get; set; }

        /// <summary>
        /// Totals are plain stored values with nothing computing them here, so whoever sets them
        /// must keep them consistent with the lines.
        /// </summary>
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevTotal { get; set; }

        /// <summary>
        /// Nullable flags: null differs from false, so a check must compare with true (== true)
        /// rather than negate the value.
        /// </summary>
        public bool? DocFirmado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocAnulado { get; set; }
        public string NombrePersona { get; set; }
        public string CorreoPersona { get; set; }
        public string NombreFormaPago { get; set; }
        /// <summary>
        /// Lowercase name kept as is; renaming it changes the form or JSON key it binds to.
        /// </summary>
        public string pathDocFirmado { get; set; }

        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>Una línea de la liquidación. Descuento es el porcentaje; ValorDescuento, su valor.</summary>
    public class ItemDocumentoCabeceraLiquidacionModel
    {
        /// <summary>
        /// Subtotal, Ivatotal and Total are stored, not derived here, so code filling a line must
        /// keep them consistent with Cantidad, Precio and the discount.
        /// </summary>
        public long IdDocumentoDetalleLiquidacion { get; set; }
        public long IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public string NombreUnidadMedida { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public decimal Descuento { get; set; }
        public decimal ValorDescuento { get; set; }
        public decimal Subtotal { get; set; }
        public decimal PorcentajeIva { get; set; }
        public decimal Ivatotal { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>Una liquidación en la lista y en su exportación.</summary>
    public class DocumentoLiquidacionListaModel
    {
        /// <summary>
        /// Flat row for list and export; unlike the document model, DiasCredito is non-nullable and
        /// DocCobrado is added.
        /// </summary>
        public long IdDocumentoCabeceraLiquidacion { get; set; }
        public string Secuencial { get; set; }
        public string ClaveAccesoXML { get; set; }
        public string NombrePersona { get; set; }
        public string CorreoPersona { get; set; }
        public DateTime FechaEmision { get; set; }
        public string NombreTipoDocumento { get; set; }
        public string Descripcion { get; set; }
        public int DiasCredito { get; set; }
        public string NombreFormaPago { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal TotalDescuento { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocAnulado { get; set; }
        public bool? DocCobrado { get; set; }
        public string pathDocFirmado { get; set; }
    }

    /// <summary>La lista de liquidaciones con sus filtros, contadores por pestaña y el formato de exportación.</summary>
    public class ListarDocumentosLiquidacionesViewModel
    {
        /// <summary>
        /// Starts with an empty list, so the view can loop over it even when a query found nothing.
        /// </summary>
        public ListarDocumentosLiquidacionesViewModel() { DocumentoElectronicos = new List<DocumentoLiquidacionListaModel>(); }
        public List<DocumentoLiquidacionListaModel> DocumentoElectronicos { get; set; }
        /// <summary>
        /// Filters are nullable, so an unset filter binds to null and can be told apart from a
        /// chosen value.
        /// </summary>
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdPersona { get; set; }
        /// <summary>
        /// Counters default to 0 and are set independently; nothing here ties NumDocTotales to the
        /// sum of the others.
        /// </summary>
        public int NumDocEnviados { get; set; }
        public int NumDocFirmados { get; set; }
        public int NumDocRecibidos { get; set; }
        public int NumDocTotales { get; set; }
        public int NumDocEmitidos { get; set; }
        public int NumDocNoEnviados { get; set; }
        public int NumDocAnulados { get; set; }
        public int NumDocCobrados { get; set; }
        public int NumDocumentosError { get; set; }
        /// <summary>
        /// Plain string: no set of allowed tab values is enforced here.
        /// </summary>
        public string TipoSeleccionTab { get; set; }
        public string CodigoOrdenFacturacion { get; set; }
        public string ExtensionDoc { get; set; }
    }
}
