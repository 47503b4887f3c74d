// Stand-in for ExcelDataReader.DataSet (not served on NuGet here): AsDataSet(ExcelDataSetConfiguration)
// over ExcelDataReader's IExcelDataReader, one DataTable per sheet, the first row as header when asked.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            var resultado = new DataSet();
            self.Reset();
            do
            {
                var conEncabezado = configuration?.ConfigureDataTable?.Invoke(self)?.UseHeaderRow ?? false;
                var tabla = new DataTable(self.Name);
                var primera = true;
                while (self.Read())
                {
                    if (primera)
                    {
                        for (var i = 0; i < self.FieldCount; i++)
                        {
                            var nombre = conEncabezado ? Convert.ToString(self.GetValue(i)) : null;
                            tabla.Columns.Add(string.IsNullOrEmpty(nombre) || tabla.Columns.Contains(nombre) ? "Column" + i : nombre, typeof(object));
                        }
                        primera = false;
                        if (conEncabezado) continue;
                    }
                    var fila = tabla.NewRow();
                    for (var i = 0; i < self.FieldCount && i < tabla.Columns.Count; i++) fila[i] = self.GetValue(i) ?? DBNull.Value;
                    tabla.Rows.Add(fila);
                }
                resultado.Tables.Add(tabla);
            } while (self.NextResult());
            return resultado;
        }
    }
}
