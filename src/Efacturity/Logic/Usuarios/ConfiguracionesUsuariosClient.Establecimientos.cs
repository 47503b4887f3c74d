/*
 * Lists, loads, creates, edits and deactivates the establishments and points of sale of the
 * requesting user's company, and stores each establishment's logo as a file named after its id.
 * Every single-record lookup goes through EstablecimientoDeLaEmpresa or PuntoVentaDeLaEmpresa,
 * which throw unless the record is active and of that company; those throws happen outside Guardar
 * and reach the caller. Data changes other than the new establishment go through Guardar and
 * deletes through Baja, both in the other part of this class, while the logo is written to disk
 * after the data step.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;
using System;
using System.IO;
using System.Linq;

namespace Efacturity.Logic.Usuarios
{
    /// <summary>Los establecimientos y los puntos de venta de la empresa de quien hace la petición.</summary>
    public partial class ConfiguracionesUsuariosClient
    {
        public long RetornarEmprsa()
        {
            return GetIdEmpresa();
        }

        public ListarEstablecimientoViewModel ListarEstablecimiento()
        {
            long IdEmpresa = GetIdEmpresa();
            // ToList runs the query before Select, since Item reads the file system and cannot be
            // turned into SQL.
            return new ListarEstablecimientoViewModel
            {
                Establecimiento = _context.Establecimientos.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList().Select(Item).ToList()
            };
        }

        public ItemEstablecimientoViewModel CargarEstablecimiento(long IdEstablecimiento)
        {
            return Item(EstablecimientoDeLaEmpresa(IdEstablecimiento));
        }

        /// <summary>Registra el establecimiento (y su logo, si llega) y lo devuelve con su id.</summary>
        public ItemEstablecimientoViewModel RegistraEstablecimientov2(ItemEstablecimientoViewModel modelo, string server)
        {
            var establecimiento = _context.Establecimientos.Add(new Establecimiento
            {
                Activo = true, IdEmpresa = GetIdEmpresa(), IdUsuario = GetIdUsuario(), Codigo = modelo.Codigo, Nombre = modelo.Nombre,
                Direccion = modelo.Direccion, FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual()
            });
            // Saved here, outside Guardar, so the new id exists before the logo step names its
            // file after it.
            _context.SaveChanges();
            modelo.IdEstablecimiento = establecimiento.IdEstablecimiento;
            // The logo step looks the record up again by that id and returns the view model built
            // by Item.
            return RegistraEstablecimientoforImagen(modelo, server);
        }

        /// <summary>Guarda el logo del establecimiento como server/{IdEstablecimiento}{extensión}.</summary>
        public ItemEstablecimientoViewModel RegistraEstablecimientoforImagen(ItemEstablecimientoViewModel modelo, string server)
        {
            var establecimiento = EstablecimientoDeLaEmpresa(modelo.IdEstablecimiento);
            // No file, or an empty one, leaves any existing logo in place.
            if (modelo.ArchivoLogo != null && modelo.ArchivoLogo.ContentLength > 0)
            {
                // The extension is compared lowercased, so "LOGO.PNG" passes; the file is still
                // saved with its original extension case.
                if (!ExtensionesLogo.Contains(Path.GetExtension(modelo.ArchivoLogo.FileName).ToLower()))
                    throw new InvalidOperationException("El logo debe ser una imagen (" + string.Join(", ", ExtensionesLogo) + ").");
                Directory.CreateDirectory(server);
                // Deletes every earlier logo of this id whatever its extension, so one remains:
                // with id 5, "5.png" is removed before "5.jpg" is written, while "15.png" does not
                // match the pattern.
                foreach (var anterior in Directory.GetFiles(server, establecimiento.IdEstablecimiento + ".*")) File.Delete(anterior);
                modelo.ArchivoLogo.SaveAs(Path.Combine(server, establecimiento.IdEstablecimiento + Path.GetExtension(modelo.ArchivoLogo.FileName)));
            }
            return Item(establecimiento);
        }

        public ModeloBaseRespuesta EditarEstablecimiento(ItemEstablecimientoViewModel modelo, string server)
        {
            var establecimiento = EstablecimientoDeLaEmpresa(modelo.IdEstablecimiento);
            var respuesta = Guardar(() =>
            {
                establecimiento.Codigo = modelo.Codigo;
                establecimiento.Nombre = modelo.Nombre;
                establecimiento.Direccion = modelo.Direccion;
                establecimiento.FechaModificacion = DateTime.Now;
                establecimiento.UsuarioModificacion = UsuarioActual();
            });
            // The logo is handled after the data save whatever its result; the returned response
            // reflects only the save, and a rejected extension throws to the caller.
            RegistraEstablecimientoforImagen(modelo, server);
            return respuesta;
        }

        public ModeloBaseRespuesta EliminarEstablecimiento(long IdEstablecimiento)
        {
            var establecimiento = EstablecimientoDeLaEmpresa(IdEstablecimiento);
            // Only the establishment is deactivated; its points of sale are not changed here.
            return Guardar(() => Baja(establecimiento));
        }

        public ListarPuntoVentaViewModel ListarPuntoVenta()
        {
            long IdEmpresa = GetIdEmpresa();
            // Materialized first so Item maps each row in memory.
            return new ListarPuntoVentaViewModel
            {
                PuntosVenta = _context.PuntoVentas.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList().Select(Item).ToList()
            };
        }

        public ItemPuntoVentaViewModel CargarPuntoVenta(long IdPuntoVenta)
        {
            return Item(PuntoVentaDeLaEmpresa(IdPuntoVenta));
        }

        public ModeloBaseRespuesta RegistraPruntoVenta(ItemPuntoVentaViewModel modelo)
        {
            // Called only for its throw: the target establishment must be active and of the
            // company before the point of sale is added.
            EstablecimientoDeLaEmpresa(modelo.IdEstablecimiento);
            return Guardar(() => _context.PuntoVentas.Add(new PuntoVenta
            {
                Activo = true, IdEmpresa = GetIdEmpresa(), IdUsuario = GetIdUsuario(), IdEstablecimiento = modelo.IdEstablecimiento,
                Codigo = modelo.CodigoPv, Nombre = modelo.NombrePv, FechaCreacion = DateTime.Now, UsuarioCreacion = UsuarioActual()
            }));
        }

        public ModeloBaseRespuesta EditarPuntoVenta(ItemPuntoVentaViewModel modelo)
        {
            var puntoVenta = PuntoVentaDeLaEmpresa(modelo.IdPuntoVenta);
            // The same check on the establishment the point of sale is moved to.
            EstablecimientoDeLaEmpresa(modelo.IdEstablecimiento);
            return Guardar(() =>
            {
                puntoVenta.IdEstablecimiento = modelo.IdEstablecimiento;
                puntoVenta.Codigo = modelo.CodigoPv;
                puntoVenta.Nombre = modelo.NombrePv;
                puntoVenta.FechaModificacion = DateTime.Now;
                puntoVenta.UsuarioModificacion = UsuarioActual();
            });
        }

        public ModeloBaseRespuesta EliminarPuntoVenta(long IdPuntoVenta)
        {
            var puntoVenta = PuntoVentaDeLaEmpresa(IdPuntoVenta);
            return Guardar(() => Baja(puntoVenta));
        }

        private Establecimiento EstablecimientoDeLaEmpresa(long IdEstablecimiento)
        {
            long IdEmpresa = GetIdEmpresa();
            // An inactive establishment is treated the same as one of another company.
            return _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEstablecimiento == IdEstablecimiento && c.IdEmpresa == IdEmpresa)
                ?? throw new InvalidOperationException("El establecimiento no es de su empresa.");
        }

        private PuntoVenta PuntoVentaDeLaEmpresa(long IdPuntoVenta)
        {
            long IdEmpresa = GetIdEmpresa();
            return _context.PuntoVentas.FirstOrDefault(c => c.Activo && c.IdPuntoVenta == IdPuntoVenta && c.IdEmpresa == IdEmpresa)
                ?? throw new InvalidOperationException("El punto de venta no es de su empresa.");
        }

        private static ItemEstablecimientoViewModel Item(Establecimiento c)
        {
            // MapPath gives null outside a hosted request, and then no logo is reported.
            var carpeta = System.Web.Hosting.HostingEnvironment.MapPath("~/LogosEstablecimientos/");
            // Finds the logo by listing files named after the id; it matches what
            // RegistraEstablecimientoforImagen wrote only when the caller passed this same folder
            // as server. With several matches the first one listed is used.
            var logo = carpeta != null && Directory.Exists(carpeta) ? Directory.GetFiles(carpeta, c.IdEstablecimiento + ".*").FirstOrDefault() : null;
            return new ItemEstablecimientoViewModel
            {
                IdEstablecimiento = c.IdEstablecimiento, Codigo = c.Codigo, Nombre = c.Nombre, Direccion = c.Direccion,
                IdEmpresa = c.IdEmpresa, NombreEmpresa = c.Empresa?.NombreComercial, Ruc = c.Empresa?.Ruc, RazonSocial = c.Empresa?.RazonSocial,
                IdPersona = c.IdUsuario, RutaLogo = logo == null ? null : "/LogosEstablecimientos/" + Path.GetFileName(logo)
            };
        }

        private static ItemPuntoVentaViewModel Item(PuntoVenta c)
        {
            // Establishment and company names come through navigation properties and stay null
            // when those are null.
            return new ItemPuntoVentaViewModel
            {
                IdPuntoVenta = c.IdPuntoVenta, CodigoPv = c.Codigo, NombrePv = c.Nombre, IdEstablecimiento = c.IdEstablecimiento,
                CodigoEstablecimiento = c.Establecimiento?.Codigo, NombreEstablecimiento = c.Establecimiento?.Nombre,
                IdEmpresa = c.IdEmpresa, NombreEmpresa = c.Empresa?.NombreComercial, IdPersona = c.IdUsuario
            };
        }
    }
}
