/*
 * Form models for user administration, a company's self-registration, password resets and login.
 * They are validated by data-annotation attributes that MVC checks during binding and reports
 * through ModelState.
 */
using System.ComponentModel.DataAnnotations;

namespace Base.Infraestructure.Data.Security.ViewModels
{
    public class RegisterNewUserViewModel
    {
        public long Id { get; set; }
        public long IdEmpresa { get; set; }
        public string Rol { get; set; }
        public bool RolSeleccionado { get; set; }
        [Display(Name = "Rol")]
        public long IdRol { get; set; }
        [Required]
        public string Usuario { get; set; }
        [Required]
        public string Nombres { get; set; }
        [Required]
        public string Apellidos { get; set; }
        [Required, Display(Name = "Identificación")]
        public string Identificacion { get; set; }
        [Required]
        public string Celular { get; set; }
        [Required, EmailAddress, Display(Name = "Correo")]
        public string Email { get; set; }
        /// <summary>
        /// No [Required], so validation passes with an empty password; the code creating the user
        /// decides what that means.
        /// </summary>
        [DataType(DataType.Password), Display(Name = "Contraseña")]
        public string Contrasena { get; set; }
        [Display(Name = "Establecimiento")]
        public long? IdEstablecimiento { get; set; }
    }

    public class EditUserViewModel
    {
        public long Id { get; set; }
        [Required]
        public string Usuario { get; set; }
        [Required]
        public string Nombres { get; set; }
        [Required]
        public string Apellidos { get; set; }
        /// <summary>
        /// Identificacion and Celular are optional when editing, though registration requires them.
        /// </summary>
        [Display(Name = "Identificación")]
        public string Identificacion { get; set; }
        public string Celular { get; set; }
        [EmailAddress, Display(Name = "Correo")]
        public string Email { get; set; }
        public long IdEmpresa { get; set; }
        [Display(Name = "Rol")]
        public long IdRol { get; set; }
    }

    /// <summary>Registro de una empresa por sí misma: su RUC es su usuario y su primera contraseña.</summary>
    public class UsuarioExternoViewModel
    {
        /// <summary>
        /// Exactly 13 digits, anchored at both ends: "1234567890123" passes, while a 12-digit value
        /// or one containing a dash fails.
        /// </summary>
        [Required, RegularExpression(@"^\d{13}$", ErrorMessage = "El RUC tiene 13 dígitos.")]
        public string Ruc { get; set; }
        [Required, Display(Name = "Nombre comercial")]
        public string NombreComercial { get; set; }
        [Required, Display(Name = "Celular")]
        public string Movil { get; set; }
        [Required, EmailAddress]
        public string Correo { get; set; }
        /// <summary>
        /// No validation attributes: it binds from the form when present and stays null otherwise.
        /// </summary>
        public string Usuario { get; set; }
    }

    public class ManualPasswordResetViewModel
    {
        public long Id { get; set; }
        public string Usuario { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// MinLength(6) counts characters: "abc12" fails and "abc123" passes; no other strength
        /// rule is checked here.
        /// </summary>
        [Required, MinLength(6), DataType(DataType.Password), Display(Name = "Contraseña nueva")]
        public string Contrasena { get; set; }
    }

    /// <summary>La clave del portal del SRI de la empresa.</summary>
    public class ManualPasswordResetViewModelSRI
    {
        public long Id { get; set; }
        public string Usuario { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Only Required is checked: no minimum length, unlike the account password reset.
        /// </summary>
        [Required, Display(Name = "Clave del portal SRI")]
        public string Contrasena { get; set; }
    }

    public class LoginViewModel
    {
        /// <summary>
        /// Both fields are required; the login action trims Usuario before the lookup but passes
        /// Contrasena exactly as typed.
        /// </summary>
        [Required]
        public string Usuario { get; set; }
        [Required, DataType(DataType.Password), Display(Name = "Contraseña")]
        public string Contrasena { get; set; }
    }
}
