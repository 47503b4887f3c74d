/*
 * Imports a spreadsheet of billing rows into a billing order, turns the rows of each RUC that
 * matches a registered company into one invoice, and counts a company's authorised documents
 * within its plan period. RegistrarAsync reads the first sheet, saves an OrdenFacturacion header
 * and one FilasOrdenFacturacion per row, and may create Persona records along the way. It then
 * groups the saved rows by RUC and writes a DocumentoCabecera with its DocumentoDetalle lines for
 * each group. All of this runs through one shared Context inside a single database transaction.
 * CantidadDocumentos uses the same context to count authorised documents issued or received in the
 * plan's date range.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaMVC.Views.Helpers;
using ZalviDex.Areas.Seguridad.Controllers;
using MelroraData;
using ExcelDataReader;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.IO;
using System.Threading.Tasks;
using System.Data.Entity;

namespace ZalviDex.Clases
{
    /// <summary>
    /// Holds one Context for its whole lifetime, so every query and SaveChanges in both methods
    /// goes through the same change tracker and the import's transaction.
    /// </summary>
    public class ArchivoOrdenClass
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// Replaced by a fresh instance in the constructor, so the instance created here is never
        /// the one that gets used.
        /// </summary>
        private Context _context = new Context();
        /// <summary>
        /// Not referenced by either method below.
        /// </summary>
        OrdenFacturacionSegController SegOrden = new OrdenFacturacionSegController();

        /// <summary>
        /// Rebuilds both instances set by the field initializers, which leaves the object with a
        /// new context and controller.
        /// </summary>
        public ArchivoOrdenClass()
        {
            _context = new Context();
            SegOrden = new OrdenFacturacionSegController();
        }

        /// <summary>
        /// Returns one view-model item per saved row, carrying the row number, RUC, name found,
        /// total and created invoice id, or an empty list when there is no file, the file is empty,
        /// or its extension is not recognised. The method contains no await, so it runs
        /// synchronously and hands back an already completed task. Any exception after the
        /// transaction starts rolls back every insert and is rethrown.
        /// </summary>
        public async Task<List<ItemFilaArchivoViewModel>> RegistrarAsync(HttpPostedFileBase upload ,long IdTipoArticulo ,DateTime FechaMaximaFacturacion ,string Detail ,long IdUsuario, long IdEmpresa, long IdRegimen ,long IdImpuesto ,long NumSecuenciaOrden)
        {
            var lista = new List<ItemFilaArchivoViewModel>();

            var listaCreada = new List<FilasOrdenFacturacion>();
            DbContextTransaction transaccion = null;
            // Trailing carriage returns and line feeds are removed once here, and this cleaned
            // text is used as the order detail, the row detail prefix, the invoice description and
            // the item detail.
            string CadenaSinEnter = Detail.TrimEnd('\r', '\n');
            // A null upload or a zero-length upload skips all work and ends at the final return
            // with an empty list.
            if (upload != null && upload.ContentLength > 0)
            {

                try
                {
                    Stream stream = upload.InputStream;
                    IExcelDataReader reader = null;
                  
                        // The extension check is case-sensitive, so a file named "DATA.XLSX" falls
                        // to the else branch and produces an empty list.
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
                            return lista;
                        }

                        // With UseHeaderRow set, the first spreadsheet row becomes the column
                        // names and is not iterated below. Data is then read by position: 0 row
                        // number, 1 RUC, 2 row text, 3 quantity, 4 unit value, 5 total.
                        DataSet result = reader.AsDataSet(new ExcelDataSetConfiguration()
                        {
                            ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                            {
                                UseHeaderRow = true
                            }
                        });

                        // Only the first sheet is read. When it has no data rows, control skips
                        // the transaction entirely and reaches the final return with an empty
                        // list.
                        if (result != null && result.Tables[0].Rows.Count > 0)
                        {
                            //Cabecera orden
                            OrdenFacturacion Cabecera = new OrdenFacturacion();
                            Cabecera.FechaMaximaFacturacion = FechaMaximaFacturacion;
                            Cabecera.DetalleFacturas = CadenaSinEnter;
                            Cabecera.CodigoOrden = "";
                            Cabecera.IdTipoArticulo = IdTipoArticulo;
                            Cabecera.IdEmpresa = IdEmpresa;
                            // The order code is the caller's sequence number as text, which
                            // replaces the empty string assigned just above.
                            Cabecera.CodigoOrden = NumSecuenciaOrden.ToString();
                            // A tax or regime id of zero or less leaves the corresponding field
                            // unset.
                            if (IdImpuesto>0)
                            {
                                Cabecera.IdImpuesto = IdImpuesto;
                            } 
                            Cabecera.Activo = true;
                            Cabecera.UsuarioCreacion = "SYSTEM";
                            Cabecera.FechaCreacion = DateTime.Now;
                            Cabecera.FechaEmision = DateTime.Now;
                            if (IdRegimen > 0)
                            {
                                Cabecera.IdRegimen = IdRegimen;
                            }
                            // The transaction starts just before the header insert, so the header,
                            // rows, persons and documents are committed together at the end or
                            // rolled back together.
                            transaccion = _context.Database.BeginTransaction();
                            _context.OrdenFacturacions.Add(Cabecera);
                            // Saving here gives Cabecera its generated IdOrdenFacturacion, which
                            // every row below needs.
                            _context.SaveChanges();
                            // Counts every data row, including skipped ones, but its value is
                            // overwritten on the row by the parsed number below.
                            var Contador = 0;
                            foreach (var item in result.Tables[0].Rows)
                            {
                                var itemLista = new ItemFilaArchivoViewModel();
                                itemLista.CreadaCorrecta = false;
                                // Rows with an empty RUC column are skipped entirely, produce no
                                // view-model item, and only advance the counter.
                                if (((DataRow)item).ItemArray[1].ToString() != "")
                                {
                                    FilasOrdenFacturacion fila = new FilasOrdenFacturacion();
                                    var NumFila = 0;
                                    decimal Cantidad = 0;
                                    decimal ValorUnitario = 0;
                                    decimal Total = 0;

                                    // Each TryParse leaves its variable at 0 when the cell cannot
                                    // be parsed. For example, a blank quantity becomes 0, which
                                    // the invoice detail later turns into a quantity of 1.
                                    int.TryParse(((DataRow)item).ItemArray[0].ToString(), out NumFila);
                                    decimal.TryParse(((DataRow)item).ItemArray[3].ToString(), out Cantidad);
                                    decimal.TryParse(((DataRow)item).ItemArray[4].ToString(), out ValorUnitario);
                                    decimal.TryParse(((DataRow)item).ItemArray[5].ToString(), out Total);

                                    fila.NumFila = Contador;
                                    itemLista.Valor = Total.ToString();
                                    fila.IdOrdenFacturacion = Cabecera.IdOrdenFacturacion;
                                    // The stored row number is the value parsed from column 0, not
                                    // the loop counter assigned a few lines above.
                                    fila.NumFila = NumFila;
                                    fila.RucPersona = ((DataRow)item).ItemArray[1].ToString();
                                    fila.NombrePersona = "";
                                    fila.Cantidad = Cantidad;
                                    fila.ValorUnitario = ValorUnitario;
                                    fila.Total = Total;
                                    // Joins the cleaned order detail and column 2 with a dash, so
                                    // "Cuota" and "Lote A" give "Cuota-Lote A". The same text
                                    // later becomes the invoice line description.
                                    fila.DetalleFila = Cabecera.DetalleFacturas + "-" + ((DataRow)item).ItemArray[2].ToString();
                                    fila.Activo = true;
                                    fila.UsuarioCreacion = "SYSTEM";
                                    fila.FechaCreacion = DateTime.Now;
                                    itemLista.NumFila = fila.NumFila;
                                    itemLista.Detalle = CadenaSinEnter;
                                    itemLista.NumDocumentoCreado = "";
                                    itemLista.IdFilaOrdenFacturacion = 0;
                                    itemLista.NombrePersona = fila.NombrePersona;
                                    itemLista.Ruc = fila.RucPersona;



                                    // Matching uses Contains, so the first active company whose
                                    // RUC includes the cell text as a substring is taken. A
                                    // partial value such as "1790" can therefore match a longer
                                    // RUC.
                                    var existe_empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.Ruc.Contains(fila.RucPersona));

                                    if (existe_empresa != null)
                                    {
                                        itemLista.NombrePersona = existe_empresa.RazonSocial;
                                    }

                                    //validar si la persona existe su usuario
                                    var persona_usuario = RazorIdentityHelper.GetUserByCedula(fila.RucPersona.Trim());

                                    // A Persona is only created here when a user account exists
                                    // for this identification. It is scoped to the importing
                                    // company, so the same RUC may already exist as a Persona
                                    // under another company.
                                    if (persona_usuario != null)
                                    {
                                        var existe_persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.Ruc.Contains(fila.RucPersona));

                                        if (existe_persona == null)
                                        {
                                            // If the "Jurídica" person type or the identification
                                            // type with id 1 is missing, the property access below
                                            // throws and the whole import is rolled back.
                                            var tipopersona = _context.TipoPersonas
                                            .FirstOrDefault(c => c.Activo && c.Nombre == "Jurídica");

                                            var tipo_identificacion = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.IdTipoIdentificacion == 1);


                                            Persona persona = new Persona();
                                            persona.IdTipoIdentificacion = tipo_identificacion.IdTipoIdentificacion;
                                            persona.IdTipoTipoPersona = tipopersona.IdTipoPersona;
                                            persona.EsContribuyenteEspecial = false;
                                            persona.Identificacion = fila.RucPersona;
                                            persona.Ruc = fila.RucPersona;
                                            persona.RazonSocial = persona_usuario.Nombres + " " + persona_usuario.Apellidos;
                                            persona.NombreComercial = persona_usuario.Nombres + " " + persona_usuario.Apellidos;
                                            persona.Direccion = "";
                                            persona.Telefono = persona_usuario.Celular;
                                            persona.Extranjero = false;
                                            persona.Correo = persona_usuario.Email;
                                            persona.Correo2 = "";
                                            persona.IdUsuario = persona_usuario.Id;
                                            persona.NumIdentificacion = fila.RucPersona;
                                            persona.IdEmpresa = IdEmpresa;
                                            persona.Activo = true;
                                            persona.FechaCreacion = DateTime.Now;
                                            persona.UsuarioCreacion = "SYSTEM";
                                            _context.Personas.Add(persona);
                                            _context.SaveChanges();


                                        }
                                    }

                                    // The success flag reflects only whether a matching company
                                    // was found, not whether a Persona exists or an invoice is
                                    // created later.
                                    if (existe_empresa != null)
                                    {
                                        itemLista.CreadaCorrecta = true;
                                    }
                                    else
                                    {
                                        itemLista.CreadaCorrecta= false;
                                    }
                                    // Each saved row is kept in listaCreada for grouping, and its
                                    // generated id is copied to the view-model item so the invoice
                                    // loop can find it again.
                                    if (fila.RucPersona != "")
                                    {
                                        _context.FilasOrdenFacturacions.Add(fila);
                                        _context.SaveChanges();
                                        listaCreada.Add(fila);

                                        itemLista.IdFilaOrdenFacturacion = fila.IdFilaOrdenFacturacion;
                                        lista.Add(itemLista);

                                    }
                                    
                                }
                                Contador++;
                            }

                            // Looked up once for all groups. Its id is read directly when each
                            // invoice header is built, so a missing "Factura" type throws and
                            // rolls back.
                            var tipoDocumento = _context.TipoDocumentos
                                   .FirstOrDefault(c => c.Activo && c.Nombre == "Factura");

                            // Each distinct RUC among the saved rows becomes at most one invoice,
                            // no matter how many rows it had. Two rows for the same RUC give one
                            // invoice with two detail lines.
                            var ListaAgrupada = listaCreada.GroupBy(c => c.RucPersona).ToList();

                            foreach (var itemAgrupado in ListaAgrupada)
                            {
                                // Reloads the group's rows from the database by order id and exact
                                // RUC, so each row has its generated id for the back-link written
                                // later.
                                var listaFilasCreadas = _context.FilasOrdenFacturacions
                                    .Where(c => c.IdOrdenFacturacion == Cabecera.IdOrdenFacturacion && c.RucPersona == itemAgrupado.Key).ToList();

                                var usuarioUsuario = RazorIdentityHelper.GetUserByCedula(itemAgrupado.Key);
                                var existe_empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true 
                                && c.Ruc.Contains(itemAgrupado.Key));

                                var existe_persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.Ruc.Contains(itemAgrupado.Key));
                           
                                var formapago = _context.FormaPagos.FirstOrDefault(c => c.Activo && c.IdFormaPago == 1);

                                var unidadMedida = _context.UnidadMedidas
                                 .FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

                                var tipoArticuloProducto = _context.TipoArticulos
                                    .FirstOrDefault(c => c.Activo && c.Nombre == "Articulo");

                                var tipoArticuloServicio = _context.TipoArticulos
                                    .FirstOrDefault(c => c.Activo && c.Nombre == "Servicio");

                                var impuesto = _context.Impuestos
                                    .FirstOrDefault(c => c.IdImpuesto == IdImpuesto) ?? new Impuesto { Tarifa = 0 };

                                // Covers a RUC that belongs to a registered company but had no
                                // Persona in the importing company. The user's name, phone and
                                // email are preferred, and the company's name and email are used
                                // when no user account is found.
                                if (existe_persona == null && existe_empresa != null)
                                {
                                    var tipopersona = _context.TipoPersonas
                                            .FirstOrDefault(c => c.Activo && c.Nombre == "Jurídica");

                                    //Se Crea la persona ya que no existe pero su RUC existe.
                                    Persona persona = new Persona();
                                    persona.IdTipoTipoPersona = tipopersona.IdTipoPersona;
                                    persona.EsContribuyenteEspecial = false;
                                    persona.Identificacion = existe_empresa.Ruc;
                                    persona.Ruc = existe_empresa.Ruc;
                                    persona.RazonSocial = usuarioUsuario != null ? usuarioUsuario.Nombres + " " + usuarioUsuario.Apellidos : existe_empresa.RazonSocial;
                                    persona.NombreComercial = usuarioUsuario != null ? usuarioUsuario.Nombres + " " + usuarioUsuario.Apellidos : existe_empresa.RazonSocial;
                                    persona.Direccion = "";
                                    persona.Telefono = usuarioUsuario?.Celular;
                                    persona.Extranjero = false;
                                    persona.Correo = usuarioUsuario?.Email ?? existe_empresa.Correo;
                                    persona.Correo2 = "";
                                    persona.IdUsuario = usuarioUsuario?.Id;
                                    persona.NumIdentificacion = existe_empresa.Ruc;
                                    persona.IdEmpresa = IdEmpresa;
                                    persona.Activo = true;
                                    persona.FechaCreacion = DateTime.Now;
                                    persona.UsuarioCreacion = "SYSTEM";
                                    _context.Personas.Add(persona);
                                    _context.SaveChanges();
                                    existe_persona = persona;
                                }

                                // A RUC with no matching company gets no invoice. Its rows stay
                                // saved in the order, and its view-model item keeps the plain
                                // detail text.
                                if (existe_empresa != null && existe_persona != null)
                                {
                                    // Provisional subtotal taken from the spreadsheet's total
                                    // column (column 5). It is replaced after the detail loop by
                                    // sums built from unit value times quantity.
                                    var ComprobantevIva12 = listaFilasCreadas.Sum(c => c.Total);

                                    //Insertar cabecera del documento
                                    var Empresa = _context.Empresas
                       .FirstOrDefault(c => c.Activo &&  c.IdEmpresa == IdEmpresa);

                                    DocumentoCabecera documentoCabecera = new DocumentoCabecera();
                                    documentoCabecera.IdTipoDocumento = tipoDocumento.IdTipoDocumento;
                                    documentoCabecera.IdEmpresa = IdEmpresa;
                                    // The invoice issue date is the order header's creation time,
                                    // so every invoice from one import shares the same date.
                                    documentoCabecera.FechaEmision = Cabecera.FechaCreacion.HasValue ? Cabecera.FechaCreacion.GetValueOrDefault() : DateTime.Now;
                                    documentoCabecera.IdPersona = existe_persona.IdPersona;
                                    documentoCabecera.Descripcion = CadenaSinEnter;

                                    documentoCabecera.FechaVencimiento = Cabecera.FechaMaximaFacturacion;
                                  
                                    documentoCabecera.DireccionMatriz = Empresa.Direccion;
                                    documentoCabecera.Info1Direccion = "";
                                    documentoCabecera.Info2Email = "";
                                    documentoCabecera.IdImpuestoOrdenFacturacion = IdImpuesto;
                                    // Uses the active payment method with id 1 when it exists, and
                                    // otherwise writes id 1 directly.
                                    if (formapago != null)
                                    {
                                        documentoCabecera.IdFormaPago = formapago.IdFormaPago;
                                    }
                                    else
                                    {
                                        documentoCabecera.IdFormaPago = 1;
                                    }

                                    if (IdRegimen > 0)
                                    {
                                        documentoCabecera.IdRegimen = IdRegimen;
                                    }

                                    documentoCabecera.IdTipoDocumentoModificado = null;
                                    documentoCabecera.ComprobanteModifica = null;
                                    documentoCabecera.RazonModificacion = null;
                                    documentoCabecera.ClaveAccesoXML = null;
                                    documentoCabecera.ComprobantevSubtotal = ComprobantevIva12;
                                    // Provisional figures that let the header be saved to get its
                                    // id. With a 12 rate and a provisional subtotal of 100, the
                                    // total becomes 112 and the later tax line sets the tax to
                                    // 13.44. All of these are recomputed after the detail loop.
                                    if (impuesto.Tarifa > 0)
                                    {
                                        documentoCabecera.ComprobantevIvatotal = ComprobantevIva12 * impuesto.Tarifa.GetValueOrDefault() / 100;
                                    }

                                    documentoCabecera.ComprobantevSubtotal0 = 0;


                                    if (impuesto.Tarifa > 0)
                                    {
                                        documentoCabecera.ComprobantevTotal = ComprobantevIva12 + (ComprobantevIva12 * impuesto.Tarifa.GetValueOrDefault()) / 100;
                                    }else
                                    {
                                        documentoCabecera.ComprobantevTotal = ComprobantevIva12;
                                    }



                                    // With a zero rate, the whole provisional subtotal is placed
                                    // in the zero-rate field, and the tax field is left as the
                                    // earlier branches set it.
                                    if (impuesto.Tarifa == 0)
                                    {
                                        documentoCabecera.ComprobantevSubtotal0 = ComprobantevIva12;

                                    }else
                                    {
                                        documentoCabecera.ComprobantevIvatotal = documentoCabecera.ComprobantevTotal * impuesto.Tarifa.GetValueOrDefault() / 100;
                                    }

                                    documentoCabecera.EsOrdenFacturacionCargada = true;
                                    documentoCabecera.IdEmpresaReceptora = existe_empresa.IdEmpresa;
                                    documentoCabecera.Activo = true;
                                    documentoCabecera.UsuarioCreacion = "SYSTEM";
                                    documentoCabecera.FechaCreacion = DateTime.Now;

                                    // Saving here assigns IdDocumentoCabecera, which each detail
                                    // line and the order row back-link need.
                                    _context.DocumentoCabecera.Add(documentoCabecera);
                                    _context.SaveChanges();



                                    // Running subtotals split by tax treatment: lines taxed at a
                                    // positive rate, zero-rate lines, and lines whose tax is named
                                    // "NO OBJETO DE IVA". Each line goes into at most one bucket.
                                    decimal ComprobantevSubtotal0 = 0;
                                    decimal ComprobantevIvatotal = 0;
                                    decimal ComprobantevSubtotalNoIva= 0;

                                    foreach (var item in listaFilasCreadas)
                                    {
                                        var personaValidarRucExiste = _context.Personas
                                        .FirstOrDefault(c => c.IdEmpresa == IdEmpresa && c.Activo && c.Ruc.Contains(itemAgrupado.Key));
                                        if (personaValidarRucExiste != null)
                                        {

                                            DocumentoDetalle documentoDetalle = new DocumentoDetalle();
                                            documentoDetalle.IdDocumentoCabecera = documentoCabecera.IdDocumentoCabecera;
                                            // A zero or negative quantity, including an unparsable
                                            // cell, is billed as 1, so the line subtotal equals
                                            // the unit value.
                                            if (item.Cantidad > 0)
                                            {
                                                documentoDetalle.Cantidad = item.Cantidad;
                                            }
                                            else
                                            {
                                                documentoDetalle.Cantidad = 1;
                                            }


                                            if (unidadMedida != null)
                                            {
                                                documentoDetalle.IdUnidadMedida = unidadMedida.IdUnidadMedida;
                                            }

                                            documentoDetalle.Precio = item.ValorUnitario;
                                            documentoDetalle.IdRetenFuente = 0;
                                            documentoDetalle.IdRetenIva = 0;
                                            documentoDetalle.Descuento = 0;
                                            // Subtotal and total are both unit value times
                                            // quantity with no discount or withholding. For
                                            // example, 3 × 25.50 gives 76.50, whatever column 5
                                            // held.
                                            documentoDetalle.SubTotal = item.ValorUnitario * documentoDetalle.Cantidad;
                                            documentoDetalle.Total = item.ValorUnitario * documentoDetalle.Cantidad;
                                            documentoDetalle.DetalleDocumento = item.DetalleFila;
                                            documentoDetalle.Activo = true;
                                            documentoDetalle.UsuarioCreacion = "SYSTEM";
                                            documentoDetalle.FechaCreacion = DateTime.Now;


                                            if (impuesto != null)
                                            {
                                                if (impuesto.Tarifa > 0)
                                                {
                                                    ComprobantevIvatotal = ComprobantevIvatotal + documentoDetalle.SubTotal;
                                                }

                                                // A line is counted as zero-rate only when the rate
                                                // is 0 and the tax is not named "NO OBJETO DE IVA".
                                                // A tax with that name goes to the no-IVA bucket.
                                                if (impuesto.Tarifa == 0 && impuesto.Nombre != "NO OBJETO DE IVA")
                                                {
                                                    ComprobantevSubtotal0 = ComprobantevSubtotal0 + documentoDetalle.SubTotal;
                                                }

                                                if (impuesto.Nombre == "NO OBJETO DE IVA")
                                                {
                                                    ComprobantevSubtotalNoIva = ComprobantevSubtotalNoIva + documentoDetalle.SubTotal;
                                                }
                                            }


                                            _context.DocumentoDetalles.Add(documentoDetalle);
                                            _context.SaveChanges();


                                            // Links the order row to the created invoice header.
                                            // The value stored is the detail's header id, not the
                                            // detail line id.
                                            var FilaOrden = _context.FilasOrdenFacturacions
                                                .FirstOrDefault(c => c.IdFilaOrdenFacturacion == item.IdFilaOrdenFacturacion);
                                            if (FilaOrden!= null)
                                            {
                                                FilaOrden.IdDocumentoGenerado = documentoDetalle.IdDocumentoCabecera;
                                                _context.SaveChanges();
                                            }

                                            //Cuando se crea se actualiza el detalle de la lista para mostrar el mensaje de que se creo correctamente el detalle
                                            foreach (var itemLista in lista)
                                            {
                                                // Searches active persons in any company. An item is
                                                // marked as invoiced only when its row id matches
                                                // the current row, so items of other rows are left
                                                // unchanged.
                                                var ExistePersonaLista = _context.Personas
                                                    .FirstOrDefault(c => c.Activo && c.Ruc.Contains(itemLista.Ruc));

                                                if (itemLista.IdFilaOrdenFacturacion == item.IdFilaOrdenFacturacion && ExistePersonaLista != null)
                                                {
                                                    itemLista.Detalle = "Factura creada conrrectamente";
                                                    itemLista.IdDocumentoGenerado = documentoCabecera.IdDocumentoCabecera;
                                                }
                                            }


                                        }
                                    }

                                    // Final totals replace the provisional ones. The subtotal is
                                    // the sum of the three buckets, the tax is subtotal × rate /
                                    // 100 when the rate is positive, and the total is subtotal
                                    // plus tax. For example, lines of 100 and 30 at rate 12 give a
                                    // subtotal of 130, a tax of 15.60 and a total of 145.60.
                                    documentoCabecera.ComprobantevSubtotal0 = ComprobantevSubtotal0;
                                    documentoCabecera.ComprobantevSubtotal12 = ComprobantevIvatotal;
                                    documentoCabecera.ComprobantevSubtotalNoIva = ComprobantevSubtotalNoIva;
                                    documentoCabecera.ComprobantevSubtotal = ComprobantevSubtotal0 + ComprobantevIvatotal + ComprobantevSubtotalNoIva;

                                    if (impuesto.Tarifa > 0)
                                    {
                                        documentoCabecera.ComprobantevIvatotal = documentoCabecera.ComprobantevSubtotal * impuesto.Tarifa.GetValueOrDefault()/100;
                                    }

                                    // With a zero rate, this adds whatever tax value the header
                                    // already holds, since no branch above assigns it in that
                                    // case.
                                    documentoCabecera.ComprobantevTotal = (documentoCabecera.ComprobantevSubtotal + documentoCabecera.ComprobantevIvatotal);
                                    _context.SaveChanges();
                                }
                            }

                        // Commits the order, rows, persons, invoices and back-links as one unit,
                        // and returns the items that were updated during the invoice loop.
                        transaccion.Commit();
                        return lista;
                        }

                    }
                catch (Exception e)
                {
                    // The transaction is null when the failure happens before it started, for
                    // example while the spreadsheet is being read. In that case nothing is rolled
                    // back, and the exception is still rethrown.
                    transaccion?.Rollback();
                    throw;
                }



            }


            // Reached for a missing or empty upload, or for a first sheet with no data rows.
            return lista;
        }

        /// <summary>
        /// Returns 0 when the company has no active plan or when any query throws, because the
        /// count is only assigned after both queries succeed.
        /// </summary>
        public Int32 CantidadDocumentos(long IdEmpresa)
        {
            int comprobantes = 0;
            try
            {
                // Takes the first active plan of the company. Its start and end dates bound both
                // counts below, with both ends included.
                var PlanxUsuario = _context.PlanesxUsuarios.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa);
                if (PlanxUsuario != null)
                {
                    DateTime FechaInicio = PlanxUsuario.FechaInicialPlan;
                    DateTime FechaFinal = PlanxUsuario.FechaFinalPlan;


                    // Counts active, authorised documents issued by the company whose
                    // authorisation date falls within the plan period.
                    var ListaDocumentosPlanxUsuario = _context.DocumentoCabecera
                   .Where(c => c.Activo && c.DocAutorizado==true && c.IdEmpresa == IdEmpresa
                   && (c.FechaAutorizacion >= FechaInicio && c.FechaAutorizacion <= FechaFinal)).ToList();

                    int RecibidosSRI = ListaDocumentosPlanxUsuario.Count();

                    // Counts active, authorised documents within the same period whose receiving
                    // company is this one, such as invoices produced by the import above.
                    var ListaDocumentosDirectos = _context.DocumentoCabecera
                        .Where(c => c.Activo && c.DocAutorizado == true &&
                        (c.FechaAutorizacion >= FechaInicio && c.FechaAutorizacion <= FechaFinal) && c.IdEmpresaReceptora == IdEmpresa).ToList();



                    // A document whose issuer and receiver are both this company matches both
                    // queries and is counted twice. For example, 5 issued and 3 received give 8.
                    comprobantes = RecibidosSRI + ListaDocumentosDirectos.Count();
                }
                 return comprobantes;
              
            }
            catch (Exception e)
            {
                // The exception is swallowed here, and the caller sees 0 in place of an error.
                return comprobantes;
            }
           
        }
    }
}
