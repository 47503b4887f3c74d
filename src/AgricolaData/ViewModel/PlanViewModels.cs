/*
 * View models for plan screens. MiPlanViewModel shows the current plan's dates, both as DateTime
 * and as preformatted strings, its remaining documents and an unlimited flag, next to a catalog of
 * plans that its constructor starts as an empty list. TipoPlanViewModel combines a customer's
 * contact data with plan fields, and ListUsuariosEmpresariales lists company users with a flag for
 * creating more.
 */
using System;
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class MiPlanViewModel
    {
        public MiPlanViewModel()
        {
            CatalogoPlanes = new List<TipoPlanViewModel>();
        }

        public DateTime FechaInicialPlan { get; set; }
        public DateTime FechaFinPlan { get; set; }
        /// <summary>
        /// The string copies are filled separately; nothing here keeps them in step with the
        /// DateTime values.
        /// </summary>
        public string FechaInicialPlanString { get; set; }
        public string FechaFinPlanString { get; set; }
        public bool EsIlimitado { get; set; }
        public int CantDocumentosDisponibles { get; set; }
        public List<TipoPlanViewModel> CatalogoPlanes { get; set; }
    }

    public class TipoPlanViewModel
    {
        public long IdUsuario { get; set; }
        public string Ruc { get; set; }
        public string RazonSocial { get; set; }
        public string NombreComercial { get; set; }
        public string Nombre { get; set; }
        public string Ciudad { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Movil { get; set; }
        public string Direccion { get; set; }
        public string ActividadEconomica { get; set; }
        public string TipoPlanContratado { get; set; }
        public string CodigoPlan { get; set; }
        public bool PlanEscogido { get; set; }
        /// <summary>
        /// A decimal, so the price keeps exact cents.
        /// </summary>
        public decimal ValorAnual { get; set; }
        public int VigenciaPlan { get; set; }
        public int CantUsuariosPlan { get; set; }
        public int CantidadDocumentosContratados { get; set; }
        public int CantidadDocumentosDisponibles { get; set; }
    }

    public class ListUsuariosEmpresariales
    {
        public bool CrearUsuarios { get; set; }
        /// <summary>
        /// Users is not initialized and stays null until assigned.
        /// </summary>
        public List<UserEmpresarial> Users { get; set; }
    }

    public class UserEmpresarial
    {
        public long IdUsuario { get; set; }
        public string Usuario { get; set; }
        public string Identificacion { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
        public string Celular { get; set; }
        public string Correo { get; set; }
        /// <summary>
        /// A string, unlike the DateTime dates in MiPlanViewModel.
        /// </summary>
        public string FechaRegistro { get; set; }
    }
}
