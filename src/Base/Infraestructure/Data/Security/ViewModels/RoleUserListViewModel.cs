/*
 * A role and the users holding it, shaped for a list view. The role carries its name, lock flag
 * and description, and each item carries the user's login, contact and registration date. The
 * constructor gives an empty user list, so a role without users still renders.
 */
using System;
using System.Collections.Generic;

namespace Base.Infraestructure.Data.Security.ViewModels
{
    public class RoleUserListViewModel
    {
        public RoleUserListViewModel()
        {
            Usuarios = new List<RoleUserListItemViewModel>();
        }

        public long Id { get; set; }
        public string Nombre { get; set; }
        public bool Bloqueado { get; set; }
        public string Descripcion { get; set; }
        public List<RoleUserListItemViewModel> Usuarios { get; set; }
    }

    public class RoleUserListItemViewModel
    {
        public long Id { get; set; }
        public string Usuario { get; set; }
        public string Celular { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
        public DateTime FechaRegistro { get; set; }
    }
}
