/*
 * Data carriers for debit notes, with no logic beyond constructor defaults. NotaDebitoModel
 * carries one note through its form and back as the create or edit result, and its Exitoso and
 * Mensaje fields report how the operation went. NotaDebitoListaModel is one row of the list and
 * export. ListarNotasDebitoViewModel holds those rows together with the filters, per-state
 * counters and export format of the list page.
 */
using System;
using System.Collections.Generic;
using Efacturity.Models;

namespace Efacturity.Models.DocumentosElectronicosNotaDebito
{
    /// <summary>
    /// Una nota de débito (cabecera con un motivo y su valor, el IVA del impuesto escogido y la factura que modifica)
    /// en los formularios y en las respuestas de crear o editar.
    /// </summary>
    public class NotaDebitoModel
    {
        /// <summary>
        /// Exitoso starts true, so a model built without touching it reports success; a failure has
        /// to set it to false and fill Mensaje.
        /// </summary>
        public NotaDebitoModel() { Exitoso = true; }

        /// <summary>
        /// IdNotaDebitoCabecera and IdPersona are plain long and default to 0 when a form does not
        /// post them, while the nullable ids below stay null.
        /// </summary>
        public long IdNotaDebitoCabecera { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdPersona { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdImpuesto { get; set; }
        public long? IdFormaPago { get; set; }
        /// <summary>
        /// NumeroDecimales is a plain int and defaults to 0.
        /// </summary>
        public int NumeroDecimales { get; set; }
        public decimal? PorcentajeDescuento { get; set; }
        public DateTime FechaEmision { get; set; }
        public string Secuencial { get; set; }
        public string ClaveAccesoXML { get; set; }
        /// <summary>La razón del débito (el motivo del XML).</summary>
        public string Descripcion { get; set; }
        /// <summary>El valor del motivo, sin impuestos.</summary>
        public decimal ValorMotivo { get; set; }
        public string Info2Email { get; set; }

        /// <summary>
        /// The DocumentoModifica fields describe the invoice this note modifies; its date and value
        /// are nullable and stay null unless they are filled.
        /// </summary>
        public string DocumentoModificaSecuencial { get; set; }
        public DateTime? DocumentoModificaFechaAutorizacion { get; set; }
        public string DocumentoModificaRazonModificacion { get; set; }
        public decimal? DocumentoModificaValorModificacion { get; set; }

        /// <summary>
        /// The totals are plain fields that nothing in this class computes or keeps in step with
        /// ValorMotivo.
        /// </summary>
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal ComprobantevSubtotal12 { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevTotal { get; set; }

        /// <summary>
        /// These nullable flags have three states: null when not set, then true or false.
        /// </summary>
        public bool? DocFirmado { get; set; }
        public bool? DocAutorizado { get; set; }
        public string pathDocFirmado { get; set; }
        public string NombrePersona { get; set; }
        public string NombreImpuesto { get; set; }

        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>Una nota de débito en la lista y en su exportación.</summary>
    public class NotaDebitoListaModel
    {
        /// <summary>
        /// Items starts empty so callers can Add the single motivo line without a null check;
        /// assigning the setter can still replace it with null.
        /// </summary>
        public NotaDebitoListaModel() { Items = new List<ItemDocumentCabeceraModel>(); }

        public long IdNotaDebitoCabecera { get; set; }
        public string Secuencial { get; set; }
        public string ClaveAccesoXML { get; set; }
        public string NombrePersona { get; set; }
        public string CorreoPersona { get; set; }
        public DateTime FechaEmision { get; set; }
        public string DocumentoModificaSecuencial { get; set; }
        /// <summary>El motivo, como única línea (NombreProducto es la razón).</summary>
        public List<ItemDocumentCabeceraModel> Items { get; set; }
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocAnulado { get; set; }
        public string pathDocFirmado { get; set; }
    }

    public class ListarNotasDebitoViewModel
    {
        /// <summary>
        /// DocumentoElectronicos starts empty, so a page with no results can still iterate the
        /// list.
        /// </summary>
        public ListarNotasDebitoViewModel() { DocumentoElectronicos = new List<NotaDebitoListaModel>(); }

        public List<NotaDebitoListaModel> DocumentoElectronicos { get; set; }
        /// <summary>
        /// Both filter dates are nullable, and null means that end of the range is not set.
        /// </summary>
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public long? IdTipoDocumento { get; set; }
        public long? IdPersona { get; set; }
        /// <summary>
        /// The counters are plain ints that start at 0 until something fills them.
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
        public string TipoSeleccionTab { get; set; }
        /// <summary>PDF o EXCEL, al exportar.</summary>
        public string ExtensionDoc { get; set; }
        public string CodigoOrdenFacturacion { get; set; }
    }
}
