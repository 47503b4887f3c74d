/*
 * Flat snapshot of a company's plan: contracted and remaining documents, the unlimited flag, the
 * start and end dates, and whether the plan is active or expired.
 */
using System;

namespace AgricolaData.ViewModel
{
    public class ConteoDocumentosUsuarios
    {
        public long IdEmpresa { get; set; }
        public int CantidadDocumentosContratados { get; set; }
        public int CantidadDocumentosDisponibles { get; set; }
        public bool EsPlanIlimitado { get; set; }
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFinal { get; set; }
        public bool PlanActivo { get; set; }
        public bool PlanCaducado { get; set; }
    }
}
