/*
 * Issuing company profile. It holds legal and trade names, RUC, two emails, address, SRI
 * environment and portal fields, regime, RIMPE and exporter type ids, accounting and
 * simplified-taxpayer flags, POS printing and decimal settings, and an image path.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Empresa : CrudAuditoria
    {
        [Key]
        public long IdEmpresa { get; set; }
        public string AmbienteSRI { get; set; }
        public string ClavePortalSRI { get; set; }
        public string Correo { get; set; }
        public string Correo2 { get; set; }
        public string Direccion { get; set; }
        public bool? EsContribuyenteSimplificadoSociedades { get; set; }
        public long? IdActividadEconomica { get; set; }
        public long? IdRegimen { get; set; }
        public long? IdTipoContribuyenteRimpe { get; set; }
        public long? IdTipoExportador { get; set; }
        public long? IdUsuario { get; set; }
        public bool? ImpresionPos { get; set; }
        public string NombreComercial { get; set; }
        /// <summary>
        /// NumDecimales is nullable, so readers need a fallback when no precision is stored.
        /// </summary>
        public int? NumDecimales { get; set; }
        public string NumeroResolucion { get; set; }
        public bool? ObligadoLlevarContabilidad { get; set; }
        public string RazonSocial { get; set; }
        public string Ruc { get; set; }
        public string RutaImagen { get; set; }
    }
}
