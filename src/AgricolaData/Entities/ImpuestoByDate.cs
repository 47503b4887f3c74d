/*
 * Pairs a required Impuesto with a FechaInicio start date, so one tax can have several dated rows.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class ImpuestoByDate : CrudAuditoria
    {
        [Key]
        public long IdImpuestoByDate { get; set; }
        public DateTime FechaInicio { get; set; }
        public long IdImpuesto { get; set; }
        public virtual Impuesto Impuesto { get; set; }
    }
}
