/*
 * Per-company electronic invoicing certificate settings. It holds a file location, a password
 * field, the issuer common name, and validity bounds kept both as nullable dates and as strings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class Tbdatosfacturacionelectronica : CrudAuditoria
    {
        [Key]
        public long Id { get; set; }
        public string CompanyIssuerCommonName { get; set; }
        public string Dfecontrasena { get; set; }
        public string Dfeubicacionarchivop12 { get; set; }
        /// <summary>
        /// FkEmpresa is a required plain id with no navigation property.
        /// </summary>
        public long FkEmpresa { get; set; }
        public long? IdUsuario { get; set; }
        public DateTime? ValidationFrom { get; set; }
        public string ValidationFromString { get; set; }
        public DateTime? ValidationTo { get; set; }
        public string ValidationToString { get; set; }
    }
}
