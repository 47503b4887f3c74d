/*
 * View models for a company's profile and for renewing its plan. PerfilUsuarioViewModel binds the
 * edit form: data-annotation attributes give the labels and validate the RUC, and ArchivoLogo
 * receives the uploaded logo next to the stored logo fields. PerfilUsuarioRenovarPlanViewModel
 * repeats part of the company data and adds the current plan as text and the chosen new plan. The
 * other two classes are small holders.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Efacturity.Models.General.ConfiguracionUsuarioViewModels
{
    /// <summary>Los datos de una empresa: los de Empresa y los de la persona de su dueño.</summary>
    public class PerfilUsuarioViewModel
    {
        public long IdUsuario { get; set; }
        public long IdEmpresa { get; set; }
        /// <summary>
        /// The field is required, and the pattern accepts exactly 13 digits: "1234567890123"
        /// passes, while a 12-digit value or one containing a letter fails with the message.
        /// </summary>
        [Required, RegularExpression(@"^\d{13}$", ErrorMessage = "El RUC tiene 13 dígitos.")]
        public string Ruc { get; set; }
        [Display(Name = "Razón social")]
        public string RazonSocial { get; set; }
        [Display(Name = "Nombre comercial")]
        public string NombreComercial { get; set; }
        public string Ciudad { get; set; }
        public string Movil { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        [Display(Name = "Dirección")]
        public string DireccionDomiciaria { get; set; }
        [Display(Name = "Tipo de persona")]
        public long IdTipoPersona { get; set; }
        [Display(Name = "Actividad económica")]
        public long IdActividadEconomica { get; set; }
        /// <summary>
        /// ActividadEconomica is the text that goes with IdActividadEconomica; nothing here keeps
        /// the two in step.
        /// </summary>
        public string ActividadEconomica { get; set; }
        [Display(Name = "Tipo de exportador")]
        public long IdTipoExportador { get; set; }
        /// <summary>
        /// EsContribuyenteEspecial and its resolution string carry no attribute that links them, so
        /// the flag can be true while the resolution is empty.
        /// </summary>
        [Display(Name = "Contribuyente especial")]
        public bool EsContribuyenteEspecial { get; set; }
        [Display(Name = "Resolución de contribuyente especial")]
        public string ResolucionContribuyenteEspecial { get; set; }
        [Display(Name = "Régimen RIMPE")]
        public bool EsContribuyenteRimpe { get; set; }
        [Display(Name = "Tipo de contribuyente RIMPE")]
        public long IdTipoContribuyenteRimpe { get; set; }
        [Display(Name = "Régimen general")]
        public bool EsContribuyenteGeneral { get; set; }
        [Display(Name = "Régimen simplificado de sociedades")]
        public bool EsContribuyenteSimplificadoSociedades { get; set; }
        [Display(Name = "Obligado a llevar contabilidad")]
        public bool ObligadollevarContabilidad { get; set; }
        /// <summary>
        /// AgenteRetencíon pairs with NumerodeResolucion, with no validation tying them together.
        /// </summary>
        [Display(Name = "Agente de retención")]
        public bool AgenteRetencíon { get; set; }
        [Display(Name = "Resolución de agente de retención")]
        public string NumerodeResolucion { get; set; }
        /// <summary>
        /// NumDecimales is nullable and stays null when no value is posted.
        /// </summary>
        [Display(Name = "Decimales")]
        public int? NumDecimales { get; set; }
        [Display(Name = "Plan")]
        public long IdTipoPlan { get; set; }
        /// <summary>
        /// LogoEmpresa, NombreImagen and RutaImagen describe the stored logo; ArchivoLogo is bound
        /// from a file input in a multipart post and is null when no file is sent.
        /// </summary>
        public string LogoEmpresa { get; set; }
        public string NombreImagen { get; set; }
        public string RutaImagen { get; set; }
        [Display(Name = "Logo")]
        public HttpPostedFileBase ArchivoLogo { get; set; }
    }

    /// <summary>Los datos de una empresa y el plan que se le renueva.</summary>
    public class PerfilUsuarioRenovarPlanViewModel
    {
        public long IdEmpresa { get; set; }
        public string Ruc { get; set; }
        [Display(Name = "Razón social")]
        public string RazonSocial { get; set; }
        public long IdTipoPersona { get; set; }
        public long IdActividadEconomica { get; set; }
        public long IdTipoExportador { get; set; }
        public long IdTipoContribuyenteRimpe { get; set; }
        public int? NumDecimales { get; set; }
        [Display(Name = "Plan actual")]
        public string PlanActual { get; set; }
        [Display(Name = "Vence")]
        public string FechaFinalPlan { get; set; }
        [Display(Name = "Plan nuevo")]
        public long IdTipoPlan { get; set; }
    }

    public class ItemUsuarioPerfilViewModel
    {
    }

    public class Cat_UsuariosViewModel
    {
        public long IdUsuario { get; set; }
        /// <summary>
        /// FechaUltimoCambioClave is a non-nullable DateTime and reads DateTime.MinValue until it
        /// is set.
        /// </summary>
        public System.DateTime FechaUltimoCambioClave { get; set; }
    }
}
