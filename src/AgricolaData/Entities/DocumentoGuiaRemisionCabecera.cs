/*
 * Header of a remission guide. It holds the issuing company, the recipient person, an optional
 * destination establishment and carrier, the plate, departure and arrival points, route, transport
 * dates and the sequence of the related voucher.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class DocumentoGuiaRemisionCabecera : CrudAuditoria
    {
        [Key]
        public long IdDocumentoaGuiRemisionCabecera { get; set; }
        public string ClaveAccesoXML { get; set; }
        public bool? DocAutorizado { get; set; }
        /// <summary>
        /// Both transport dates are nullable, so a guide can be saved without them.
        /// </summary>
        public DateTime? FechaFinTransporte { get; set; }
        public DateTime? FechaInicioTransporte { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdEstablecimientoDestino { get; set; }
        public long IdPersona { get; set; }
        public long? IdTransportista { get; set; }
        public string Placa { get; set; }
        public string PuntoLlegada { get; set; }
        public string PuntoPartida { get; set; }
        public string Ruta { get; set; }
        public string Secuencial { get; set; }
        public string SecuencialComprobanteRelacionado { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Persona Persona { get; set; }
    }
}
