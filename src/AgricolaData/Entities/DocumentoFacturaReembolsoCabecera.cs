/*
 * Header of a reimbursement invoice. It holds the issuing company, receiver id, establishment,
 * point of sale, payment form, person, sequence, credit days, stage flags and a signed-file path.
 * DocumentoFacturaReembolsoComprobante rows reference it by IdDocumentoFacturaReembolsoCabecera,
 * and TbrutasXml has a column of the same name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoFacturaReembolsoCabecera : CrudAuditoria
    {
        [Key]
        public long IdDocumentoFacturaReembolsoCabecera { get; set; }
        public string ClaveAccesoXML { get; set; }
        public long? DiasCredito { get; set; }
        public bool? DocAnulado { get; set; }
        public bool? DocAutorizado { get; set; }
        public bool? DocEnviar { get; set; }
        public bool? DocFirmado { get; set; }
        public bool? EsOrdenFacturacionCargada { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public long? IdEmpresa { get; set; }
        /// <summary>
        /// IdEmpresaReceptora has no navigation here, unlike in DocumentoCabecera, so only the
        /// issuing Empresa can be loaded as an object.
        /// </summary>
        public long? IdEmpresaReceptora { get; set; }
        public long? IdEstablecimiento { get; set; }
        public long? IdFormaPago { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long IdTipoDocumento { get; set; }
        public long? IdUsuario { get; set; }
        public string Secuencial { get; set; }
        public string pathDocFirmado { get; set; }
        public long IdPersona { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Establecimiento Establecimiento { get; set; }
        public virtual FormaPago FormaPago { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
