/*
 * Creates, reads, edits, totals and prints invoices for the company of the current user, all
 * through the shared `_context`. Every amount comes from `Linea`, which prices one line, and from
 * `Totalizar`, which groups line subtotals by tax code and rate. `Copiar` then writes those totals
 * onto a `DocumentoCabecera`. Creating a document, editing it and removing a line all end by
 * recomputing the header totals this way. Reads go through `Mapear` for the edit form,
 * `LlenarReporte` for the RIDE, and `ListarDocumentosElectronicos` with `FiltrarEstado` and
 * `GetConteoDocumentos` for the list tabs. Helpers such as `Auditar` only change tracked entities;
 * nothing is stored until a public method calls `SaveChanges`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;
using Efacturity.Logic.Services;
using Efacturity.Models;

namespace Efacturity.Logic
{
    /// <summary>
    /// Facturas de la empresa del usuario: crearlas con su numeración, leerlas para revisarlas, los cálculos de líneas y
    /// totales por tarifa de IVA (reglas del SRI), y los clientes que se crean desde el formulario.
    /// </summary>
    public partial class DocumentosElectronicosClient : ClienteBase
    {
        /// <summary>Línea: subtotal = cantidad × precio − descuento (el descuento es un porcentaje del bruto); IVA = subtotal × tarifa del producto.</summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data, long IdEmpresa)
        {
            // Only an active product of the caller's company is accepted, and its `Impuesto` is
            // loaded eagerly so that `Linea` can read the rate. Any other id gives an unsuccessful
            // response instead of an exception.
            var producto = _context.Productos.Include("Impuesto").FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdProducto == data.IdProducto);
            if (producto == null)
                return new DocumentoElectronicoSubtotalesRespuesta { Exitoso = false, Mensaje = "Escoja un producto de la empresa." };
            // Quantity, price and discount are used as given here; the range checks run only when
            // a document is saved. The response fields are copied one by one from the line model
            // that `Linea` returns.
            var linea = Linea(data.Cantidad, data.Precio, data.Descuento, producto.Impuesto);
            return new DocumentoElectronicoSubtotalesRespuesta
            {
                Exitoso = true, Subtotal = linea.Subtotal, ValorDescuento = linea.ValorDescuento,
                PorcentajeIva = linea.PorcentajeIva, Iva = linea.Ivatotal, Total = linea.Total
            };
        }

        /// <summary>Totales del documento: la base de cada tarifa es la suma de los subtotales de sus líneas y su IVA se calcula sobre esa base.</summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(List<ItemDocumentCabeceraModel> items, long IdEmpresa)
        {
            // A null item list is treated as empty, so the result then has every total at zero.
            var ids = (items ?? new List<ItemDocumentCabeceraModel>()).Select(c => c.IdProducto).ToList();
            // The products are matched by company only, without an `Activo` filter, and mapped to
            // their tax. `ToDictionary` keys on the product id, so each id appears at most once
            // even when several items repeat it.
            var impuestos = _context.Productos.Include("Impuesto").Where(c => c.IdEmpresa == IdEmpresa && ids.Contains(c.IdProducto)).ToDictionary(c => c.IdProducto, c => c.Impuesto);
            // Items whose product was not found in the company are silently left out of the totals
            // instead of failing the call.
            var lineas = (items ?? new List<ItemDocumentCabeceraModel>()).Where(c => impuestos.ContainsKey(c.IdProducto))
                .Select(c => (impuestos[c.IdProducto], Linea(c.Cantidad, c.Precio, c.Descuento, impuestos[c.IdProducto]))).ToList();
            return Totalizar(lineas);
        }

        /// <summary>
        /// Looks up the ids of the active taxes whose `Codigo` is "8" and "5", the codes that
        /// `Totalizar` books as 8 % and 5 %. `FirstOrDefault` on a projected id yields 0 when no
        /// such tax exists, so callers get 0 rather than null.
        /// </summary>
        public ImpuestosId getIdImpuestosList()
        {
            return new ImpuestosId
            {
                IdImpuestoIva8 = _context.Impuestos.Where(c => c.Activo && c.Codigo == "8").Select(c => c.IdImpuesto).FirstOrDefault(),
                IdImpuestoIva5 = _context.Impuestos.Where(c => c.Activo && c.Codigo == "5").Select(c => c.IdImpuesto).FirstOrDefault()
            };
        }

        /// <summary>Guarda la factura (cabecera, líneas, información adicional) con el siguiente número de su establecimiento y punto de venta.</summary>
        public DocumentoElectronicoModel CrearDocumento(DocumentoElectronicoModel modelo)
        {
            // The company comes from the user's first active `UsuariosxEmpresas` row, not from the
            // model, so a client cannot create a document for another company by changing ids.
            long IdUsuario = GetIdUsuario();
            var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var respuesta = new DocumentoElectronicoModel { Exitoso = false };
            if (usuario == null) { respuesta.Mensaje = "El usuario no pertenece a una empresa."; return respuesta; }
            long IdEmpresa = usuario.IdEmpresa;
            // Null entries and items with no product (`IdProducto` 0 or less) are dropped before
            // validation. A form made only of empty rows therefore fails with the "at least one
            // item" message.
            var items = (modelo.Items ?? new List<ItemDocumentCabeceraModel>()).Where(c => c != null && c.IdProducto > 0).ToList();
            using var transaccion = _context.Database.BeginTransaction(); // el número se lee y se incrementa sin que otro documento lo tome a la vez
            // Validation reports failure only through `respuesta.Mensaje`. The tuple holds nulls
            // when validation stops early, so nothing from it may be used before the check below.
            var (persona, establecimiento, puntoVenta, tipoDocumento, secuencia, productos) = ValidarNuevaFactura(modelo, IdEmpresa, items, respuesta);
            // Returning here skips `Commit`. The `using` declaration then disposes the
            // transaction, which rolls back anything done inside it.
            if (respuesta.Mensaje != null) return respuesta;

            // Indexing `productos` cannot miss here: validation already rejected any item whose
            // product is not in the dictionary. Each line keeps the form item, the product and its
            // computed values, because the header totals and the stored details both need them.
            var lineas = items.Select(c => (Item: c, Producto: productos[c.IdProducto], Linea: Linea(c.Cantidad, c.Precio, c.Descuento, productos[c.IdProducto].Impuesto))).ToList();
            var totales = Totalizar(lineas.Select(c => (c.Producto.Impuesto, c.Linea)).ToList());
            var empresa = _context.Empresas.Find(IdEmpresa);
            // A default `DateTime` means the form sent no date, so the emission date becomes now.
            // A missing due date then falls back to that emission date.
            var fechaEmision = modelo.FechaEmision == default(DateTime) ? DateTime.Now : modelo.FechaEmision;
            // The number joins establishment code, point-of-sale code and the sequence padded to
            // nine digits. For example, codes "001" and "002" with sequence 45 give
            // "001-002-000000045".
            var cabecera = new DocumentoCabecera
            {
                Activo = true, IdEmpresa = IdEmpresa, IdUsuario = IdUsuario, IdTipoDocumento = tipoDocumento.IdTipoDocumento, IdPersona = persona.IdPersona,
                IdEstablecimiento = establecimiento.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdFormaPago = modelo.IdFormaPago,
                Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9"),
                FechaEmision = fechaEmision, FechaVencimiento = modelo.FechaVencimiento == default(DateTime) ? fechaEmision : modelo.FechaVencimiento,
                DiasCredito = modelo.DiasCredito, Descripcion = modelo.Descripcion, DireccionMatriz = empresa.Direccion,
                Info1Direccion = persona.Direccion, Info2Email = persona.Correo,
                FechaCreacion = DateTime.Now, UsuarioCreacion = System.Web.HttpContext.Current?.User?.Identity?.Name
            };
            // The header totals are filled in before the first save so that the row is inserted
            // complete.
            Copiar(totales, cabecera);
            // The sequence is advanced only after its current value went into `Secuencial`. The
            // tracked `secuencia` row is written by the same `SaveChanges` that inserts the
            // header, inside the transaction.
            secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
            _context.DocumentoCabecera.Add(cabecera);
            // This first save is needed to get the generated `IdDocumentoCabecera`. The detail
            // rows and the additional information below point to that key.
            _context.SaveChanges();

            foreach (var c in lineas)
            {
                // A blank item description falls back to the product name. The stored values come
                // from `Linea`, so they are the same amounts that were summed into the header.
                _context.DocumentoDetalles.Add(new DocumentoDetalle
                {
                    Activo = true, IdDocumentoCabecera = cabecera.IdDocumentoCabecera, IdProducto = c.Producto.IdProducto, IdUnidadMedida = c.Producto.IdUnidadMedida,
                    DetalleDocumento = string.IsNullOrWhiteSpace(c.Item.Descripcion) ? c.Producto.Nombre : c.Item.Descripcion,
                    Cantidad = c.Item.Cantidad, Precio = c.Item.Precio, Descuento = c.Item.Descuento, ValorDescuento = c.Linea.ValorDescuento,
                    SubTotal = c.Linea.Subtotal, Total = c.Linea.Total, FechaCreacion = DateTime.Now, UsuarioCreacion = cabecera.UsuarioCreacion
                });
            }

            GuardarInformacionAdicional(modelo, IdEmpresa, tipoDocumento.IdTipoDocumento, cabecera.IdDocumentoCabecera);
            // The second save stores the details and the additional fields. Only after it succeeds
            // does `Commit` make the header, details and sequence increment permanent together.
            _context.SaveChanges();
            transaccion.Commit();

            respuesta.Exitoso = true;
            respuesta.IdDocumentoCabecera = cabecera.IdDocumentoCabecera;
            respuesta.Secuencial = cabecera.Secuencial;
            respuesta.Mensaje = "Se registro correctamente el Documento";
            return respuesta;
        }

        /// <summary>
        /// Lo que se revisa antes de crear una factura o una factura de reembolso: items, cliente, establecimiento, punto de venta,
        /// forma de pago, valores de las líneas, productos de la empresa y numeración de facturas; el error queda en respuesta.Mensaje.
        /// </summary>
        private (Persona, Establecimiento, PuntoVenta, TipoDocumento, SecuenciaDocumentos, Dictionary<long, Producto>) ValidarNuevaFactura(DocumentoElectronicoModel modelo, long IdEmpresa, List<ItemDocumentCabeceraModel> items, DocumentoElectronicoModel respuesta)
        {
            // The client and the establishment must be active and belong to the company. The point
            // of sale only has to be active and belong to the chosen establishment, which is
            // itself tied to the company.
            var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdPersona == modelo.IdPersona);
            var establecimiento = _context.Establecimientos.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);
            var puntoVenta = _context.PuntoVentas.FirstOrDefault(c => c.Activo && c.IdPuntoVenta == modelo.IdPuntoVenta && c.IdEstablecimiento == modelo.IdEstablecimiento);
            // The document type is the active SRI type named "Factura". That single row is used
            // both for the header and to find the numbering row.
            var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Factura" && c.DocumentoSri == true);

            // The else-if chain records only the first failing check, so its order decides which
            // message the user sees. The discount is a percentage and must lie between 0 and 100
            // inclusive; the quantity must be positive and the price may be zero.
            if (items.Count == 0) respuesta.Mensaje = "Factura debe tener al menos un item agregado.";
            else if (persona == null) respuesta.Mensaje = "Verifique que la persona sea la correcta.";
            else if (establecimiento == null) respuesta.Mensaje = "Verifique que el establecimiento sea el correcto.";
            else if (puntoVenta == null) respuesta.Mensaje = "Verifique que el punto de venta sea el correcto.";
            else if (modelo.IdFormaPago == null || !_context.FormaPagos.Any(c => c.Activo && c.IdFormaPago == modelo.IdFormaPago)) respuesta.Mensaje = "Verifique que la forma de pago sea correcta.";
            else if (items.Any(c => c.Cantidad <= 0 || c.Precio < 0 || c.Descuento < 0 || c.Descuento > 100)) respuesta.Mensaje = "Verifique la cantidad, el precio y el descuento de cada item.";
            // Returning `default` gives a tuple of nulls, which is why the caller must test
            // `Mensaje` first.
            if (respuesta.Mensaje != null) return default;

            var ids = items.Select(c => c.IdProducto).ToList();
            var productos = _context.Productos.Include("Impuesto").Where(c => c.Activo && c.IdEmpresa == IdEmpresa && ids.Contains(c.IdProducto)).ToDictionary(c => c.IdProducto);
            // This one check covers products of another company, inactive products and unknown ids
            // alike.
            if (items.Any(c => !productos.ContainsKey(c.IdProducto))) { respuesta.Mensaje = "Escoja productos de la empresa."; return default; }

            var secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento
                && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);
            // A missing numbering row only sets the message; the tuple is still returned, and the
            // caller stops on the message.
            if (secuencia == null) respuesta.Mensaje = "No hay numeración de facturas para el establecimiento y punto de venta escogidos.";
            return (persona, establecimiento, puntoVenta, tipoDocumento, secuencia, productos);
        }

        /// <summary>Los valores de los campos adicionales que la empresa definió para el tipo de documento.</summary>
        private void GuardarInformacionAdicional(DocumentoElectronicoModel modelo, long IdEmpresa, long IdTipoDocumento, long IdCabecera)
        {
            // Only the first active field definition of the company for this document type is
            // used. Without one, no additional information row is written at all.
            var campos = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdTipoDocumento == IdTipoDocumento);
            if (campos != null)
            {
                var adicional = new CabeceraCamposInformacionAdicional { Activo = true, IdCabecera = IdCabecera, IdTipoDocumento = IdTipoDocumento, IdCamposInformacionAdicional = campos.IdCamposInformacionAdicional, FechaCreacion = DateTime.Now };
                // The ten numbered properties are copied by name through reflection. Both types
                // must declare `_1` to `_10`, or `GetProperty` returns null and the call throws.
                for (int i = 1; i <= 10; i++)
                    typeof(CabeceraCamposInformacionAdicional).GetProperty("ContenidoInformacionAdicional_" + i)
                        .SetValue(adicional, typeof(DocumentoElectronicoModel).GetProperty("InformacionAdicional_" + i).GetValue(modelo));
                // The row is only added here. It is stored by the caller's next `SaveChanges`,
                // inside the caller's transaction.
                _context.CabeceraCamposInformacionAdicionals.Add(adicional);
            }
        }

        /// <summary>La factura de la empresa del usuario para revisarla; null si no existe o ya está autorizada.</summary>
        public DocumentoElectronicoModel GetDatosDocumentElectronico(long IdDocumentoCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            var documento = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera && c.IdEmpresa == IdEmpresa);
            // Authorized documents are hidden from review in the same way as missing ones: both
            // return null, so the caller cannot tell the two apart.
            if (documento == null || documento.DocAutorizado == true) return null;
            return Mapear(documento, IdEmpresa);
        }

        /// <summary>Un documento creado por una orden de facturación, para la empresa que la cargó o la que lo recibe.</summary>
        public DocumentoElectronicoModel GetDatosDocumentOrdenFacturacion(long IdDocumentoCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            // Unlike `GetDatosDocumentElectronico`, the receiving company may also open the
            // document, authorized documents are not excluded, and a miss throws instead of
            // returning null.
            var documento = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera && (c.IdEmpresa == IdEmpresa || c.IdEmpresaReceptora == IdEmpresa));
            if (documento == null) throw new InvalidOperationException("No existe el documento " + IdDocumentoCabecera + " para la empresa del usuario.");
            return Mapear(documento, IdEmpresa);
        }

        /// <summary>Lo que le falta al documento para poder enviarse al SRI.</summary>
        public List<ErroresDocumentos> ObtenerErroresDocumento(DocumentoElectronicoModel modelo)
        {
            var errores = new List<ErroresDocumentos>();
            // Every check runs, so one call can return several missing fields at once. This
            // differs from the first-failure-only validation used when a document is created.
            void Falta(bool condicion, string campo, string mensaje) { if (condicion) errores.Add(new ErroresDocumentos { Campo = campo, Mensaje = mensaje }); }
            // The client is looked up by id alone, with no company or `Activo` filter.
            var persona = _context.Personas.FirstOrDefault(c => c.IdPersona == modelo.IdPersona);
            Falta(string.IsNullOrEmpty(modelo.Secuencial), "Secuencial", "El documento no tiene número: agréguele la secuencia.");
            Falta(modelo.IdEstablecimiento == null || modelo.IdEstablecimiento <= 0, "Establecimiento", "El documento no tiene establecimiento.");
            Falta(modelo.IdPuntoVenta == null || modelo.IdPuntoVenta <= 0, "Punto de venta", "El documento no tiene punto de venta.");
            Falta(modelo.IdFormaPago == null || modelo.IdFormaPago <= 0, "Forma de pago", "El documento no tiene forma de pago.");
            Falta(persona == null, "Cliente", "El documento no tiene cliente.");
            // The `persona != null` guard keeps a missing client from being reported twice under
            // "Cliente".
            Falta(persona != null && string.IsNullOrWhiteSpace(persona.Ruc), "Cliente", "El cliente no tiene identificación.");
            Falta(modelo.Items == null || modelo.Items.Count == 0, "Detalle", "El documento no tiene items.");
            // The total comes from the model as sent, not from its items, so a model whose items
            // were never totalled fails this check.
            Falta(modelo.ComprobantevTotal <= 0, "Total", "El total del documento debe ser mayor que cero.");
            return errores;
        }

        /// <summary>Crea un cliente de la empresa desde el formulario de la factura.</summary>
        public RegistroPersonaRespuestaModel CrearPersona(ItemPersonaViewModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            // The identification is trimmed before it is checked, stored and compared for
            // duplicates, so surrounding spaces never create a second client.
            string ruc = (modelo.Ruc ?? "").Trim();
            // Identification type 1 must have 13 digits and type 2 must have 10. Any other type
            // gets `largo` 0, which skips the length and digit check. For example, type 2 with
            // "17123" is rejected with "La identificación debe tener 10 dígitos."
            int largo = modelo.IdTipoIdentificacion == 1 ? 13 : modelo.IdTipoIdentificacion == 2 ? 10 : 0;
            if (IdEmpresa == 0 || ruc == "" || string.IsNullOrWhiteSpace(modelo.RazonSocial))
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = "La identificación y la razón social son obligatorias." };
            if (largo > 0 && (ruc.Length != largo || !ruc.All(char.IsDigit)))
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = "La identificación debe tener " + largo + " dígitos." };
            // Duplicates are looked for only among active clients of the same company with exactly
            // the trimmed identification.
            if (_context.Personas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.Ruc == ruc))
                return new RegistroPersonaRespuestaModel { Exitoso = false, Mensaje = "Ya existe un cliente con la identificación " + ruc + "." };
            // The same trimmed value fills `Ruc`, `Identificacion` and `NumIdentificacion`.
            // `NombreComercial` falls back to the trimmed company name only when it is null; an
            // empty string is kept as sent.
            var persona = _context.Personas.Add(new Persona
            {
                Activo = true, IdEmpresa = IdEmpresa, IdTipoTipoPersona = modelo.IdTipoTipoPersona, IdTipoIdentificacion = modelo.IdTipoIdentificacion, IdRegimen = modelo.IdRegimen,
                Ruc = ruc, Identificacion = ruc, NumIdentificacion = ruc, RazonSocial = modelo.RazonSocial.Trim(), NombreComercial = modelo.NombreComercial ?? modelo.RazonSocial.Trim(),
                Direccion = modelo.Direccion, Telefono = modelo.Telefono, Correo = modelo.Correo, Correo2 = modelo.Correo2,
                Extranjero = modelo.Extranjero == true, EsContribuyenteEspecial = modelo.EsContribuyenteEspecial == true, EsCliente = true,
                FechaCreacion = DateTime.Now, UsuarioCreacion = System.Web.HttpContext.Current?.User?.Identity?.Name
            });
            // After `SaveChanges` the tracked `persona` holds its generated `IdPersona`, which the
            // response returns so the form can select the new client.
            _context.SaveChanges();
            return new RegistroPersonaRespuestaModel { Exitoso = true, Mensaje = "Cliente registrado.", IdPersona = persona.IdPersona, RazonSocial = persona.RazonSocial };
        }

        /// <summary>
        /// Builds the form model from a stored header. `IdEmpresaXUsuario` is the caller's company,
        /// which differs from `IdEmpresa` when the receiving company opens an order document. The
        /// number of decimals defaults to 2 when the issuing company is not found.
        /// </summary>
        private DocumentoElectronicoModel Mapear(DocumentoCabecera documento, long IdEmpresaUsuario)
        {
            long IdUsuario = GetIdUsuario();
            var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);
            var empresa = _context.Empresas.Find(documento.IdEmpresa);
            // Each detail is loaded with its product and that product's tax, because both the
            // items and the recomputed 5 % and general-rate totals need the rate.
            var detalles = _context.DocumentoDetalles.Include("Producto.Impuesto").Where(c => c.Activo && c.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
            var modelo = new DocumentoElectronicoModel
            {
                IdDocumentoCabecera = documento.IdDocumentoCabecera, IdEmpresa = documento.IdEmpresa, IdEmpresaXUsuario = IdEmpresaUsuario, IdEmpresaReceptora = documento.IdEmpresaReceptora,
                IdTipoDocumento = documento.IdTipoDocumento, IdPersona = documento.IdPersona, IdEstablecimiento = documento.IdEstablecimiento, IdPuntoVenta = documento.IdPuntoVenta,
                IdFormaPago = documento.IdFormaPago, TodosEstablecimientos = usuario?.TodosEstablecimientos == true, NumeroDecimales = empresa?.NumDecimales ?? 2,
                FechaEmision = documento.FechaEmision, FechaVencimiento = documento.FechaVencimiento ?? documento.FechaEmision, DiasCredito = documento.DiasCredito,
                Descripcion = documento.Descripcion, Secuencial = documento.Secuencial, ClaveAccesoXML = documento.ClaveAccesoXML,
                DocEnviar = documento.DocEnviar, DocFirmado = documento.DocFirmado, DocAutorizado = documento.DocAutorizado, DocAnulado = documento.DocAnulado,
                EsOrdenFacturacionCargada = documento.EsOrdenFacturacionCargada, NombrePersona = documento.Persona?.RazonSocial, RUC = documento.Persona?.Ruc,
                NombreEmpresa = empresa?.RazonSocial, NombreEmpresaReceptora = documento.EmpresaReceptora?.RazonSocial,
                NombreFormaPago = documento.FormaPago?.Nombre, TipoDocumento = _context.TipoDocumentos.Where(c => c.IdTipoDocumento == documento.IdTipoDocumento).Select(c => c.Nombre).FirstOrDefault(),
                ComprobantevSubtotal = documento.ComprobantevSubtotal, ComprobantevSubtotal0 = documento.ComprobantevSubtotal0, ComprobantevSubtotal12 = documento.ComprobantevSubtotal12,
                ComprobantevSubtotal8 = documento.ComprobantevSubtotalIva8 ?? 0, ComprobantevIvatotal8 = documento.ComprobantevIvatotalIva8 ?? 0,
                ComprobantevSubtotalNoIva = documento.ComprobantevSubtotalNoIva ?? 0, ComprobantevSubtotalExcento = documento.ComprobantevSubtotalExcento ?? 0,
                ComprobantevIvatotal = documento.ComprobantevIvatotal, TotalDescuento = documento.ComprobantevDescuentoTotal, ComprobantevTotal = documento.ComprobantevTotal
            };
            modelo.Items.AddRange(detalles.Select(Item));
            // El 5 % no tiene columna en la cabecera: su base y su IVA salen de las líneas.
            if (detalles.All(c => c.Producto?.Impuesto != null))
            {
                // The line models are rebuilt from the stored subtotal and discount. `Totalizar`
                // recomputes each rate's IVA from the summed bases, so the figures shown can
                // differ by a cent from the per-line IVA amounts.
                var totales = Totalizar(detalles.Select(d => (d.Producto.Impuesto, new ItemDocumentCabeceraModel { Subtotal = d.SubTotal, ValorDescuento = d.ValorDescuento ?? 0, Ivatotal = d.Total - d.SubTotal })).ToList());
                modelo.ComprobantevSubtotal5 = totales.ComprobantevSubtotal5;
                modelo.ComprobantevIvatotal5 = totales.ComprobantevIvatotal5;
                modelo.ComprobantevIvatotal12 = totales.ComprobantevIvatotal12;
                modelo.PorcentajeIvaGeneral = totales.PorcentajeIvaGeneral;
            }
            // These flags only turn on when a base is positive, so a rate whose lines all have
            // zero subtotals stays hidden.
            modelo.TieneComprobantevSubtotalIva5 = modelo.ComprobantevSubtotal5 > 0;
            modelo.TieneComprobantevSubtotalIva8 = modelo.ComprobantevSubtotal8 > 0;
            modelo.DocCobrado = documento.DocCobrado;
            // The error list comes from the messages left by the SRI pipeline, not from
            // `ObtenerErroresDocumento`.
            modelo.ErroresDocumentos = ErroresEnvio(documento);
            return modelo;
        }

        /// <summary>Una línea guardada (de factura, o de reembolso copiada en una DocumentoDetalle) como línea del formulario.</summary>
        private static ItemDocumentCabeceraModel Item(DocumentoDetalle d) => new ItemDocumentCabeceraModel
        {
            IdDocumentoDetalle = d.IdDocumentoDetalle, IdProducto = d.IdProducto ?? 0, NombreProducto = d.Producto?.Nombre ?? d.DetalleDocumento, Descripcion = d.DetalleDocumento,
            Cantidad = d.Cantidad, Precio = d.Precio, PrecioManual = d.Producto?.PrecioManual, Descuento = d.Descuento, ValorDescuento = d.ValorDescuento ?? 0,
            Subtotal = d.SubTotal, PorcentajeIva = d.Producto?.Impuesto?.Tarifa ?? 0, NombreImpuesto = d.Producto?.Impuesto?.Nombre, Ivatotal = d.Total - d.SubTotal, Total = d.Total
        };

        /// <summary>
        /// Each step rounds to two decimals with halves away from zero. For example, 3 × 10.00 with
        /// a 10 % discount and a 15 % tax gives a discount of 3.00, a subtotal of 27.00, IVA of
        /// 4.05 and a total of 31.05. A null tax counts as rate 0.
        /// </summary>
        internal static ItemDocumentCabeceraModel Linea(decimal cantidad, decimal precio, decimal porcentajeDescuento, Impuesto impuesto)
        {
            decimal bruto = cantidad * precio;
            decimal valorDescuento = Math.Round(bruto * porcentajeDescuento / 100m, 2, MidpointRounding.AwayFromZero);
            decimal subtotal = Math.Round(bruto - valorDescuento, 2, MidpointRounding.AwayFromZero);
            decimal tarifa = impuesto?.Tarifa ?? 0;
            decimal iva = Math.Round(subtotal * tarifa / 100m, 2, MidpointRounding.AwayFromZero);
            return new ItemDocumentCabeceraModel { Cantidad = cantidad, Precio = precio, Descuento = porcentajeDescuento, ValorDescuento = valorDescuento, Subtotal = subtotal, PorcentajeIva = tarifa, Ivatotal = iva, Total = subtotal + iva };
        }

        /// <summary>
        /// Suma las bases por tarifa (código de porcentaje del SRI: 0 = 0 %, 2/3/4 = tarifa general, 5 = 5 %, 8 = 8 %, 6 = no objeto, 7 = exento)
        /// y calcula el IVA de cada tarifa sobre su base.
        /// </summary>
        internal static DocumentoElectronicoTotalesRespuesta Totalizar(List<(Impuesto Impuesto, ItemDocumentCabeceraModel Linea)> lineas)
        {
            var r = new DocumentoElectronicoTotalesRespuesta();
            // Lines are grouped by both code and rate, and a null tax falls into code "0" with
            // rate 0. A code shared by two rates therefore gives two groups, each with its own
            // rounding.
            foreach (var grupo in lineas.GroupBy(c => new { Codigo = c.Impuesto?.Codigo ?? "0", Tarifa = c.Impuesto?.Tarifa ?? 0 }))
            {
                decimal baseImponible = grupo.Sum(c => c.Linea.Subtotal);
                // IVA is rounded once per group rather than once per line. For example, two 0.10
                // lines at 15 % give 0.03 here, while `Linea` rounds each line to 0.02, a line sum
                // of 0.04.
                decimal iva = Math.Round(baseImponible * grupo.Key.Tarifa / 100m, 2, MidpointRounding.AwayFromZero);
                switch (grupo.Key.Codigo)
                {
                    // Codes "2", "3" and "4" all accumulate into the general-rate fields.
                    // `PorcentajeIvaGeneral` keeps the rate of the last such group visited.
                    case "2": case "3": case "4":
                        r.ComprobantevSubtotal12 += baseImponible; r.ComprobantevIvatotal12 += iva; r.PorcentajeIvaGeneral = grupo.Key.Tarifa; break;
                    case "5": r.ComprobantevSubtotal5 += baseImponible; r.ComprobantevIvatotal5 += iva; break;
                    case "8": r.ComprobantevSubtotal8 += baseImponible; r.ComprobantevIvatotal8 += iva; break;
                    case "6": r.ComprobantevSubtotalNoIva += baseImponible; break;
                    case "7": r.ComprobantevSubtotalExcento += baseImponible; break;
                    // Code "0" and any code not listed above are booked as 0 % base.
                    default: r.ComprobantevSubtotal0 += baseImponible; break;
                }
                // The overall subtotal and IVA add up every group, whatever its code.
                r.ComprobantevSubtotal += baseImponible;
                r.ComprobantevIvatotal += iva;
            }
            // The discount total is informational only: each subtotal already has its discount
            // taken off, so the document total is just bases plus IVA.
            r.ComprobantevDescuentoTotal = lineas.Sum(c => c.Linea.ValorDescuento);
            r.ComprobantevTotal = r.ComprobantevSubtotal + r.ComprobantevIvatotal;
            return r;
        }

        /// <summary>
        /// The header has no 5 % or general-rate IVA column, so those values are not stored;
        /// readers rebuild them from the lines. `ComprobantevSubSinImpuesto` and
        /// `ComprobantevSubtotal` both receive the sum of all bases.
        /// </summary>
        private static void Copiar(DocumentoElectronicoTotalesRespuesta t, DocumentoCabecera c)
        {
            c.ComprobantevSubtotal0 = t.ComprobantevSubtotal0;
            c.ComprobantevSubtotal12 = t.ComprobantevSubtotal12;
            c.ComprobantevSubtotalIva8 = t.ComprobantevSubtotal8;
            c.ComprobantevIvatotalIva8 = t.ComprobantevIvatotal8;
            c.ComprobantevSubtotalNoIva = t.ComprobantevSubtotalNoIva;
            c.ComprobantevSubtotalExcento = t.ComprobantevSubtotalExcento;
            c.ComprobantevSubSinImpuesto = t.ComprobantevSubtotal;
            c.ComprobantevSubtotal = t.ComprobantevSubtotal;
            c.ComprobantevIvatotal = t.ComprobantevIvatotal;
            c.ComprobantevDescuentoTotal = t.ComprobantevDescuentoTotal;
            c.ComprobantevTotal = t.ComprobantevTotal;
        }

        /// <summary>
        /// Los datos del RIDE de la factura (de la empresa del usuario): emisor, comprador, autorización, totales por tarifa,
        /// campos adicionales y líneas, con dos decimales.
        /// </summary>
        public void GetDatosReporteDocumentosElectronicos(ref ReporteDocumentoElectronico reporte, long IdDocumentoCabecera, long IdUsuario)
        {
            // The document may belong to any company of the user, as issuer or as receiver.
            // `First` throws when none matches, so a document the user cannot see raises an
            // exception here.
            var idEmpresas = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).Select(c => c.IdEmpresa).ToList();
            var d = _context.DocumentoCabecera.Include("Empresa").Include("Persona").Include("FormaPago").Include("Establecimiento")
                .First(c => c.IdDocumentoCabecera == IdDocumentoCabecera && (idEmpresas.Contains(c.IdEmpresa.Value) || idEmpresas.Contains(c.IdEmpresaReceptora.Value)));
            var lineas = _context.DocumentoDetalles.Include("Producto.Impuesto").Where(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera).ToList();
            LlenarReporte(reporte, d, lineas);
        }

        /// <summary>Los parámetros y las líneas del RIDE de una factura (también de la de reembolso, copiada en una DocumentoCabecera).</summary>
        private void LlenarReporte(ReporteDocumentoElectronico reporte, DocumentoCabecera d, List<DocumentoDetalle> lineas)
        {
            // Amounts are printed with two decimals and a period under the invariant culture, and
            // null prints as "0.00". For example, 4.05 prints as "4.05".
            string V(decimal? valor) => (valor ?? 0m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            // `Base` and `Iva` filter lines by rate rather than by tax code. A line without a
            // product or tax counts as rate 0, and line IVA is again taken as `Total − SubTotal`.
            decimal Base(decimal tarifa) => lineas.Where(c => (c.Producto?.Impuesto?.Tarifa ?? 0m) == tarifa).Sum(c => c.SubTotal);
            decimal Iva(decimal tarifa) => lineas.Where(c => (c.Producto?.Impuesto?.Tarifa ?? 0m) == tarifa).Sum(c => c.Total - c.SubTotal);
            // The general rate is the highest line rate other than 0, 5 and 8, or 15 when no line
            // has one. For example, lines at 0 % and 15 % give 15. Lines at only 0 % and 5 % also
            // give 15, so the general-rate base prints "0.00".
            var tarifaGeneral = lineas.Select(c => c.Producto?.Impuesto?.Tarifa ?? 0m).Where(t => t != 0m && t != 5m && t != 8m).DefaultIfEmpty(15m).Max();

            reporte.ClaveAccesoXML = d.ClaveAccesoXML;
            reporte.ImpresionPos = d.Empresa.ImpresionPos == true;
            reporte.Par_EmpresaRuc = d.Empresa.Ruc;
            reporte.Par_Secuencial = d.Secuencial;
            // The authorization number printed is the access key, and only once the document is
            // authorized; before that it is empty.
            reporte.Par_NumAutorizacion = d.DocAutorizado == true ? d.ClaveAccesoXML : "";
            reporte.Par_FechaHora = d.FechaAutorizacion?.ToString("dd/MM/yyyy HH:mm:ss") ?? "";
            reporte.Par_EmpresaRazonSocial = d.Empresa.RazonSocial;
            reporte.Par_EmpresaNombreComercial = d.Empresa.NombreComercial ?? "";
            reporte.Par_EmpresaDireccion = d.Empresa.Direccion ?? "";
            reporte.Par_EmpresaEstablecimiento = d.Establecimiento?.Direccion ?? d.Empresa.Direccion ?? "";
            reporte.Par_EmpresaObligado = d.Empresa.ObligadoLlevarContabilidad == true ? "SI" : "NO";
            reporte.Par_RazonSocialComprador = d.Persona.RazonSocial;
            reporte.Par_IdentificacionComprador = d.Persona.Ruc;
            reporte.Par_FechaEmision = d.FechaEmision.ToString("dd/MM/yyyy");
            reporte.Par_DireccionComprador = d.Persona.Direccion ?? "";
            reporte.Par_NumGuia = "";
            reporte.Subtotal12 = V(Base(tarifaGeneral));
            // The 0 %, no-object, exempt, subtotal, discount and total figures come from the
            // stored header. The 5 %, 8 % and general-rate figures are summed from the lines.
            reporte.Par_Subtotal0 = V(d.ComprobantevSubtotal0);
            reporte.Par_Subtotal5 = V(Base(5m));
            reporte.Par_Subtotal8 = V(Base(8m));
            reporte.Par_SubTotalNoObjeto = V(d.ComprobantevSubtotalNoIva);
            reporte.Par_SubtotalExentoIva = V(d.ComprobantevSubtotalExcento);
            reporte.Par_SubtotalSinImpuesto = V(d.ComprobantevSubtotal);
            reporte.Par_Descuento = V(d.ComprobantevDescuentoTotal);
            reporte.Par_Iva12 = V(Iva(tarifaGeneral));
            reporte.Par_Iva5 = V(Iva(5m));
            reporte.Par_Iva8 = V(Iva(8m));
            reporte.Par_PorcentajeIVA = tarifaGeneral.ToString("0.##");
            reporte.Par_Total = V(d.ComprobantevTotal);
            reporte.Par_Notas = d.Descripcion ?? "";
            // A stored image path becomes a file URI so the report engine can load the logo from
            // disk.
            reporte.Par_ImagenEmpresa = string.IsNullOrEmpty(d.Empresa.RutaImagen) ? "" : "file:///" + d.Empresa.RutaImagen;
            reporte.Par_Correo = d.Persona.Correo ?? "";
            reporte.Par_Regimen = "";
            reporte.Par_FormaPago = d.FormaPago?.Nombre ?? "";
            reporte.Par_AgenteRetencion = "";
            reporte.Par_ContribuyenteEspecial = "";
            var nombres = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdEmpresa == d.IdEmpresa && c.IdTipoDocumento == d.IdTipoDocumento);
            var contenidos = _context.CabeceraCamposInformacionAdicionals.FirstOrDefault(c => c.Activo && c.IdCabecera == d.IdDocumentoCabecera && c.IdTipoDocumento == d.IdTipoDocumento);
            // Labels and values of the ten additional fields are copied by reflection into
            // `Par_NombreInfo1`–`10` and `Par_ContenidoInfo1`–`10`. A missing definition row,
            // missing content row or null value prints as an empty string.
            for (int i = 1; i <= 10; i++)
            {
                typeof(ReporteDocumentoElectronico).GetProperty("Par_NombreInfo" + i).SetValue(reporte, nombres == null ? "" : (string)typeof(CamposInformacionAdicional).GetProperty("NombreInformacionAdicional_" + i).GetValue(nombres) ?? "");
                typeof(ReporteDocumentoElectronico).GetProperty("Par_ContenidoInfo" + i).SetValue(reporte, contenidos == null ? "" : (string)typeof(CabeceraCamposInformacionAdicional).GetProperty("ContenidoInformacionAdicional_" + i).GetValue(contenidos) ?? "");
            }
            // The line "IVA 12" column shows the IVA of every nonzero rate, including 5 % and 8 %.
            // The line total column is the subtotal before IVA. Quantities drop trailing zeros, so
            // 2.50 prints as "2.5".
            reporte.DetalleDocumentoElectronico = lineas.Select(c => new ReporteDocumentoElectronicoDetalle
            {
                CodPrincipal = c.Producto?.Codigo ?? "", CodAuxiliar = c.Producto?.CodigoAuxiliar ?? "", Descripcion = c.Producto?.Nombre ?? c.DetalleDocumento,
                Cantidad = c.Cantidad.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), PrecioUnitario = V(c.Precio), Descuento = V(c.ValorDescuento),
                PorcentajeDescuento = V(c.Descuento), ValorIva0 = (c.Producto?.Impuesto?.Tarifa ?? 0m) == 0m ? V(c.SubTotal) : V(0m),
                ValorIva12 = (c.Producto?.Impuesto?.Tarifa ?? 0m) == 0m ? V(0m) : V(c.Total - c.SubTotal), Total = V(c.SubTotal)
            }).ToList();
        }

        /// <summary>
        /// Documentos de la empresa del usuario emitidos entre las fechas, con sus filtros. Estado (o la pestaña):
        /// "noenviados" (sin autorizar), "autorizados", "anulados", "cobrados", "errores" (con errores del envío al SRI); vacío, todos.
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> ListarDocumentosElectronicos(DateTime? desde, DateTime? hasta, string estado, string tab, string codigo, long? IdTipoDocumento, long? IdPersona, long? IdFormaPago)
        {
            long IdEmpresa = GetIdEmpresa();
            // Both ends work on whole days, and `fin` is exclusive, so the `hasta` day is
            // included. With no `hasta`, one day is subtracted from `MaxValue` before adding one
            // back; calling `AddDays(1)` on `MaxValue`'s date would throw.
            DateTime inicio = (desde ?? DateTime.MinValue).Date, fin = (hasta ?? DateTime.MaxValue.AddDays(-1)).Date.AddDays(1);
            var consulta = _context.DocumentoCabecera.Include("Persona").Include("FormaPago")
                .Where(c => c.Activo && c.IdEmpresa == IdEmpresa && c.FechaEmision >= inicio && c.FechaEmision < fin);
            // Comparing a null id with `> 0` is false, so a null filter, like 0, applies no
            // condition.
            if (IdTipoDocumento > 0) consulta = consulta.Where(c => c.IdTipoDocumento == IdTipoDocumento);
            if (IdPersona > 0) consulta = consulta.Where(c => c.IdPersona == IdPersona);
            if (IdFormaPago > 0) consulta = consulta.Where(c => c.IdFormaPago == IdFormaPago);
            // The code must match the whole `Secuencial` exactly, for example "001-002-000000045".
            if (!string.IsNullOrEmpty(codigo)) consulta = consulta.Where(c => c.Secuencial == codigo);
            // All document type names are loaded once, so the projection below looks them up in
            // memory instead of querying once per row.
            var tipos = _context.TipoDocumentos.ToDictionary(c => c.IdTipoDocumento, c => c.Nombre);
            // `ToList` runs the query before the projection, because `ErroresEnvio` and the
            // dictionary lookup cannot be translated to SQL. Rows are ordered by newest emission
            // first and then by the higher id.
            var lista = consulta.OrderByDescending(c => c.FechaEmision).ThenByDescending(c => c.IdDocumentoCabecera).ToList().Select(c => new DocumentoElectronicoModel
            {
                IdDocumentoCabecera = c.IdDocumentoCabecera, IdEmpresa = c.IdEmpresa, IdEmpresaXUsuario = IdEmpresa, IdTipoDocumento = c.IdTipoDocumento, IdPersona = c.IdPersona,
                IdEstablecimiento = c.IdEstablecimiento, IdPuntoVenta = c.IdPuntoVenta, IdFormaPago = c.IdFormaPago,
                Secuencial = c.Secuencial, ClaveAccesoXML = c.ClaveAccesoXML, FechaEmision = c.FechaEmision, FechaVencimiento = c.FechaVencimiento ?? c.FechaEmision,
                DiasCredito = c.DiasCredito, Descripcion = c.Descripcion,
                DocEnviar = c.DocEnviar, DocFirmado = c.DocFirmado, DocAutorizado = c.DocAutorizado, DocAnulado = c.DocAnulado, DocCobrado = c.DocCobrado,
                EsOrdenFacturacionCargada = c.EsOrdenFacturacionCargada, NombrePersona = c.Persona?.RazonSocial, RUC = c.Persona?.Ruc,
                NombreFormaPago = c.FormaPago?.Nombre, TipoDocumento = tipos.TryGetValue(c.IdTipoDocumento, out var tipo) ? tipo : "",
                ComprobantevSubtotal = c.ComprobantevSubtotal, ComprobantevSubtotal0 = c.ComprobantevSubtotal0, ComprobantevSubtotal12 = c.ComprobantevSubtotal12,
                ComprobantevSubtotal8 = c.ComprobantevSubtotalIva8 ?? 0, ComprobantevIvatotal8 = c.ComprobantevIvatotalIva8 ?? 0,
                ComprobantevSubtotalNoIva = c.ComprobantevSubtotalNoIva ?? 0, ComprobantevSubtotalExcento = c.ComprobantevSubtotalExcento ?? 0,
                ComprobantevIvatotal = c.ComprobantevIvatotal, TotalDescuento = c.ComprobantevDescuentoTotal, ComprobantevTotal = c.ComprobantevTotal,
                ErroresDocumentos = ErroresEnvio(c)
            }).ToList();
            return FiltrarEstado(lista, estado, tab);
        }

        private static IEnumerable<DocumentoElectronicoModel> FiltrarEstado(List<DocumentoElectronicoModel> lista, string estado, string tab)
        {
            // A non-empty `estado` takes precedence over `tab`, and matching ignores case. If both
            // are empty or null, the switch falls to the default and returns the list unfiltered.
            switch ((string.IsNullOrEmpty(estado) ? tab : estado)?.ToLower())
            {
                // Annulled documents are left out of "noenviados" and "autorizados" but not out of
                // "cobrados".
                case "noenviados": return lista.Where(c => c.DocAutorizado != true && c.DocAnulado != true).ToList();
                case "autorizados": return lista.Where(c => c.DocAutorizado == true && c.DocAnulado != true).ToList();
                case "anulados": return lista.Where(c => c.DocAnulado == true).ToList();
                case "cobrados": return lista.Where(c => c.DocCobrado == true).ToList();
                case "errores": return lista.Where(TieneErrores).ToList();
                default: return lista;
            }
        }

        /// <summary>Contadores de las pestañas sobre los documentos listados.</summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<DocumentoElectronicoModel> documentos)
        {
            // The counters use the same predicates as `FiltrarEstado`, so a tab's count matches
            // the rows that filter returns. "Emitidos" is every non-annulled document.
            return new DocumentosElectronicosConteoPorGrupoModel
            {
                NumDocsEmitidos = documentos.Count(c => c.DocAnulado != true),
                NumDocsNoEnviados = documentos.Count(c => c.DocAutorizado != true && c.DocAnulado != true),
                NumDocsAnulados = documentos.Count(c => c.DocAnulado == true),
                NumDocsCobrados = documentos.Count(c => c.DocCobrado == true),
                NumDocsErrores = documentos.Count(TieneErrores)
            };
        }

        /// <summary>Marca como cobrada una factura de la empresa que no está anulada.</summary>
        public ModeloBaseRespuesta AplicarCobro(long IdDocumentoCabecera)
        {
            // `DocumentoEmpresa` limits the lookup to active documents of the caller's company.
            // The three checks run in order: missing, annulled, already collected.
            var documento = DocumentoEmpresa(IdDocumentoCabecera);
            if (documento == null) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "No existe el documento." };
            if (documento.DocAnulado == true) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "No se puede cobrar un documento anulado." };
            if (documento.DocCobrado == true) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "El documento " + documento.Secuencial + " ya está cobrado." };
            documento.DocCobrado = true;
            Auditar(documento);
            _context.SaveChanges();
            return new ModeloBaseRespuesta { Exitoso = true, Mensaje = "Documento " + documento.Secuencial + " cobrado." };
        }

        /// <summary>Anula los documentos escogidos de la empresa (los que ya estaban anulados se dejan como están).</summary>
        public ModeloBaseRespuesta AnularDocumentosElectronicos(long[] ids)
        {
            long IdEmpresa = GetIdEmpresa();
            // A null id array is treated as empty. Ids of other companies or of inactive documents
            // are simply not found.
            var lista = (ids ?? new long[0]).ToList();
            var documentos = _context.DocumentoCabecera.Where(c => c.Activo && c.IdEmpresa == IdEmpresa && lista.Contains(c.IdDocumentoCabecera)).ToList();
            if (documentos.Count == 0) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "Escoja los documentos que va a anular." };
            // Documents that were already annulled are not touched, but the count in the message
            // still includes them.
            foreach (var documento in documentos.Where(c => c.DocAnulado != true))
            {
                documento.DocAnulado = true;
                Auditar(documento);
            }
            _context.SaveChanges();
            return new ModeloBaseRespuesta { Exitoso = true, Mensaje = documentos.Count + " documento(s) anulado(s)." };
        }

        /// <summary>
        /// Guarda los cambios de un documento que aún no está autorizado ni anulado: cliente, forma de pago, fechas,
        /// descripción y líneas (las que traen IdDocumentoDetalle se actualizan, las demás se agregan); recalcula los totales.
        /// </summary>
        public DocumentoElectronicoModel EditarDocumento(DocumentoElectronicoModel modelo, long IdUsuario)
        {
            var respuesta = new DocumentoElectronicoModel { Exitoso = false, IdDocumentoCabecera = modelo.IdDocumentoCabecera };
            // `FirstOrDefault` yields 0 when the user has no active company. No document matches
            // company 0, so the call ends with "No existe el documento".
            long IdEmpresa = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).Select(c => c.IdEmpresa).FirstOrDefault();
            var documento = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdDocumentoCabecera == modelo.IdDocumentoCabecera);
            if (documento == null) { respuesta.Mensaje = "No existe el documento."; return respuesta; }
            if (documento.DocAutorizado == true) { respuesta.Mensaje = "No se puede editar documentos ya autorizados."; return respuesta; }
            if (documento.DocAnulado == true) { respuesta.Mensaje = "No se puede editar un documento anulado."; return respuesta; }
            var items = (modelo.Items ?? new List<ItemDocumentCabeceraModel>()).Where(c => c != null && c.IdProducto > 0).ToList();
            // The client and payment method are checked only when they are sent with a positive
            // id. An absent value keeps the stored one instead of failing.
            if (modelo.IdPersona > 0 && !_context.Personas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdPersona == modelo.IdPersona)) { respuesta.Mensaje = "Verifique que la persona sea la correcta."; return respuesta; }
            if (modelo.IdFormaPago > 0 && !_context.FormaPagos.Any(c => c.Activo && c.IdFormaPago == modelo.IdFormaPago)) { respuesta.Mensaje = "Verifique que la forma de pago sea correcta."; return respuesta; }
            if (items.Any(c => c.Cantidad <= 0 || c.Precio < 0 || c.Descuento < 0 || c.Descuento > 100)) { respuesta.Mensaje = "Verifique la cantidad, el precio y el descuento de cada item."; return respuesta; }
            var ids = items.Select(c => c.IdProducto).ToList();
            var productos = _context.Productos.Include("Impuesto").Where(c => c.Activo && c.IdEmpresa == IdEmpresa && ids.Contains(c.IdProducto)).ToDictionary(c => c.IdProducto);
            if (items.Any(c => !productos.ContainsKey(c.IdProducto))) { respuesta.Mensaje = "Escoja productos de la empresa."; return respuesta; }

            string usuario = System.Web.HttpContext.Current?.User?.Identity?.Name;
            if (modelo.IdPersona > 0) documento.IdPersona = modelo.IdPersona;
            if (modelo.IdFormaPago > 0) documento.IdFormaPago = modelo.IdFormaPago;
            // Default dates leave the stored dates unchanged. `DiasCredito` and `Descripcion`, by
            // contrast, are always overwritten, so a null description clears the stored one.
            if (modelo.FechaEmision != default(DateTime)) documento.FechaEmision = modelo.FechaEmision;
            if (modelo.FechaVencimiento != default(DateTime)) documento.FechaVencimiento = modelo.FechaVencimiento;
            documento.DiasCredito = modelo.DiasCredito;
            documento.Descripcion = modelo.Descripcion;
            // Only the document's active lines are candidates for update. Stored lines that are
            // missing from the request stay as they are; removing a line goes through
            // `EliminarItemDocumento`.
            var lineas = _context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
            foreach (var item in items)
            {
                var producto = productos[item.IdProducto];
                var linea = Linea(item.Cantidad, item.Precio, item.Descuento, producto.Impuesto);
                // An item with no `IdDocumentoDetalle`, or one that matches no active line of this
                // document, becomes a new line. A line id from another document therefore cannot
                // update that document.
                var detalle = lineas.FirstOrDefault(c => item.IdDocumentoDetalle > 0 && c.IdDocumentoDetalle == item.IdDocumentoDetalle);
                if (detalle == null)
                {
                    detalle = new DocumentoDetalle { Activo = true, IdDocumentoCabecera = documento.IdDocumentoCabecera, FechaCreacion = DateTime.Now, UsuarioCreacion = usuario };
                    _context.DocumentoDetalles.Add(detalle);
                }
                else
                {
                    detalle.FechaModificacion = DateTime.Now;
                    detalle.UsuarioModificacion = usuario;
                }
                detalle.IdProducto = producto.IdProducto;
                detalle.IdUnidadMedida = producto.IdUnidadMedida;
                detalle.DetalleDocumento = string.IsNullOrWhiteSpace(item.Descripcion) ? producto.Nombre : item.Descripcion;
                detalle.Cantidad = item.Cantidad; detalle.Precio = item.Precio; detalle.Descuento = item.Descuento; detalle.ValorDescuento = linea.ValorDescuento;
                detalle.SubTotal = linea.Subtotal; detalle.Total = linea.Total;
            }
            // Changes are saved before `Recalcular`, because `Recalcular` reads the lines back
            // from the database and would otherwise miss new or changed rows.
            _context.SaveChanges();
            Recalcular(documento);
            Auditar(documento);
            _context.SaveChanges();
            respuesta.Exitoso = true;
            respuesta.Mensaje = "Cambios guardados exitosamente";
            return respuesta;
        }

        /// <summary>Quita una línea de un documento que aún no está autorizado y recalcula sus totales.</summary>
        public ModeloBaseRespuesta EliminarItemDocumento(long IdDocumentoDetalle)
        {
            // The line is found by id first, and ownership is then checked through its header's
            // company. A line of another company gives the same "No existe el item" message as a
            // missing line.
            var detalle = _context.DocumentoDetalles.FirstOrDefault(c => c.Activo && c.IdDocumentoDetalle == IdDocumentoDetalle);
            var documento = detalle == null ? null : DocumentoEmpresa(detalle.IdDocumentoCabecera);
            if (documento == null) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "No existe el item." };
            if (documento.DocAutorizado == true || documento.DocAnulado == true) return new ModeloBaseRespuesta { Exitoso = false, Mensaje = "No se puede editar documentos ya autorizados o anulados." };
            // The line is deactivated rather than deleted, and it is saved before `Recalcular` so
            // that the active-line query no longer includes it.
            detalle.Activo = false;
            detalle.FechaEliminacion = DateTime.Now;
            detalle.UsuarioEliminacion = System.Web.HttpContext.Current?.User?.Identity?.Name;
            _context.SaveChanges();
            Recalcular(documento);
            Auditar(documento);
            _context.SaveChanges();
            return new ModeloBaseRespuesta { Exitoso = true, Mensaje = "Item eliminado." };
        }

        private DocumentoCabecera DocumentoEmpresa(long IdDocumentoCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            return _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdDocumentoCabecera == IdDocumentoCabecera);
        }

        private void Recalcular(DocumentoCabecera documento)
        {
            // Totals are rebuilt from the stored line subtotals and discounts, without repricing
            // the lines. Lines without a product or tax count at rate 0 under code "0".
            var detalles = _context.DocumentoDetalles.Include("Producto.Impuesto").Where(c => c.Activo && c.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
            Copiar(Totalizar(detalles.Select(d => (d.Producto?.Impuesto, new ItemDocumentCabeceraModel { Subtotal = d.SubTotal, ValorDescuento = d.ValorDescuento ?? 0 })).ToList()), documento);
        }

        /// <summary>
        /// Only sets the audit fields; the caller's `SaveChanges` stores them.
        /// </summary>
        private static void Auditar(DocumentoCabecera documento)
        {
            documento.FechaModificacion = DateTime.Now;
            documento.UsuarioModificacion = System.Web.HttpContext.Current?.User?.Identity?.Name;
        }

        /// <summary>Los mensajes que dejó el envío al SRI (XML, firma, recepción/autorización, RIDE).</summary>
        private static List<ErroresDocumentos> ErroresEnvio(DocumentoCabecera d)
        {
            var errores = new List<ErroresDocumentos>();
            // Blank messages are skipped, so a document with no errors yields an empty list. The
            // order is XML, signature, SRI, then RIDE.
            void Agregar(string campo, string mensaje) { if (!string.IsNullOrWhiteSpace(mensaje)) errores.Add(new ErroresDocumentos { Campo = campo, Mensaje = mensaje }); }
            Agregar("XML", d.MensajeErrorDocXmlGenerado);
            Agregar("Firma", d.MensajeErrorocFirmado);
            Agregar("SRI", d.MensajeErrorDocAutorizado);
            Agregar("RIDE", d.MensajeErrorDocRide);
            return errores;
        }

        /// <summary>
        /// Annulled documents never count as having errors, whatever messages they keep.
        /// </summary>
        private static bool TieneErrores(DocumentoElectronicoModel c) => c.DocAnulado != true && c.ErroresDocumentos != null && c.ErroresDocumentos.Count > 0;
    }
}
