/*
 * Header of a retention document. It holds the issuing company, the retained person, a sequence, a
 * fiscal period, and the number, type and date of the document the retention applies to.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoCabeceraRetencion : CrudAuditoria
    {
        [Key]
        public long IdDocumentoCabeceraRetencion { get; set; }
        public string ClaveAccesoXML { get; set; }
        public bool? DocAutorizado { get; set; }
        public DateTime? FechaEmisionDocumentoObjetoRetencio { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimiento { get; set; }
        /// <summary>
        /// IdPersona is required, while the establishment and point of sale are optional.
        /// PeriodoFiscal is free text, not a date.
        /// </summary>
        public long IdPersona { get; set; }
        public long? IdPuntoVenta { get; set; }
        public long? IdTipoDocumentoObjetoRetencion { get; set; }
        public string NumSecuencialDocObjetoRetencion { get; set; }
        public string PeriodoFiscal { get; set; }
        public string Secuencial { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
