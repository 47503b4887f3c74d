/*
 * Imports people from an uploaded Excel workbook into the company's client records, saving one row
 * at a time. RegistrarArchivoAsync opens the first sheet and uses its first row as the header. For
 * each row whose identification-type cell is filled, it stores a raw ArchivoPersonas copy, then
 * looks for an active Persona with the same Ruc in the same company and either creates one or
 * overwrites its fields. Identification-type and person-type text are mapped to catalog ids by
 * comparing trimmed uppercase text. Changes are saved after each step, so rows handled before a
 * failure stay in the database while the exception is logged and rethrown.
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

namespace ZalviDex.Clases
{
    /// <summary>
    /// Each instance works through one Context that every lookup and save of an import shares. The
    /// Persona found for a row is changed and then saved through that same context.
    /// </summary>
    public class ArchivoPersonaClass
    {
        /// <summary>
        /// Named logger, used only by the catch block of RegistrarArchivoAsync.
        /// </summary>
        private readonly NLog.Logger _logger = NLog.LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// The constructor replaces this value, so the context actually used is the one created
        /// there.
        /// </summary>
        private Context _context = new Context();

        public ArchivoPersonaClass()
        {
            _context = new Context();
        }

        /// <summary>
        /// Returns one item per processed row, and each item has CreadaCorrecta set to true. The
        /// list is empty when the upload is null or has no content, when the file name ends in
        /// neither ".xls" nor ".xlsx", or when the first sheet has no data rows. The extension test
        /// is case-sensitive, so "Clientes.XLSX" also returns an empty list.
        /// </summary>
        public async System.Threading.Tasks.Task<List<ItemFilaArchivoViewModel>> RegistrarArchivoAsync(HttpPostedFileBase upload, long IdEmpresa, long IdUsuario)
        {
           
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

                    // The ".xls" test cannot catch ".xlsx" names, because their last four
                    // characters are "xlsx", so the order of the two checks does not matter.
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

                    // With UseHeaderRow, the first spreadsheet row becomes column names and is not
                    // returned as data. The cells below are still read by position, so the header
                    // text has no effect on which field a column fills.
                    DataSet result = reader.AsDataSet(new ExcelDataSetConfiguration()
                    {
                        ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                        {
                            
                            UseHeaderRow = true
                        }
                    });

                    // Only the first sheet is read; any other sheets in the workbook are ignored.
                    if (result != null && result.Tables[0].Rows.Count > 0)
                    {
                      
                        var contadorFilas = 0;

                        foreach (DataRow fila in result.Tables[0].Rows)
                        {
                            var colorResult = new ItemFilaArchivoViewModel();
                            colorResult.CreadaCorrecta = false;

                            // Column 1 holds the identification type. A blank cell comes back as
                            // DBNull, whose text is empty, so such rows are skipped and add
                            // nothing to the returned list.
                            if (fila.ItemArray[1].ToString() != "")
                            {
                                contadorFilas++;
                                ArchivoPersonas nuevoRegistro = new ArchivoPersonas();

                                // Expected column order: 0 person type, 1 identification type, 2
                                // RUC or cédula number, 3 legal name, 4 trade name, 5 address, 6
                                // phone, 7 first email, 8 second email. A sheet with fewer than
                                // nine columns makes ItemArray[8] throw, which ends the import
                                // through the catch block.
                                var TipoPersona = (fila.ItemArray[0] ?? "").ToString();
                                var TipoIdentificacion = (fila.ItemArray[1] ?? "").ToString();
                                var filaRucCedula = (fila.ItemArray[2] ?? "").ToString();
                                var filaRazonSocial = (fila.ItemArray[3] ?? "").ToString();
                                var filaNombreComercial = (fila.ItemArray[4] ?? "").ToString();
                                var filaDireccion = (fila.ItemArray[5] ?? "").ToString();
                                var filaTelefono = (fila.ItemArray[6] ?? "").ToString();
                                var filaCorreo1 = (fila.ItemArray[7] ?? "").ToString();
                                var filaCorreo2 = "";

                                // An empty cell here is DBNull rather than null, so it still
                                // yields an empty string for Correo2.
                                if (fila.ItemArray[8] != null)
                                {
                                    filaCorreo2 = (fila.ItemArray[8] ?? "").ToString();
                                }

                                nuevoRegistro.Tipopersona = TipoPersona;
                                nuevoRegistro.RucCedula = filaRucCedula;
                                nuevoRegistro.RazonSocial = filaRazonSocial;
                                nuevoRegistro.NombreComercial = filaNombreComercial;
                                nuevoRegistro.Direccion = filaDireccion;
                                nuevoRegistro.Telefono = filaTelefono;
                                nuevoRegistro.Correo1 = filaCorreo1;
                                nuevoRegistro.Correo2 = filaCorreo2;
                                nuevoRegistro.IdEmpresa = IdEmpresa;
                                nuevoRegistro.TipoIdentificacion = TipoIdentificacion;
                                // Audit fields are fixed: every raw record is active and created
                                // by "SYSTEM" at the server's local time.
                                nuevoRegistro.Activo = true;
                                nuevoRegistro.UsuarioCreacion = "SYSTEM";
                                nuevoRegistro.FechaCreacion = DateTime.Now;

                                //PASAR LO QUE YA SE LEYÓ DE EXCEL
                                _context.ArchivoPersonas.Add(nuevoRegistro);
                                // The raw copy is committed before any client matching, so it is
                                // kept even when the steps below throw for this row.
                                _context.SaveChanges();

                                //BUSCAR SI EXISTE EL CLIENTE, SI NO EXISTE CREAR UNO NUEVO
                                var ClienteExistente =
                                    _context.Personas.FirstOrDefault(c => c.Activo && c.Ruc == filaRucCedula && c.IdEmpresa == IdEmpresa);

                                // Matching uses the exact identification text plus the company and
                                // the Activo flag. An inactive client with the same number is not
                                // found, so a new active client is created beside it.
                                if (ClienteExistente == null)
                                {
                                    Persona personaDb = new Persona();

                                    // Catalog rows are looked up again for every new client.
                                    // Person-type names are compared in uppercase against
                                    // "NATURAL" and the accented "JURÍDICA".
                                    var tipoNatural =_context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre.ToUpper() == "NATURAL");
                                    var tipoJuridico = _context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre.ToUpper() == "JURÍDICA");

                                    var tipoIdentificacionRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                                    var tipoIdentificacionCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                                    var tipoIdentificacionPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                                    var tipoIdentificacionVentaConsumidor = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                                    var tipoIdentificacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                                    // Input and catalog text are both uppercased and trimmed, so "
                                    // cedula " matches the "Cedula" row ("CEDULA" equals
                                    // "CEDULA"). If no catalog text matches, IdTipoIdentificacion
                                    // keeps its default. If a catalog row that the chain reaches
                                    // is missing, reading its Descripcion throws and the import
                                    // stops.
                                    if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionRuc.Descripcion.ToUpper().Trim())
                                    {
                                        personaDb.IdTipoIdentificacion = tipoIdentificacionRuc.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionCedula.Descripcion.ToUpper().Trim())
                                    {
                                        personaDb.IdTipoIdentificacion = tipoIdentificacionCedula.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionPasaporte.Descripcion.ToUpper().Trim())
                                    {
                                        personaDb.IdTipoIdentificacion = tipoIdentificacionPasaporte.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionVentaConsumidor.Descripcion.ToUpper().Trim())
                                    {
                                        personaDb.IdTipoIdentificacion = tipoIdentificacionVentaConsumidor.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionExterior.Descripcion.ToUpper().Trim())
                                    {
                                        personaDb.IdTipoIdentificacion = tipoIdentificacionExterior.IdTipoIdentificacion;
                                    }

                                    // Person type is matched case-insensitively as "NATURAL",
                                    // "JURÍDICA" or "JURIDICA". Both spellings of the latter map
                                    // to the accented catalog row, and any other text leaves
                                    // IdTipoTipoPersona unset.
                                    if (TipoPersona.Trim() != null && TipoPersona.Trim().ToUpper() == "NATURAL")
                                    {
                                        personaDb.IdTipoTipoPersona = tipoNatural.IdTipoPersona;
                                    }
                                    else if (TipoPersona.Trim() != null)
                                    {
                                        if (TipoPersona.Trim().ToUpper() == "JURÍDICA" || TipoPersona.Trim().ToUpper() == "JURIDICA")
                                        {
                                            personaDb.IdTipoTipoPersona = tipoJuridico.IdTipoPersona;
                                        }
                                    }

                                    // The same identification text is written to Identificacion,
                                    // Ruc and NumIdentificacion. The special-taxpayer and foreign
                                    // flags are forced to false, and resolution number, city and
                                    // mobile are left blank.
                                    personaDb.EsContribuyenteEspecial = false;
                                    personaDb.Identificacion = filaRucCedula;
                                    personaDb.Ruc = filaRucCedula;
                                    personaDb.RazonSocial = filaRazonSocial;
                                    personaDb.NombreComercial = filaNombreComercial;
                                    personaDb.Direccion = filaDireccion;
                                    personaDb.Telefono = filaTelefono;
                                    personaDb.Extranjero = false;
                                    personaDb.Correo = filaCorreo1;
                                    personaDb.Correo2 = filaCorreo2;
                                    personaDb.IdUsuario = IdUsuario;
                                    personaDb.NumIdentificacion = filaRucCedula;
                                    personaDb.NumeroResolucion = "";
                                    personaDb.Ciudad = "";
                                    personaDb.Movil = "";
                                    personaDb.IdEmpresa = IdEmpresa;
                                    personaDb.Activo = true;
                                    personaDb.UsuarioCreacion = "SYSTEM";
                                    personaDb.FechaCreacion = DateTime.Now;

                                    _context.Personas.Add(personaDb);
                                    // The client is saved per row, so a later row with the same
                                    // number in the same file finds it and goes down the update
                                    // branch.
                                    _context.SaveChanges();
                                }
                                else
                                {
                                    //SI EXsISTE, LO ACTUALIZA, Sí HUBIERA CAMBIAOD ALGOD ESDE EL EXCEL

                                    var tipoNatural = _context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre.ToUpper() == "NATURAL");
                                    // Uses the same catalog lookups and mappings as the create
                                    // branch; the two copies must be changed together to keep new
                                    // and existing clients consistent.
                                    var tipoJuridico = _context.TipoPersonas.FirstOrDefault(c => c.Activo && c.Nombre.ToUpper() == "JURÍDICA");

                                    var tipoIdentificacionRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                                    var tipoIdentificacionCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                                    var tipoIdentificacionPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                                    var tipoIdentificacionVentaConsumidor = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                                    var tipoIdentificacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                                    if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionRuc.Descripcion.ToUpper().Trim())
                                    {
                                        ClienteExistente.IdTipoIdentificacion = tipoIdentificacionRuc.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionCedula.Descripcion.ToUpper().Trim())
                                    {
                                        ClienteExistente.IdTipoIdentificacion = tipoIdentificacionCedula.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionPasaporte.Descripcion.ToUpper().Trim())
                                    {
                                        ClienteExistente.IdTipoIdentificacion = tipoIdentificacionPasaporte.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionVentaConsumidor.Descripcion.ToUpper().Trim())
                                    {
                                        ClienteExistente.IdTipoIdentificacion = tipoIdentificacionVentaConsumidor.IdTipoIdentificacion;
                                    }
                                    else if (TipoIdentificacion.ToUpper().Trim() == tipoIdentificacionExterior.Descripcion.ToUpper().Trim())
                                    {
                                        ClienteExistente.IdTipoIdentificacion = tipoIdentificacionExterior.IdTipoIdentificacion;
                                    }

                                    // As in the create branch, unrecognized person-type text
                                    // leaves the existing IdTipoTipoPersona unchanged.
                                    if (TipoPersona.Trim() != null && TipoPersona.Trim().ToUpper() == "NATURAL")
                                    {
                                        ClienteExistente.IdTipoTipoPersona = tipoNatural.IdTipoPersona;
                                    }
                                    else if (TipoPersona.Trim() != null)
                                    {
                                        if (TipoPersona.Trim().ToUpper() == "JURÍDICA" || TipoPersona.Trim().ToUpper() == "JURIDICA")
                                        {
                                            ClienteExistente.IdTipoTipoPersona = tipoJuridico.IdTipoPersona;
                                        }
                                    }

                                    // Every field is overwritten from the sheet, including with
                                    // empty cells. City, mobile and resolution number are cleared
                                    // even if they held values.
                                    ClienteExistente.EsContribuyenteEspecial = false;
                                    ClienteExistente.Identificacion = filaRucCedula;
                                    ClienteExistente.Ruc = filaRucCedula;
                                    ClienteExistente.RazonSocial = filaRazonSocial;
                                    ClienteExistente.NombreComercial = filaNombreComercial;
                                    ClienteExistente.Direccion = filaDireccion;
                                    ClienteExistente.Telefono = filaTelefono;
                                    ClienteExistente.Extranjero = false;
                                    ClienteExistente.Correo = filaCorreo1;
                                    ClienteExistente.Correo2 = filaCorreo2;
                                    ClienteExistente.IdUsuario = IdUsuario;
                                    ClienteExistente.NumIdentificacion = filaRucCedula;
                                    ClienteExistente.NumeroResolucion = "";
                                    ClienteExistente.Ciudad = "";
                                    ClienteExistente.Movil = "";
                                    ClienteExistente.IdEmpresa = IdEmpresa;
                                    ClienteExistente.Activo = true;
                                    // Only the modification audit fields change; the original
                                    // creation user and date are kept.
                                    ClienteExistente.UsuarioModificacion = "SYSTEM";
                                    ClienteExistente.FechaModificacion = DateTime.Now;

                                    // Persists the edits made to ClienteExistente, which was
                                    // loaded through this same context.
                                    _context.SaveChanges();

                                }
                                // Set only after every save for the row has succeeded. A failure
                                // rethrows instead, so no item with CreadaCorrecta false is ever
                                // returned.
                                colorResult.CreadaCorrecta = true;
                                listaItemFilaArchivo.Add(colorResult);
                            }
                        }

                        return listaItemFilaArchivo;
                    }
                }
                catch (Exception ex)
                {
                    var excepcion = "";
                    excepcion = ex.InnerException?.ToString();
                    // Logs the message and stack trace, then rethrows the original exception. Rows
                    // saved before the failure are not rolled back.
                    _logger.Error("ArchivoPersonaClass - RegistrarArchivoAsync: " + ex.Message + " ST: " + ex.StackTrace);
                    throw;
                }
            }
            // Reached when the upload is null or empty, or when the first sheet has no data rows.
            return listaItemFilaArchivo;
            
        }


    }

}
