/*
 * Imports products from an uploaded Excel workbook into the company's catalog.
 * RegistrarArchivoAsync reads the first sheet, using its first row as the header. For each row
 * whose name cell is filled, it saves a raw ArchivoProductos copy and makes sure a unit of measure
 * with the row's unit name exists. It then always creates a new Producto, with tax, article type,
 * price and establishment resolved from the row and the database. After the product is saved,
 * ClaseProducto records its tax-by-date entry; each step saves at once, so rows done before a
 * failure remain while the exception is logged and rethrown.
 */
using AgricolaData.Entities;
using AgricolaData.JsonModel;
using AgricolaData.ViewModel;
using MelroraData;
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Efacturity.Logic.Productos;

namespace ZalviDex.Clases
{
    /// <summary>
    /// Each instance holds its own Context and ProductosClient, used for every row of an import.
    /// </summary>
    public class ArchivoProductoClass
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetLogger("AppDomainLog");

        private Context _context = new Context();

        /// <summary>
        /// Called once per created product, after that product has been saved.
        /// </summary>
        private readonly ProductosClient ClaseProducto = new ProductosClient();

        public ArchivoProductoClass()
        {
            _context = new Context();
        }

        /// <summary>
        /// Returns one item per product created, each with CreadaCorrecta true. The list is empty
        /// for a null or empty upload, for a file name not ending in lowercase ".xls" or ".xlsx",
        /// or for a sheet without data rows.
        /// </summary>
        public async System.Threading.Tasks.Task<List<ItemFilaArchivoViewModel>> RegistrarArchivoAsync(HttpPostedFileBase upload, long IdEmpresa, long IdUsuario)
        {
            //INGRESAR PRODUCTOS A PARTIR DE UN ARCHIVO

            var filasBien = 0;
            var filasErroneas = 0;
            var listaItemFilaArchivo = new List<ItemFilaArchivoViewModel>();

            List<FilasOrdenFacturacion> listaFilas = new List<FilasOrdenFacturacion>();
            if (upload != null && upload.ContentLength > 0)
            {
                try
                {
                    var stream = upload.InputStream;

                    IExcelDataReader reader = null;

                    if (upload.FileName.EndsWith(".xls"))
                    {
                        reader = ExcelReaderFactory.CreateBinaryReader(stream);
                    }
                    else if (upload.FileName.EndsWith(".xlsx"))
                    {
                        reader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                    }
                    else
                    {
                        return listaItemFilaArchivo;
                    }

                    DataSet result = reader.AsDataSet(new ExcelDataSetConfiguration()
                    {
                        ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                        {

                            UseHeaderRow = true
                        }
                    });

                    if (result != null && result.Tables[0].Rows.Count > 0)
                    {

                        foreach (DataRow fila in result.Tables[0].Rows)
                        {
                            var colorResult = new ItemFilaArchivoViewModel();
                            colorResult.CreadaCorrecta = false;

                            // Column 1 is the product name; rows with a blank name are skipped and
                            // add no item.
                            if (fila.ItemArray[1].ToString() != "")
                            {
                                ArchivoProductos nuevoRegistro = new ArchivoProductos();

                                // Column order: 0 article type, 1 name, 2 price, 3 tax, 4 unit of
                                // measure, 5 code, 6 auxiliary code, 7 manual-price flag. A sheet
                                // with fewer than eight columns makes ItemArray[7] throw and stops
                                // the import. Column 7 goes only to the product, not to the raw
                                // record.
                                var filaTipo = fila.ItemArray[0].ToString();
                                var filaNombre = fila.ItemArray[1].ToString();
                                var filaPrecio = fila.ItemArray[2].ToString();
                                var filaImpuesto = fila.ItemArray[3].ToString();
                                var filaUnidadMedida = fila.ItemArray[4].ToString();
                                var filaCodigo = fila.ItemArray[5].ToString();
                                var filaCodigoAuxiliar = fila.ItemArray[6].ToString();
                                var filaPrecioManual = fila.ItemArray[7].ToString();

                                nuevoRegistro.Tipo = filaTipo;
                                nuevoRegistro.Nombre = filaNombre;
                                nuevoRegistro.Precio = filaPrecio;
                                nuevoRegistro.Impuesto = filaImpuesto;
                                nuevoRegistro.UnidadMedida = filaUnidadMedida;
                                nuevoRegistro.Codigo = filaCodigo;
                                nuevoRegistro.CodigoAuxiliar = filaCodigoAuxiliar;
                                nuevoRegistro.IdEmpresa = IdEmpresa;
                                nuevoRegistro.Activo = true;
                                nuevoRegistro.UsuarioCreacion = "SYSTEM";
                                nuevoRegistro.FechaCreacion = DateTime.Now;

                                //PASAR LO QUE YA SE LEYÓ DE EXCEL
                                _context.ArchivoProductos.Add(nuevoRegistro);
                                // The raw copy is committed first, so it stays even if the product
                                // steps below fail.
                                _context.SaveChanges();

                                //BUSCAR SI EXISTE LA UNIDAD DE MEDIDA, SI NO EXISTE CREAR UNA NUEVA

                                //Primero obtener el estableciemiento del usuario logeado y solo si tiene asiganado uno
                                long? IdEstablecimiento = null;
                                // Takes the first active link for the user without filtering by
                                // IdEmpresa. The product gets no establishment when there is no
                                // link or the link has none.
                                var UsuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
                                if (UsuarioEmpresa != null)
                                {
                                    if (UsuarioEmpresa.IdEstablecimiento != null)
                                    {
                                        IdEstablecimiento = UsuarioEmpresa.IdEstablecimiento;
                                    }
                                }

                                var nuevoProducto = new Producto();

                                // Taxes are looked up by exact catalog name, and the cell is
                                // compared in uppercase against the same literals, so "iva 15%"
                                // selects the "IVA 15%" row.
                                var impuestoActual =  _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 12%");
                                var impuestoIva15Descripcion =  _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 15%");
                                var impuestoIva0Descripcion = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 0%");
                                var impuestoNoObjetoIvaDescripcion = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "NO OBJETO DE IVA");


                                var tipoArticuloBien = _context.TipoArticulos.FirstOrDefault(c => c.Activo && c.Nombre == "Bien");
                                var tipoArticuloServicio = _context.TipoArticulos.FirstOrDefault(c => c.Activo && c.Nombre == "Servicio");

                                // A unit counts as available when it belongs to this company or to
                                // no company (IdEmpresa null); the name must match exactly.
                                var unidadMedida =  _context.UnidadMedidas.FirstOrDefault(c => c.Activo == true && c.Nombre == filaUnidadMedida && (c.IdEmpresa == null || c.IdEmpresa == IdEmpresa));
                                // A missing unit is created for this company with the cell text as
                                // both code and name, so later rows with the same text reuse it.
                                if(unidadMedida == null)
                                {
                                    //SI NO SE ENCUENTRA EN LA BASE, SE AÑADE
                                    UnidadMedida nuevaUnidadMedida = new UnidadMedida();
                                    nuevaUnidadMedida.Codigo = filaUnidadMedida;
                                    nuevaUnidadMedida.Nombre = filaUnidadMedida;

                                    nuevaUnidadMedida.IdEmpresa = IdEmpresa;
                                    nuevaUnidadMedida.Activo = true;
                                    nuevaUnidadMedida.UsuarioCreacion = "SYSTEM";
                                    nuevaUnidadMedida.FechaCreacion = DateTime.Now;
                                    _context.UnidadMedidas.Add(nuevaUnidadMedida);
                                    _context.SaveChanges();
                                }

                                // Queried again so that unidadMedida refers to the saved row,
                                // whether it was found or just created.
                                unidadMedida =  _context.UnidadMedidas.FirstOrDefault(c => c.Activo == true && c.Nombre == filaUnidadMedida && (c.IdEmpresa == null || c.IdEmpresa == IdEmpresa));

                                nuevoProducto.IdUnidadMedida = unidadMedida.IdUnidadMedida;

                                // Tax text that matches none of the four names leaves IdImpuesto
                                // at its default, and that value is still passed to
                                // RegistroEdicionImpuestoPorFecha.
                                if (filaImpuesto.Trim().ToUpper() == "IVA 12%")
                                {
                                    nuevoProducto.IdImpuesto = impuestoActual.IdImpuesto;
                                }
                                else if (filaImpuesto.Trim().ToUpper() == "IVA 15%")
                                {
                                    nuevoProducto.IdImpuesto = impuestoIva15Descripcion.IdImpuesto;
                                }
                                else if (filaImpuesto.Trim().ToUpper() == "IVA 0%")
                                {
                                    nuevoProducto.IdImpuesto = impuestoIva0Descripcion.IdImpuesto;
                                }
                                else if (filaImpuesto.Trim().ToUpper() == "NO OBJETO DE IVA")
                                {
                                    nuevoProducto.IdImpuesto = impuestoNoObjetoIvaDescripcion.IdImpuesto;
                                }

                                // TryParse uses the current culture. Unparsable text such as "abc"
                                // leaves the price at 0 rather than failing the row.
                                var ValorPrecioDecimal = (decimal)0;
                                decimal.TryParse(filaPrecio, out ValorPrecioDecimal);

                                nuevoProducto.Codigo = filaCodigo;
                                nuevoProducto.Nombre = filaNombre;
                                nuevoProducto.Precio = ValorPrecioDecimal;
                                nuevoProducto.CodigoAuxiliar = filaCodigoAuxiliar;
                                nuevoProducto.Descripcion = filaNombre;
                                nuevoProducto.ProductoIva = "";

                                nuevoProducto.IdEmpresa = IdEmpresa;
                                nuevoProducto.IdEstablecimiento = IdEstablecimiento;

                                // "bien" or "servicio", in any case and with surrounding spaces,
                                // selects the article type; any other text leaves IdTipoArticulo
                                // unset.
                                if(filaTipo != null && filaTipo.Trim().ToUpper() == "BIEN")
                                {
                                    nuevoProducto.IdTipoArticulo = tipoArticuloBien.IdTipoArticulo;
                                }
                                else if(filaTipo.ToUpper() != null && filaTipo.Trim().ToUpper() == "SERVICIO")
                                {
                                    nuevoProducto.IdTipoArticulo = tipoArticuloServicio.IdTipoArticulo;
                                }

                                // Only "SI" (any case, trimmed) turns manual pricing on. "sí"
                                // uppercases to "SÍ", so it leaves PrecioManual false.
                                if (filaPrecioManual.Trim().ToUpper() == "SI")
                                {
                                    nuevoProducto.PrecioManual = true;
                                }
                                else
                                {
                                    nuevoProducto.PrecioManual = false;
                                }

                                nuevoProducto.Activo = true;
                                nuevoProducto.UsuarioCreacion = "SYSTEM";
                                nuevoProducto.FechaCreacion = DateTime.Now;
                                // Every processed row adds a new product; existing products with
                                // the same code are neither looked up nor changed.
                                _context.Productos.Add(nuevoProducto);
                                _context.SaveChanges();

                                //SI SE GENERA EL PRODUCTO, GENERAR EL REGISTRO DE IMPUESTO POR FECHA DEL PRODUCTO
                                ClaseProducto.RegistroEdicionImpuestoPorFecha(nuevoProducto, nuevoProducto.IdImpuesto);
                                // Set only after the tax-by-date call returns.
                                colorResult.CreadaCorrecta = true;
                                listaItemFilaArchivo.Add(colorResult);

                            }
                        }

                        return listaItemFilaArchivo;
                    }
                }
                catch (Exception ex)
                {
                    // Logs the message and stack trace and rethrows; rows processed earlier stay
                    // saved.
                    _logger.Error("ArchivoProductoClass - RegistrarArchivoAsync: " + ex.Message + " ST: " + ex.StackTrace);
                    throw;
                }
            }
            // Reached for a null or empty upload, or for a sheet without data rows.
            return listaItemFilaArchivo;

        }


    }

}
