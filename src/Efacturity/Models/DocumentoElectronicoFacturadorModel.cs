using System;
using System.Collections.Generic;

namespace Efacturity.Models
{
    /// <summary>
    /// Una factura de reembolso: la factura (cabecera, líneas, totales) y los comprobantes de gasto que se reembolsan (Items2).
    /// IdTipoDocumentoObjetoRetencion, IdTipoIdentificacion e IdTipoTipoPersona son los valores escogidos para el comprobante que se agrega.
    /// </summary>
    public class DocumentoElectronicoFacturadorModel : DocumentoElectronicoModel
    {
        public DocumentoElectronicoFacturadorModel() { Items2 = new List<ItemDocumentoDetalleRetencionModel>(); }
        public long? IdTipoDocumentoObjetoRetencion { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long? IdTipoTipoPersona { get; set; }
        public List<ItemDocumentoDetalleRetencionModel> Items2 { get; set; }
    }

    /// <summary>Un comprobante reembolsado: del proveedor, con su base imponible y el IVA de la tarifa escogida (IdCodigoRetencion es el Id del impuesto).</summary>
    public class ItemDocumentoDetalleRetencionModel
    {
        public long? IdTipoDocumentoObjetoRetencion { get; set; }
        public string NombreTipoDocumento { get; set; }
        public long? IdTipoIdentificacion { get; set; }
        public long? IdTipoTipoPersona { get; set; }
        public string IdentificacionProveedor { get; set; }
        public string NumComprobante { get; set; }
        public string NumeroAutorizacion { get; set; }
        public DateTime FechaEmision { get; set; }
        public long IdCodigoRetencion { get; set; }
        public string CodigoRetencion { get; set; }
        public List<CodigoRetencionModel> Codigos { get; set; }
        public decimal BaseImponible { get; set; }
        public decimal ValorImpuesto { get; set; }
    }

    public class CodigoRetencionModel
    {
        public long IdCodigoRetencion { get; set; }
        public string Codigo { get; set; }
    }

    /// <summary>El IVA de un comprobante reembolsado: base imponible × tarifa / 100.</summary>
    public class PeticionPorcentajeCodigoModel
    {
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public string CalculoSiHayBase { get; set; }
        public decimal Porcentaje { get; set; }
    }

    /// <summary>El RIDE de la factura de reembolso: el de la factura y una fila por comprobante reembolsado (columnas que lee rptFacturaReembolso).</summary>
    public class ReporteFacturadorDocumentoElectronico : ReporteDocumentoElectronico
    {
        public List<ReporteDocumentoElectronicoDetalle> Comprobantes { get; set; } = new List<ReporteDocumentoElectronicoDetalle>();
    }
}
