/*
 * A company list for a user with an optional date range. The constructor starts Empresas empty, so
 * a view can iterate it without a null check.
 */
using System;
using System.Collections.Generic;

namespace Efacturity.Models.General.ConfiguracionUsuarioViewModels
{
    public class ListarUsuarioEmpresaViewModel
    {
        public ListarUsuarioEmpresaViewModel()
        {
            Empresas = new List<ItemUsuarioEmpresaViewModel>();
        }

        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public List<ItemUsuarioEmpresaViewModel> Empresas { get; set; }
    }

    public class ItemUsuarioEmpresaViewModel
    {
        public long IdUsuario { get; set; }
        public long IdEmpresa { get; set; }
        public string Ruc { get; set; }
        public string RazonSocial { get; set; }
        public string Correo { get; set; }
        /// <summary>
        /// FechaRegistro and FechaFinalPlan are nullable and may be null, while Plan is kept as
        /// display text.
        /// </summary>
        public DateTime? FechaRegistro { get; set; }
        public string Plan { get; set; }
        public DateTime? FechaFinalPlan { get; set; }
    }
}
