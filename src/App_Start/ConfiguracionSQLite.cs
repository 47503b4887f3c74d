using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;

namespace ZalviDex
{
    /// <summary>
    /// Configuración de EF6 para SQLite (nombrada en Web.config, entityFramework codeConfigurationType).
    /// </summary>
    public class ConfiguracionSQLite : DbConfiguration
    {
        public ConfiguracionSQLite()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new ResolverFabricaSQLite());
            SQLiteFunction.RegisterFunction(typeof(TruncateTime));
            SQLiteFunction.RegisterFunction(typeof(Mayusculas));
        }

        private class ResolverFabricaSQLite : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }

        /// <summary>
        /// DbFunctions.TruncateTime llega a SQLite como TruncateTime(x): la fecha a medianoche, en el formato guardado.
        /// </summary>
        [SQLiteFunction(Name = "TruncateTime", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class TruncateTime : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DateTime fecha) return fecha.ToString("yyyy-MM-dd 00:00:00");
                var texto = args[0] as string;
                return texto == null || texto.Length < 10 ? null : texto.Substring(0, 10) + " 00:00:00";
            }
        }

        /// <summary>
        /// String.ToUpper() llega a SQLite como upper(x), que solo cambia las letras ASCII ('Jurídica' da 'JURíDICA');
        /// el de SQL Server, para el que se escribió el código, cambia todas: se reemplaza por el de .NET.
        /// </summary>
        [SQLiteFunction(Name = "upper", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Mayusculas : SQLiteFunction
        {
            public override object Invoke(object[] args) => args[0] is string texto ? texto.ToUpperInvariant() : args[0];
        }

        /// <summary>
        /// Crea el archivo de la base de datos desde el script SQL cuando falta.
        /// </summary>
        public static void CrearBaseDatosSiFalta(string archivo, string script)
        {
            if (File.Exists(archivo)) return;
            var sql = File.ReadAllText(script);
            using (var conexion = new SQLiteConnection("Data Source=" + archivo))
            {
                conexion.Open();
                using (var comando = conexion.CreateCommand())
                {
                    comando.CommandText = sql;
                    comando.ExecuteNonQuery();
                }
            }
        }
    }
}
