/*
 * Data shapes for invoices, invoice lines, line and document total calculations, list counts and
 * quotations. The invoice model holds its lines in Items and the reasons it can't be sent in
 * ErroresDocumentos. The reimbursement invoice model derives from it, so its constructor runs this
 * one first and gets the same defaults. The quotation model mirrors the invoice with fewer total
 * fields.
 */
using System;
using System.Collections.Generic;

namespace Efacturity.Models
{
    /// <summary>Una factura (cabecera, líneas, totales por tarifa de IVA e información adicional) en los formularios, listas y respuestas.</summary>
    public class DocumentoElectronicoModel
    {
        /// <summary>
        /// Both lists start empty, so lines and errors can be added without null checks. Exitoso
        /// starts true, so a result counts as successful until code sets it otherwise.
        /// </summary>
        public DocumentoElectronicoModel()
        {
            Items = new List<ItemDocumentCabeceraModel>();
            ErroresDocumentos = new List<ErroresDocumentos>();
            Exitoso = true;
        }

        public long IdDocumentoCabecera { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdEmpresaXUsuario { get; set; }
        public long? IdEmpresaReceptora { get; set; }
        public long IdTipoDocumento { get; set; }
        public long IdPersona { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdFormaPago { get; set; }
        public bool TodosEstablecimientos { get; set; }
        public int NumeroDecimales { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public long? DiasCredito { get; set; }
        public string Descripcion { get; set; }
        public string CodVendedor { get; set; }
        public string Secuencial { get; set; }
        public string ClaveAccesoXML { get; set; }

        public List<ItemDocumentCabeceraModel> Items { get; set; }

        public bool TieneComprobantevSubtotalIva14 { get; set; }
        public bool TieneComprobantevSubtotalIva5 { get; set; }
        public bool TieneComprobantevSubtotalIva8 { get; set; }

        // Totales: base de cada tarifa de IVA y su IVA (la tarifa general, 12/15 %, en los campos "12").
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        /// <summary>
        /// Unlike the other bases this one is nullable, so an unset value is null rather than 0.
        /// Copying from DocumentoElectronicoTotalesRespuesta's non-nullable field needs no cast,
        /// but copying the other way does.
        /// </summary>
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevSubtotal5 { get; set; }
        public decimal ComprobantevSubtotal8 { get; set; }
        public decimal ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevSubtotalExcento { get; set; }
        public decimal ComprobantevIvatotal12 { get; set; }
        public decimal ComprobantevIvatotal5 { get; set; }
        public decimal ComprobantevIvatotal8 { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal TotalDescuento { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public decimal PorcentajeIvaGeneral { get; set; }

        /// <summary>
        /// Ten name/value pairs: NombreInformacionAdicional_N is the label for
        /// InformacionAdicional_N with the same N.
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
        public string InformacionAdicional_1 { get; set; }
        public string InformacionAdicional_2 { get; set; }
        public string InformacionAdicional_3 { get; set; }
        public string InformacionAdicional_4 { get; set; }
        public string InformacionAdicional_5 { get; set; }
        public string InformacionAdicional_6 { get; set; }
        public string InformacionAdicional_7 { get; set; }
        public string InformacionAdicional_8 { get; set; }
        public string InformacionAdicional_9 { get; set; }
        public string InformacionAdicional_10 { get; set; }

        // Resultado de crear o editar.
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }

        // Datos de las listas.
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocAnulado { get; set; }
        public bool? DocCobrado { get; set; }
        public bool? EsOrdenFacturacionCargada { get; set; }
        /// <summary>
        /// A string, unlike the decimal PorcentajeIvaGeneral.
        /// </summary>
        public string PorcentajeIVA { get; set; }
        public string RUC { get; set; }
        public string NombrePersona { get; set; }
        public string NombreEmpresa { get; set; }
        public string NombreEmpresaReceptora { get; set; }
        public string TipoDocumento { get; set; }
        public string NombreFormaPago { get; set; }
        public List<ErroresDocumentos> ErroresDocumentos { get; set; }
    }

    /// <summary>Una línea de la factura. Descuento es el porcentaje; ValorDescuento, su valor.</summary>
    public class ItemDocumentCabeceraModel
    {
        public long IdDocumentoDetalle { get; set; }
        public long IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public List<ProductoModel> Productos { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public bool? PrecioManual { get; set; }
        public bool TienePrecioManual { get; set; }
        public decimal Descuento { get; set; }
        public decimal ValorDescuento { get; set; }
        public decimal Subtotal { get; set; }
        public decimal PorcentajeIva { get; set; }
        public string NombreImpuesto { get; set; }
        public decimal Ivatotal { get; set; }
        public decimal Total { get; set; }
    }

    public class ProductoModel
    {
        public long IdProducto { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public decimal Precio { get; set; }
        public bool? PrecioManual { get; set; }
        public long IdImpuesto { get; set; }
        public string NombreImpuesto { get; set; }
        public decimal Tarifa { get; set; }
    }

    /// <summary>Lo que la página manda para calcular una línea: producto, cantidad, precio y porcentaje de descuento.</summary>
    public class DocumentoElectronicoSubtotalesPeticion
    {
        public long IdProducto { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public decimal Descuento { get; set; }
    }

    public class DocumentoElectronicoSubtotalesRespuesta
    {
        /// <summary>
        /// There is no constructor here, so Exitoso starts false, unlike DocumentoElectronicoModel.
        /// </summary>
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public decimal Subtotal { get; set; }
        public decimal ValorDescuento { get; set; }
        public decimal PorcentajeIva { get; set; }
        public decimal Iva { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>Totales del documento: base e IVA de cada tarifa, con los nombres de las columnas de DocumentoCabecera.</summary>
    public class DocumentoElectronicoTotalesRespuesta
    {
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevSubtotal5 { get; set; }
        public decimal ComprobantevSubtotal8 { get; set; }
        public decimal ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevSubtotalExcento { get; set; }
        public decimal ComprobantevIvatotal12 { get; set; }
        public decimal ComprobantevIvatotal5 { get; set; }
        public decimal ComprobantevIvatotal8 { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        /// <summary>
        /// Named ComprobantevDescuentoTotal here but TotalDescuento in DocumentoElectronicoModel,
        /// so copying between the two has to go by meaning, not by name.
        /// </summary>
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public decimal PorcentajeIvaGeneral { get; set; }
    }

    public class RegistroPersonaRespuestaModel
    {
        /// <summary>
        /// Exitoso defaults to false, since no constructor sets it.
        /// </summary>
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public long IdPersona { get; set; }
        public string RazonSocial { get; set; }
    }

    /// <summary>Un motivo por el que el documento no puede enviarse al SRI.</summary>
    public class ErroresDocumentos
    {
        public string Campo { get; set; }
        public string Mensaje { get; set; }
    }

    public class DocumentosElectronicosConteoPorGrupoModel
    {
        public int NumDocsEmitidos { get; set; }
        public int NumDocsNoEnviados { get; set; }
        public int NumDocsAnulados { get; set; }
        public int NumDocsCobrados { get; set; }
        public int NumDocsErrores { get; set; }
        public int NumOrdenesCaducadas { get; set; }
    }

    /// <summary>Las facturas que salieron de órdenes de facturación.</summary>
    public class ListarDocumentosViewModel
    {
        /// <summary>
        /// Starts with an empty list, so an empty result serializes as an empty array rather than
        /// null.
        /// </summary>
        public ListarDocumentosViewModel() { Documentos = new List<DocumentoElectronicoModel>(); }
        public List<DocumentoElectronicoModel> Documentos { get; set; }
    }

    /// <summary>Una proforma (cotización): el formulario, la revisión, la lista y la copia en una factura. Descuento de las líneas en porcentaje.</summary>
    public class CotizacionModel
    {
        /// <summary>
        /// Like the invoice, a quotation starts with no lines and with Exitoso true.
        /// </summary>
        public CotizacionModel() { Items = new List<ItemCotizacionCabeceraModel>(); Exitoso = true; }
        public long IdProformaCabecera { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdTipoDocumento { get; set; }
        public string NombreTipoDocumento { get; set; }
        public string Secuencial { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public long? DiasCredito { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public int NumeroDecimales { get; set; }
        public string Descripcion { get; set; }
        public string CodVendedor { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdFormaPago { get; set; }
        public string NombreFormaPago { get; set; }
        public long IdPersona { get; set; }
        public string NombrePersona { get; set; }
        public List<ItemCotizacionCabeceraModel> Items { get; set; }
        /// <summary>
        /// The quotation has the three Tiene flags, but only the 0 % base, the nullable
        /// general-rate base and a single VAT total. There are no ComprobantevSubtotal5 or
        /// ComprobantevSubtotal8 fields as on the invoice.
        /// </summary>
        public bool TieneComprobantevSubtotalIva14 { get; set; }
        public bool TieneComprobantevSubtotalIva5 { get; set; }
        public bool TieneComprobantevSubtotalIva8 { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal TotalDescuento { get; set; }
        public decimal ComprobantevTotal { get; set; }

        // Resultado de crear o editar.
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>
    /// Compared with the invoice line, this has no IdDocumentoDetalle, Subtotal, PorcentajeIva or
    /// NombreImpuesto.
    /// </summary>
    public class ItemCotizacionCabeceraModel
    {
        public List<ProductoModel> Productos { get; set; }
        public long IdProducto { get; set; }
        public string NombreProducto { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public bool? PrecioManual { get; set; }
        public bool TienePrecioManual { get; set; }
        public decimal Descuento { get; set; }
        public decimal ValorDescuento { get; set; }
        public decimal Ivatotal { get; set; }
        public decimal Total { get; set; }
    }
}
