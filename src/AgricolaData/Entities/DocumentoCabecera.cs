/*
 * Persisted header of an issued electronic document. It holds the totals, the issuing and
 * receiving company, establishment, point of sale, payment form, regime, person and document type.
 * For each processing stage it keeps a nullable flag: XML generated, signed, authorized, RIDE,
 * sent, voided and collected. Most stages also have a matching error message, and signing,
 * authorization and RIDE have a file path. Detail lines point back here through
 * DocumentoDetalle.IdDocumentoCabecera.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgricolaData.Entities
{
    public class DocumentoCabecera : CrudAuditoria
    {
        [Key]
        public long IdDocumentoCabecera { get; set; }
        public string ClaveAccesoXML { get; set; }
        public string ComprobanteModifica { get; set; }
        /// <summary>
        /// Some totals are non-nullable decimals that default to 0. The other subtotal buckets are
        /// nullable, so an unset bucket stays null rather than 0.
        /// </summary>
        public decimal ComprobantevDescuentoTotal { get; set; }
        public decimal ComprobantevIvatotal { get; set; }
        public decimal? ComprobantevIvatotalIva8 { get; set; }
        public decimal? ComprobantevSubSinImpuesto { get; set; }
        public decimal ComprobantevSubtotal { get; set; }
        public decimal ComprobantevSubtotal0 { get; set; }
        public decimal? ComprobantevSubtotal12 { get; set; }
        public decimal? ComprobantevSubtotalExcento { get; set; }
        public decimal? ComprobantevSubtotalIva8 { get; set; }
        public decimal? ComprobantevSubtotalNoIva { get; set; }
        public decimal ComprobantevTotal { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// DiasCredito and FechaVencimiento are stored separately, and this class does not derive
        /// one from the other.
        /// </summary>
        public long? DiasCredito { get; set; }
        public string DireccionMatriz { get; set; }
        /// <summary>
        /// Every Doc* flag is a nullable bool with three states: null, false and true. A filter on
        /// == true skips null rows as well as false ones.
        /// </summary>
        public bool? DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        /// <summary>La factura se cobró (se marca desde el listado de documentos electrónicos).</summary>
        public bool? DocCobrado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? DocRide { get; set; }
        public bool? DocXmlGenerado { get; set; }
        public bool? EsOrdenFacturacionCargada { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEmpresaReceptora { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdImpuestoOrdenFacturacion { get; set; }
        /// <summary>
        /// IdPersona and IdTipoDocumento are non-nullable, so every header must name a person and a
        /// document type.
        /// </summary>
        public long IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdRegimen { get; set; }
        public long IdTipoDocumento { get; set; }
        public long? IdTipoDocumentoModificado { get; set; }
        public long? IdUsuario { get; set; }
        public string Info1Direccion { get; set; }
        public string Info2Email { get; set; }
        /// <summary>
        /// Each MensajeError* string pairs with one Doc* stage flag and holds that stage's failure
        /// text.
        /// </summary>
        public string MensajeErrorDocAutorizado { get; set; }
        public string MensajeErrorDocRide { get; set; }
        public string MensajeErrorDocXmlGenerado { get; set; }
        public string MensajeErrorocFirmado { get; set; }
        public string RazonModificacion { get; set; }
        public string Secuencial { get; set; }
        public string pathDocAutorizado { get; set; }
        public string pathDocFirmado { get; set; }
        public string pathDocRide { get; set; }
        /// <summary>
        /// Two navigations target Empresa, so each ForeignKey attribute binds its own column:
        /// IdEmpresa for Empresa and IdEmpresaReceptora for EmpresaReceptora. Without these
        /// attributes Entity Framework could not tell which column backs which navigation.
        /// </summary>
        [ForeignKey("IdEmpresa")]
        public virtual Empresa Empresa { get; set; }
        [ForeignKey("IdEmpresaReceptora")]
        public virtual Empresa EmpresaReceptora { get; set; }
        /// <summary>
        /// These navigations are virtual, so Entity Framework can load them lazily when proxies are
        /// enabled. Otherwise they stay null unless they are included in the query.
        /// </summary>
        public virtual Establecimiento Establecimiento { get; set; }
        public virtual FormaPago FormaPago { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
