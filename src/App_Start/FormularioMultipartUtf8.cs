using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Mvc;

namespace ZalviDex
{
    /// <summary>
    /// Mono lee como Latin-1 los nombres de los campos de un formulario multipart (los navegadores los mandan en UTF-8):
    /// "AgenteRetencíon" llega como "AgenteRetencÃ­on". Esta fuente de valores da esos campos con su nombre en UTF-8.
    /// </summary>
    public class FormularioMultipartUtf8 : ValueProviderFactory
    {
        private static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");

        public override IValueProvider GetValueProvider(ControllerContext controllerContext)
        {
            var request = controllerContext.HttpContext.Request;
            if (request.ContentType == null || !request.ContentType.StartsWith("multipart/form-data")) return null;
            var campos = new NameValueCollection();
            foreach (var nombre in request.Form.AllKeys.Where(k => k != null && k.Any(c => c > 127 && c < 256)))
            {
                var utf8 = Encoding.UTF8.GetString(latin1.GetBytes(nombre));
                foreach (var valor in request.Form.GetValues(nombre)) campos.Add(utf8, valor);
            }
            return campos.Count == 0 ? null : new NameValueCollectionValueProvider(campos, CultureInfo.CurrentCulture);
        }
    }
}
