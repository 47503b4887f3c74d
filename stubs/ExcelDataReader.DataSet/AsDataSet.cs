// Reemplaza ExcelDataReader.DataSet (el complemento de ExcelDataReader, que no está en NuGet aquí): AsDataSet con la
// configuración que usa el programa (ConfigureDataTable → UseHeaderRow). Lee con el IExcelDataReader del paquete
// ExcelDataReader: una DataTable por hoja, con la primera fila como nombres de columna cuando UseHeaderRow.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        /// <summary>La configuración de cada hoja; se llama con el lector puesto en esa hoja.</summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        /// <summary>Si la primera fila de la hoja da los nombres de las columnas (si no: Column0, Column1...).</summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var resultado = new DataSet();
            reader.Reset();
            do
            {
                var conf = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                resultado.Tables.Add(LeerHoja(reader, conf.UseHeaderRow));
            }
            while (reader.NextResult());
            return resultado;
        }

        private static DataTable LeerHoja(IExcelDataReader reader, bool usarCabecera)
        {
            var tabla = new DataTable(reader.Name);
            var vacias = new List<object[]>();
            var primera = true;
            while (reader.Read())
            {
                var valores = Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray();
                if (primera)
                {
                    primera = false;
                    for (var i = 0; i < valores.Length; i++)
                        AgregarColumna(tabla, usarCabecera ? Convert.ToString(valores[i]) : null, i);
                    if (usarCabecera)
                        continue;
                }
                while (tabla.Columns.Count < valores.Length)
                    AgregarColumna(tabla, null, tabla.Columns.Count);
                if (valores.All(v => v == null))
                {
                    vacias.Add(valores); // las filas vacías solo cuentan si después viene una con datos
                    continue;
                }
                foreach (var vacia in vacias)
                    tabla.Rows.Add(vacia.Select(v => v ?? DBNull.Value).ToArray());
                vacias.Clear();
                tabla.Rows.Add(valores.Select(v => v ?? DBNull.Value).ToArray());
            }
            return tabla;
        }

        private static void AgregarColumna(DataTable tabla, string nombre, int indice)
        {
            var baseNombre = string.IsNullOrWhiteSpace(nombre) ? "Column" + indice : nombre;
            var unico = baseNombre;
            for (var n = 1; tabla.Columns.Contains(unico); n++)
                unico = baseNombre + "_" + n;
            tabla.Columns.Add(unico, typeof(object));
        }
    }
}
