// Reemplaza el renderizador EXCEL de Microsoft.Reporting.WebForms (ReportViewer): un libro .xlsx (zip + XML) con una
// hoja por origen de datos (la primera fila, los nombres de las columnas) y una hoja "Reporte" con el nombre y los parámetros.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WebForms
{
    public partial class LocalReport
    {
        private static readonly XNamespace Hoja = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Relacion = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string RelacionPaquete = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Writes raw data rather than the report: ReportViewer's Excel rendering reproduces the
        /// report's designed layout and formatting, while here each data source becomes a plain
        /// sheet of values with column names in the first row, plus a sheet with the report name
        /// and its parameters.
        /// </summary>
        private byte[] EscribirExcel(string nombre, List<TablaInforme> tablas)
        {
            var hojas = tablas.Select(t => new KeyValuePair<string, IEnumerable<object[]>>(t.Nombre,
                new[] { t.Columnas.ToArray<object>() }.Concat(t.Filas))).ToList();
            hojas.Add(new KeyValuePair<string, IEnumerable<object[]>>("Reporte",
                new[] { new object[] { "Reporte", nombre } }.Concat(parametros.Select(p => new object[] { p.Nombre, p.Valor }))));

            var nombresHojas = new List<string>();
            foreach (var hoja in hojas)
            {
                var limpio = new string((hoja.Key ?? "Hoja").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray());
                limpio = limpio.Substring(0, Math.Min(limpio.Length, 28));
                var unico = limpio;
                for (var i = 2; nombresHojas.Contains(unico, StringComparer.OrdinalIgnoreCase); i++)
                    unico = limpio + " " + i;
                nombresHojas.Add(unico);
            }

            var salida = new MemoryStream();
            using (var zip = new ZipArchive(salida, ZipArchiveMode.Create, true))
            {
                var tipos = new XElement(XName.Get("Types", "http://schemas.openxmlformats.org/package/2006/content-types"));
                XNamespace t = tipos.Name.Namespace;
                tipos.Add(new XElement(t + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(t + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(t + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")));
                var libro = new XElement(Hoja + "sheets");
                var relacionesLibro = new XElement(XName.Get("Relationships", RelacionPaquete));
                for (var i = 0; i < hojas.Count; i++)
                {
                    var parte = "worksheets/sheet" + (i + 1) + ".xml";
                    tipos.Add(new XElement(t + "Override", new XAttribute("PartName", "/xl/" + parte), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    libro.Add(new XElement(Hoja + "sheet", new XAttribute("name", nombresHojas[i]), new XAttribute("sheetId", i + 1), new XAttribute(Relacion + "id", "rId" + (i + 1))));
                    relacionesLibro.Add(new XElement(XName.Get("Relationship", RelacionPaquete), new XAttribute("Id", "rId" + (i + 1)),
                        new XAttribute("Type", Relacion.NamespaceName + "/worksheet"), new XAttribute("Target", parte)));
                    Escribir(zip, "xl/" + parte, new XElement(Hoja + "worksheet", new XElement(Hoja + "sheetData",
                        hojas[i].Value.Select((fila, numero) => new XElement(Hoja + "row", new XAttribute("r", numero + 1), fila.Select(Celda))))));
                }
                Escribir(zip, "[Content_Types].xml", tipos);
                Escribir(zip, "_rels/.rels", new XElement(XName.Get("Relationships", RelacionPaquete),
                    new XElement(XName.Get("Relationship", RelacionPaquete), new XAttribute("Id", "rId1"),
                        new XAttribute("Type", Relacion.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
                Escribir(zip, "xl/workbook.xml", new XElement(Hoja + "workbook", new XAttribute(XNamespace.Xmlns + "r", Relacion), libro));
                Escribir(zip, "xl/_rels/workbook.xml.rels", relacionesLibro);
            }
            return salida.ToArray();
        }

        private static XElement Celda(object valor)
        {
            // Only numeric types become number cells; dates, booleans and everything else go out
            // as unstyled text made with Convert.ToString in the current culture, whereas
            // ReportViewer's Excel output keeps dates typed and applies the report's formats.
            switch (valor)
            {
                case null:
                    return new XElement(Hoja + "c");
                case decimal _: case double _: case float _: case int _: case long _: case short _: case byte _:
                    return new XElement(Hoja + "c", new XElement(Hoja + "v", Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture)));
                default:
                    var texto = new string(Convert.ToString(valor).Where(System.Xml.XmlConvert.IsXmlChar).ToArray());
                    return new XElement(Hoja + "c", new XAttribute("t", "inlineStr"),
                        new XElement(Hoja + "is", new XElement(Hoja + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), texto)));
            }
        }

        private static void Escribir(ZipArchive zip, string parte, XElement raiz)
        {
            using (var escritor = new StreamWriter(zip.CreateEntry(parte).Open(), new UTF8Encoding(false)))
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), raiz).Save(escritor);
        }
    }
}
