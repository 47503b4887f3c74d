using System;
using System.IO;
using AgricolaData.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalviDex.Tests
{
    /// <summary>
    /// Una base de datos nueva para la corrida, creada como la crea el programa (src/App_Data/zalvidex.sql),
    /// y los datos de una empresa que factura.
    /// </summary>
    public static class BaseDatos
    {
        /// <summary>
        /// Lazy runs the setup once per process, even when tests reach it from several threads.
        /// Every later call gets the same folder.
        /// </summary>
        private static readonly Lazy<string> carpeta = new Lazy<string>(() =>
        {
            // Dentro del sitio hospedado, la base de datos es la que Application_Start tomó de la carpeta de trabajo.
            if (AppDomain.CurrentDomain.GetData("DataDirectory") is string delSitio) return delSitio;
            // A fresh folder per run, so rows from earlier runs never mix in.
            var ruta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalvidex-pruebas-" + Guid.NewGuid().ToString("N"))).FullName;
            // Five levels up from the test binaries is taken as the repository root that holds
            // src/App_Data.
            var raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            ConfiguracionSQLite.CrearBaseDatosSiFalta(Path.Combine(ruta, "zalvidex.db"), Path.Combine(raiz, "src", "App_Data", "zalvidex.sql"));
            // This is set only after the file exists. Contexts opened from here on read
            // DataDirectory, so it must precede the first one below.
            AppDomain.CurrentDomain.SetData("DataDirectory", ruta);
            // EF6 guarda las cadenas de conexión del App.config la primera vez; bajo Mono, el primer HttpContext
            // cambia la configuración del dominio por la web (sin App.config): EF debe leerla antes.
            using (var db = new MelroraData.Context()) { _ = db.Database.Connection; }
            return ruta;
        });

        public static string Carpeta => carpeta.Value;

        public static MelroraData.Context Contexto()
        {
            // Forces the setup so DataDirectory is in place before the context opens its
            // connection.
            _ = carpeta.Value;
            return new MelroraData.Context();
        }

        /// <summary>Una empresa con un establecimiento y un punto de venta; el usuario dado trabaja en ella.</summary>
        public static PuntoVenta Empresa(long idUsuario = 0)
        {
            using (var db = Contexto())
            {
                // Each call makes a new company, so tests get separate rows in the shared
                // database.
                var empresa = db.Empresas.Add(new Empresa { Activo = true, Ruc = "0991234567001", RazonSocial = "Comercial Andina S.A.", Direccion = "Av. 9 de Octubre 100, Guayaquil", Correo = "empresa@ejemplo.ec" });
                // Saved now so the generated IdEmpresa is set for the rows below.
                db.SaveChanges();
                var establecimiento = db.Establecimientos.Add(new Establecimiento { Activo = true, IdEmpresa = empresa.IdEmpresa, Codigo = "001", Direccion = "Av. 9 de Octubre 100" });
                // With the default 0, the company belongs to user id 0, the anonymous user in
                // Contexto.Peticion.
                db.UsuariosxEmpresas.Add(new UsuariosxEmpresa { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, TodosEstablecimientos = true });
                // Saves the establishment so its id exists for the point of sale.
                db.SaveChanges();
                var puntoVenta = db.PuntoVentas.Add(new PuntoVenta { Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, Codigo = "001" });
                db.SaveChanges();
                return puntoVenta;
            }
        }

        /// <summary>Una factura completa: empresa con firma vigente, establecimiento, punto de venta, secuencia, cliente y un detalle.</summary>
        public static DocumentoCabecera FacturaCompleta(Action<DocumentoCabecera> cambiar = null)
        {
            var puntoVenta = Empresa();
            using (var db = Contexto())
            {
                var empresa = db.Empresas.Find(puntoVenta.IdEmpresa);
                var establecimiento = db.Establecimientos.Find(puntoVenta.IdEstablecimiento);
                // Valid for a year from now, so the signature counts as current.
                db.Tbdatosfacturacionelectronicas.Add(new Tbdatosfacturacionelectronica { Activo = true, FkEmpresa = empresa.IdEmpresa, ValidationTo = DateTime.Now.AddYears(1) });
                var cliente = db.Personas.Add(new Persona { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "0912345678", RazonSocial = "María Pérez", Direccion = "Urdesa Central", Correo = "maria@ejemplo.ec" });
                // Saves the client so IdPersona is known for the invoice.
                db.SaveChanges();
                // Type 2 with sequence 1 matches the number 001-001-000000001. The 9 is the digit
                // count of its last part.
                db.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 2, SecuenciaDocumento = 1, CantidadCaracteres = 9 });
                var factura = new DocumentoCabecera
                {
                    Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta,
                    IdPersona = cliente.IdPersona, IdTipoDocumento = 2, IdFormaPago = 1, FechaEmision = DateTime.Now, FechaCreacion = DateTime.Now,
                    Secuencial = "001-001-000000001", ComprobantevSubtotal = 10m, ComprobantevTotal = 11.5m
                };
                // Runs before Add, so any change, even a null id, goes into the inserted row.
                cambiar?.Invoke(factura);
                db.DocumentoCabecera.Add(factura);
                // The invoice needs its id before the detail line refers to it.
                db.SaveChanges();
                db.DocumentoDetalles.Add(new DocumentoDetalle { Activo = true, IdDocumentoCabecera = factura.IdDocumentoCabecera, Cantidad = 1, Precio = 10m, SubTotal = 10m, Total = 11.5m });
                db.SaveChanges();
                return factura;
            }
        }
    }
}
