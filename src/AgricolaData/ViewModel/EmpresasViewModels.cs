/*
 * View models for companies, establishments and points of sale, each a list wrapper around item
 * classes. The items flatten the ids and names of their parent company, person and establishment,
 * so a view can show them without further lookups. The establishment item also carries an uploaded
 * logo file next to its stored path.
 */
using System.Collections.Generic;
using System.Web;

namespace AgricolaData.ViewModel
{
    public class ListarEmpresaViewModel
    {
        public List<ItemEmpresaViewModel> Empresas { get; set; }
    }

    public class ItemEmpresaViewModel
    {
        public long IdEmpresa { get; set; }
        public string AmbienteSRI { get; set; }
    }

    /// <summary>
    /// Like the other wrappers here, its list is not initialized and starts null.
    /// </summary>
    public class ListarEstablecimientoViewModel
    {
        public List<ItemEstablecimientoViewModel> Establecimiento { get; set; }
    }

    public class ItemEstablecimientoViewModel
    {
        public long IdEstablecimiento { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string Direccion { get; set; }
        public long? IdEmpresa { get; set; }
        public string NombreEmpresa { get; set; }
        public string Ruc { get; set; }
        public string RazonSocial { get; set; }
        public long? IdPersona { get; set; }
        public string NombrePersona { get; set; }
        public string NombreUsuario { get; set; }
        public string RutaLogo { get; set; }
        /// <summary>
        /// ScriptIgnore keeps the posted file out of JavaScriptSerializer output, so turning the
        /// item into JSON does not try to serialize the uploaded stream; only RutaLogo goes out.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public HttpPostedFileBase ArchivoLogo { get; set; }
    }

    public class ListarPuntoVentaViewModel
    {
        public List<ItemPuntoVentaViewModel> PuntosVenta { get; set; }
    }

    public class ItemPuntoVentaViewModel
    {
        public long IdPuntoVenta { get; set; }
        public string CodigoPv { get; set; }
        public string NombrePv { get; set; }
        /// <summary>
        /// Non-nullable here, unlike the nullable company and person ids beside it.
        /// </summary>
        public long IdEstablecimiento { get; set; }
        public string CodigoEstablecimiento { get; set; }
        public string NombreEstablecimiento { get; set; }
        public long? IdEmpresa { get; set; }
        public string NombreEmpresa { get; set; }
        public long? IdPersona { get; set; }
        public string NombrePersona { get; set; }
        public string Ruc { get; set; }
        public string RazonSocial { get; set; }
    }
}
