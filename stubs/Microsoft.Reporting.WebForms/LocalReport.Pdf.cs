// Reemplaza el renderizador PDF de Microsoft.Reporting.WebForms (ReportViewer): un PDF sencillo hecho con
// iTextSharp.LGPLv2.Core, con el nombre del informe, sus parámetros, las imágenes externas y una tabla por origen de datos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Microsoft.Reporting.WebForms
{
    public partial class LocalReport
    {
        private static readonly string[] ExtensionesImagen = { ".jpeg", ".jpg", ".png", ".gif", ".bmp" };

        private byte[] EscribirPdf(string nombre, List<TablaInforme> tablas)
        {
            var maximoColumnas = tablas.Select(t => t.Columnas.Count).DefaultIfEmpty(0).Max();
            // The page is A4, turned to landscape when any table has more than six columns, with
            // fixed 28-point margins; ReportViewer instead takes page size and margins from the
            // report definition or from deviceInfo.
            var documento = new Document(maximoColumnas > 6 ? PageSize.A4.Rotate() : PageSize.A4, 28, 28, 28, 28);
            var salida = new MemoryStream();
            PdfWriter.GetInstance(documento, salida);
            documento.Open();
            var titulo = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 14);
            var negrita = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 7);
            var normal = FontFactory.GetFont(FontFactory.HELVETICA, 7);
            documento.Add(new Paragraph(nombre, titulo) { SpacingAfter = 8 });

            // Draws, after the title, every parameter value that names an existing image file,
            // whereas ReportViewer draws an external image only where an Image item of the layout
            // refers to it.
            if (EnableExternalImages)
                foreach (var imagen in parametros.Select(p => RutaImagen(p.Valor)).Where(r => r != null))
                    AgregarImagen(documento, imagen);

            if (parametros.Count > 0)
            {
                var tablaParametros = new PdfPTable(2) { WidthPercentage = 100, SpacingAfter = 10 };
                tablaParametros.SetWidths(new[] { 1f, 3f });
                foreach (var parametro in parametros)
                {
                    tablaParametros.AddCell(new Phrase(parametro.Nombre, negrita));
                    tablaParametros.AddCell(new Phrase(parametro.Valor ?? "", normal));
                }
                documento.Add(tablaParametros);
            }

            foreach (var tabla in tablas)
            {
                documento.Add(new Paragraph(tabla.Nombre, FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 10)) { SpacingAfter = 4 });
                if (tabla.Columnas.Count == 0 || tabla.Filas.Count == 0)
                    documento.Add(new Paragraph("Sin registros", normal) { SpacingAfter = 10 });
                if (tabla.Columnas.Count == 0)
                    continue;
                var pdfTabla = new PdfPTable(tabla.Columnas.Count) { WidthPercentage = 100, HeaderRows = tabla.Filas.Count > 0 ? 1 : 0, SpacingAfter = 10 };
                foreach (var columna in tabla.Columnas)
                    pdfTabla.AddCell(new PdfPCell(new Phrase(columna, negrita)) { GrayFill = 0.85f });
                foreach (var fila in tabla.Filas)
                    foreach (var valor in fila)
                        pdfTabla.AddCell(new Phrase(Convert.ToString(valor, CultureInfo.CurrentCulture) ?? "", normal));
                documento.Add(pdfTabla);
            }
            documento.Close();
            return salida.ToArray();
        }

        /// <summary>La ruta de un archivo de imagen existente que nombra un parámetro (ruta o URI file:///), o null.</summary>
        private static string RutaImagen(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;
            var ruta = valor.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? valor.Substring(7) : valor;
            if (!ExtensionesImagen.Contains(Path.GetExtension(ruta).ToLowerInvariant()))
                return null;
            return new[] { ruta, ruta.TrimStart('/'), "/" + ruta.TrimStart('/') }.FirstOrDefault(File.Exists);
        }

        private static void AgregarImagen(Document documento, string ruta)
        {
            Image imagen;
            try
            {
                imagen = Image.GetInstance(File.ReadAllBytes(ruta));
            }
            catch (Exception)
            {
                return; // un archivo que no es una imagen legible no se dibuja
            }
            imagen.ScaleToFit(260, 90);
            imagen.SpacingAfter = 6;
            documento.Add(imagen);
        }
    }
}
