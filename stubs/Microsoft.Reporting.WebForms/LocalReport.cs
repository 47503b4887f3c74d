// Reemplaza Microsoft.Reporting.WebForms (ReportViewer de Microsoft, que no está en NuGet aquí): los miembros que
// llama el programa (LocalReport, ReportDataSource, ReportParameter, Warning, ReportViewerException). No es un motor
// de diseño: de la definición .rdlc toma sus conjuntos de datos y campos; "PDF" da un PDF sencillo (iTextSharp) con
// el nombre del informe, sus parámetros y una tabla por origen de datos; "EXCEL" da un libro .xlsx con las mismas filas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Reporting.WebForms
{
    public partial class LocalReport
    {
        private readonly List<ReportParameter> parametros = new List<ReportParameter>();

        public string ReportPath { get; set; }

        /// <summary>Como en el original: sin esto no se dibujan las imágenes externas (parámetros con la ruta o URI de una imagen).</summary>
        public bool EnableExternalImages { get; set; }

        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));
            foreach (var parametro in parameters)
            {
                if (parametro == null)
                    throw new ArgumentNullException(nameof(parameters), "La lista de parámetros tiene un elemento nulo.");
                parametros.RemoveAll(p => p.Nombre == parametro.Nombre);
                parametros.Add(parametro);
            }
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            var conjuntos = LeerDefinicion();
            var nombre = Path.GetFileNameWithoutExtension(ReportPath);
            var tablas = DataSources.Select(origen => new TablaInforme(origen,
                conjuntos.TryGetValue(origen.Nombre, out var campos) ? campos : null)).ToList();
            encoding = null;
            streams = new string[0];
            warnings = new Warning[0];
            switch ((format ?? "").ToUpperInvariant())
            {
                case "PDF":
                    mimeType = "application/pdf";
                    fileNameExtension = "pdf";
                    return EscribirPdf(nombre, tablas);
                case "EXCEL":
                case "EXCELOPENXML":
                    mimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    fileNameExtension = "xlsx";
                    return EscribirExcel(nombre, tablas);
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, "Formato de informe no admitido.");
            }
        }

        /// <summary>Los conjuntos de datos de la definición: nombre del conjunto → (nombre del campo, miembro de la fila).</summary>
        private Dictionary<string, List<KeyValuePair<string, string>>> LeerDefinicion()
        {
            if (string.IsNullOrEmpty(ReportPath) || !File.Exists(ReportPath))
                throw new ReportViewerException("No se especificó la definición del informe o no existe: '" + ReportPath + "'.",
                    new FileNotFoundException("No existe la definición del informe.", ReportPath));
            XDocument documento;
            try
            {
                documento = XDocument.Load(ReportPath);
            }
            catch (XmlException e)
            {
                throw new ReportViewerException("La definición del informe '" + ReportPath + "' no es un XML válido.", e);
            }
            if (documento.Root.Name.LocalName != "Report")
                throw new ReportViewerException("La definición del informe '" + ReportPath + "' no es un informe RDL.",
                    new InvalidDataException("El elemento raíz es " + documento.Root.Name.LocalName));
            return documento.Root.Descendants().Where(e => e.Name.LocalName == "DataSet").ToDictionary(
                conjunto => (string)conjunto.Attribute("Name"),
                conjunto => conjunto.Descendants().Where(e => e.Name.LocalName == "Field").Select(campo =>
                    new KeyValuePair<string, string>((string)campo.Attribute("Name"),
                        campo.Elements().FirstOrDefault(e => e.Name.LocalName == "DataField")?.Value
                            ?? (string)campo.Attribute("Name"))).ToList());
        }

        /// <summary>Un origen de datos puesto en columnas y filas: las columnas son los campos del conjunto de datos del
        /// mismo nombre en la definición o, si no lo hay, las columnas de las filas (DataRow) o sus propiedades.</summary>
        private sealed class TablaInforme
        {
            internal readonly string Nombre;
            internal readonly List<string> Columnas = new List<string>();
            internal readonly List<object[]> Filas = new List<object[]>();

            internal TablaInforme(ReportDataSource origen, List<KeyValuePair<string, string>> campos)
            {
                Nombre = origen.Nombre;
                var elementos = origen.Valor?.Cast<object>().ToList() ?? new List<object>();
                var primero = elementos.FirstOrDefault(e => e != null);
                if (campos == null)
                {
                    var miembros = primero is System.Data.DataRow fila
                        ? fila.Table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName)
                        : primero == null ? Enumerable.Empty<string>()
                        : System.ComponentModel.TypeDescriptor.GetProperties(primero).Cast<System.ComponentModel.PropertyDescriptor>().Select(p => p.Name);
                    campos = miembros.Select(m => new KeyValuePair<string, string>(m, m)).ToList();
                }
                Columnas.AddRange(campos.Select(c => c.Key));
                foreach (var elemento in elementos)
                    Filas.Add(campos.Select(c => Valor(elemento, c.Value)).ToArray());
            }

            private static object Valor(object elemento, string miembro)
            {
                if (elemento is System.Data.DataRow fila)
                    return fila.Table.Columns.Contains(miembro) && !fila.IsNull(miembro) ? fila[miembro] : null;
                return elemento == null ? null : System.ComponentModel.TypeDescriptor.GetProperties(elemento).Find(miembro, false)?.GetValue(elemento);
            }
        }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, IEnumerable dataSourceValue)
        {
            Nombre = name;
            Valor = dataSourceValue;
        }

        internal string Nombre { get; }
        internal IEnumerable Valor { get; }
    }

    public class ReportParameter
    {
        /// <param name="gatherInternally">El tercer argumento del original (allí, si el visor pide el parámetro); así lo
        /// nombra NotaDebitoController. No cambia lo que se dibuja.</param>
        public ReportParameter(string parameterName, string values, bool gatherInternally = true)
        {
            Nombre = parameterName;
            Valor = values;
        }

        internal string Nombre { get; }
        internal string Valor { get; }
    }

    /// <summary>Las advertencias de Render: este renderizador no produce ninguna.</summary>
    public sealed class Warning
    {
        private Warning() { }
    }

    public class ReportViewerException : Exception
    {
        internal ReportViewerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
