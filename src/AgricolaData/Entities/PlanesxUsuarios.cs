/*
 * Plan assigned to a user within a company. It holds start and end dates, a validity count, a
 * value, the count of documents issued and a required TipoPlanes link.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgricolaData.Entities
{
    public class PlanesxUsuarios : CrudAuditoria
    {
        [Key]
        public long IdPlanesxUsuarios { get; set; }
        public int CantidadDocumentosEmitidos { get; set; }
        public DateTime FechaFinalPlan { get; set; }
        public DateTime FechaInicialPlan { get; set; }
        public long IdEmpresa { get; set; }
        public long IdTipoPlan { get; set; }
        public long IdUsuario { get; set; }
        public decimal Valor { get; set; }
        public int VigenciaPlan { get; set; }
        /// <summary>
        /// ForeignKey names IdTipoPlan because the navigation is called TipoPlanes and would not
        /// match it by name.
        /// </summary>
        [ForeignKey("IdTipoPlan")]
        public virtual TipoPlanes TipoPlanes { get; set; }
    }
}
