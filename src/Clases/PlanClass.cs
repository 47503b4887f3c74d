using AgricolaData.ViewModel;
using MelroraData;
using System;
using System.Linq;

namespace ZalviDex.Clases
{
    /// <summary>El plan de una empresa y los documentos que le quedan.</summary>
    public class PlanClass
    {
        private Context _context = new Context();

        /// <summary>El plan activo de la empresa con sus documentos disponibles; null si no tiene plan.</summary>
        public PlanDocumentosDisponibles DocumentosDisponiblesXEmpresa(long IdEmpresa)
        {
            // A default FechaInicio is the only sign that the company has no plan.
            var conteo = new ConteoDocumentosClass().ConteoDocumentosAutorizados(IdEmpresa, TipoDocumentoPlan.DOCUMENTO);
            if (conteo.FechaInicio == default(DateTime)) return null;
            return new PlanDocumentosDisponibles
            {
                FechaInicioPlan = conteo.FechaInicio,
                FechaFinalPlan = conteo.FechaFinal,
                EsPlanIlimitado = conteo.EsPlanIlimitado,
                CantidadDocumentosDisponibles = Math.Max(conteo.CantidadDocumentosDisponibles, 0),
            };
        }

        /// <summary>Los documentos que la empresa no usó de su plan anterior.</summary>
        public int DocumentosDisponiblesPlanAnterior(long IdEmpresa)
        {
            // The most recent inactive plan is the one with the highest id. A plan that was
            // overused gives 0.
            var anterior = _context.PlanesxUsuarios.Where(c => !c.Activo && c.IdEmpresa == IdEmpresa).OrderByDescending(c => c.IdPlanesxUsuarios).FirstOrDefault();
            return anterior == null ? 0 : Math.Max(anterior.TipoPlanes.CantidaDocumentosContratados - anterior.CantidadDocumentosEmitidos, 0);
        }
    }

    public class PlanDocumentosDisponibles
    {
        public DateTime FechaInicioPlan { get; set; }
        public DateTime FechaFinalPlan { get; set; }
        public bool EsPlanIlimitado { get; set; }
        public int CantidadDocumentosDisponibles { get; set; }
    }
}
