/*
 * Runs pre-send and post-send checks on electronic documents: invoices, reimbursement invoices,
 * credit notes, debit notes, withholding vouchers, remission guides and settlements. Each public
 * method takes one header id and loads that header, its lines and the lookup rows it needs through
 * the shared context. It then walks a fixed sequence of guards and returns a ModeloBaseRespuesta
 * as soon as one fails, with a Spanish text in Mensaje and, in most cases, Exitoso set to false.
 * An exception raised inside the guards is caught and becomes a generic validation-failure
 * message. The methods share nothing but the context and can be called in any order.
 */
using AgricolaData.Entities;
using Efacturity.Logic.General;
using Efacturity.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace ZalviDex.Clases
{


    /// <summary>
    /// Groups the validators around one context. Each method is self-contained and reports its
    /// outcome only through the returned model. Exceptions thrown inside a method's checks do not
    /// escape to the caller.
    /// </summary>
    public class ValidarDocumentosClass
    {
        /// <summary>
        /// Every query in the class runs through this context. The constructor assigns a fresh one,
        /// so each validator instance reads through its own.
        /// </summary>
        ApoloData.Context _context = new ApoloData.Context();

        public ValidarDocumentosClass()
        {
            _context = new ApoloData.Context();
        }

        /// <summary>
        /// Checks an invoice header before sending. It loads the active header and its active
        /// lines, then rejects voided, already authorized or establishment-less headers. It then
        /// splits on EsOrdenFacturacionCargada. Ordinary invoices get the issuing company's
        /// signature, addresses, client identification, establishment, point of sale, client email
        /// and sequence rules, and return inside that branch. Loaded orders get the receiving
        /// company's signature, Ruc and address rules. Only loaded orders go on to the payment,
        /// credit-day, sequential-number, line and product-tax rules.
        /// </summary>
        public ModeloBaseRespuesta ValidacionFacturaAntesEnvio(long IdDocumentoCabecera)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();
            try
            {
                // Only an active header with this id is accepted. A missing or inactive one drops
                // to the outer else and is reported as unavailable.
                DocumentoCabecera Cabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera);
                if (Cabecera != null)
                {
                    // Active lines are read once here. The loaded-order path uses this list for
                    // its empty-list rule, the tax-flag scan and the per-line loop.
                    List<DocumentoDetalle> ListaDetalle = _context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == Cabecera.IdDocumentoCabecera).ToList();

                    if (Cabecera.DocAnulado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La factura se encuentra anulada.";
                        return modelo;
                    }

                    // A null establishment id stops validation before any lookup. A zero id gets
                    // through here and is caught later by the non-positive checks in either
                    // branch.
                    if (Cabecera.IdEstablecimiento == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El establecimiento no puede estar vacío.";
                        return modelo;
                    }

                    if (Cabecera.DocAutorizado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El documento se encuentra autorizado.";
                        return modelo;
                    }

                    if (Cabecera.DocAnulado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El documento se encuentra anulado.";
                        return modelo;
                    }

                    // Identification types are found by exact Descripcion text among active rows.
                    // In the ordinary-invoice branch, the client's type id is known to be non-null
                    // when the length rules run, so all five results are dereferenced there. If
                    // any description has no active row, that comparison throws and the catch
                    // returns the generic error.
                    TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                    TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                    TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                    TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                    TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                    // Headers whose flag is null or false take this branch and return at its end.
                    // Only headers marked true go to the else branch and then on to the rules that
                    // follow the if/else.
                    if (Cabecera.EsOrdenFacturacionCargada != true)
                    {
                        // The issuing company's signature row is required. An expiry earlier than
                        // now rejects the invoice. A null ValidationTo is treated as never
                        // expiring. Example: ValidationTo yesterday fails, ValidationTo tomorrow
                        // passes, ValidationTo null passes.
                        Tbdatosfacturacionelectronica infoFirmaEmpresa = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == Cabecera.Empresa.IdEmpresa);

                        if (infoFirmaEmpresa == null)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. No se ha cargado la firma electrónica.";
                            return modelo;
                        }

                        if (infoFirmaEmpresa != null && infoFirmaEmpresa.ValidationTo != null && DateTime.Now > infoFirmaEmpresa.ValidationTo)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La firma electrónica se encuentra caducada.";
                            return modelo;
                        }

                        List<DocumentoDetalle> listaDetallesFactura = _context.DocumentoDetalles.Where(c => c.Activo && c.IdDocumentoCabecera == Cabecera.IdDocumentoCabecera).ToList();

                        if (Cabecera.Empresa != null)
                        {
                            if (Cabecera.IdEmpresa != null)
                            {
                                // Applies the signature rule again, only when both the Empresa
                                // navigation and IdEmpresa are set. Because ValidationTo is
                                // nullable, DateTime.Now > null evaluates to false, so a missing
                                // expiry passes this comparison too.
                                Tbdatosfacturacionelectronica EmpresaFirma = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == Cabecera.Empresa.IdEmpresa);

                                if (EmpresaFirma == null)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. La empresa no cuenta con una firma activa.";
                                    return modelo;
                                }

                                if (EmpresaFirma != null)
                                    if (DateTime.Now > EmpresaFirma.ValidationTo)
                                    {
                                        modelo.Exitoso = false;
                                        modelo.Mensaje = "Error. La firma electronica se encuentra caducada.";
                                        return modelo;
                                    }
                            }
                        }


                        // A header without active lines is rejected before any address or client
                        // rule is looked at.
                        if (listaDetallesFactura.Count() <= 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de articulos de la factura no puede ser vacío.";
                            return modelo;
                        }

                        // Only a present, non-empty, all-whitespace establishment address fails.
                        // Null and "" both pass, while "   " has Length 3 and trims to "", so it
                        // is rejected.
                        if (Cabecera.Establecimiento.Direccion != null && Cabecera.Establecimiento.Direccion.Length > 0 && Cabecera.Establecimiento.Direccion.Trim() == "")
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección del establecimiento no puede estar vacia.";
                            return modelo;
                        }

                        // The company address follows a different rule: null or "" fails, while a
                        // whitespace-only value passes.
                        if (string.IsNullOrEmpty(Cabecera.Empresa.Direccion))
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección de la matriz no puede estar vacia.";
                            return modelo;
                        }

                        // The client must have an identification type. Past this point
                        // IdTipoIdentificacion is non-null, so the null test that opens each rule
                        // below always holds.
                        if (Cabecera.Persona.IdTipoIdentificacion == null)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                            return modelo;
                        }

                        // For the RUC type, the client's Ruc field must be exactly 13 characters
                        // once trimmed. Surrounding spaces are ignored, so 13 characters wrapped
                        // in spaces pass and 12 fail. Only length is tested, not the characters. A
                        // null Ruc makes Trim throw into the catch.
                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length != 13)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        // The cedula type reads the same Ruc field but needs exactly 10 trimmed
                        // characters.
                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length != 10)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        // Passport, final-consumer and foreign-identification types only need a
                        // Ruc that is non-blank after trimming; any positive length passes.
                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length == 0)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length == 0)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length == 0)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        // A null client address passes. Only an address that is present but made
                        // solely of whitespace is rejected.
                        if (Cabecera.Persona.Direccion != null && Cabecera.Persona.Direccion.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección del cliente no puede estar vacia.";
                            return modelo;
                        }

                        // IdEstablecimiento is already known to be non-null here, so this test
                        // only rejects zero or negative ids.
                        if (Cabecera.IdEstablecimiento != null)
                            if (Cabecera.IdEstablecimiento <= 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. El establecimiento no puede estar vacío.";
                                return modelo;
                            }

                        // A null point of sale passes this test. It also skips the sequence rule
                        // below, so an ordinary invoice with no point of sale can reach the end of
                        // the branch.
                        if (Cabecera.IdPuntoVenta != null)
                            if (Cabecera.IdPuntoVenta <= 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. El punto de venta no puede estar vacío.";
                                return modelo;
                            }

                        // A missing or empty client email returns with Exitoso set to true and the
                        // message in Mensaje. The sequence rule that follows is not reached for
                        // such a client.
                        if (Cabecera.Persona.Correo == null || Cabecera.Persona.Correo == "")
                        {
                            modelo.Exitoso = true;
                            modelo.Mensaje = "Error. El cliente no tiene correo asignado.";
                            return modelo;
                        }

                        // The sequence rule runs only when both the establishment and the point of
                        // sale are positive. It needs the header's document type among active rows
                        // and a non-null IdEmpresa. Then an active SecuenciaDocumentos row must
                        // match company, establishment, point of sale and type all at once.
                        if (Cabecera.IdEstablecimiento != null && Cabecera.IdEstablecimiento > 0)
                        {
                            if (Cabecera.IdPuntoVenta != null && Cabecera.IdPuntoVenta > 0)
                            {
                                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == Cabecera.IdTipoDocumento);

                                if (TipoDocumento != null && Cabecera.IdEmpresa != null)
                                {
                                    SecuenciaDocumentos SecuenciaDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == Cabecera.IdEmpresa && c.IdEstablecimiento == Cabecera.IdEstablecimiento && c.IdPuntoVenta == Cabecera.IdPuntoVenta && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento);

                                    if (SecuenciaDocumento == null)
                                    {
                                        modelo.Exitoso = false;
                                        modelo.Mensaje = "Error. No existe secuencia para el documento.";
                                        return modelo;
                                    }
                                }
                                else
                                {
                                    // Reached when the document type is not found among active
                                    // rows or the header has no IdEmpresa. Both cases are reported
                                    // as an empty document type.
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. El tipo de documento no puede estar vacío.";
                                    return modelo;
                                }
                            }
                        }

                        // Ordinary invoices leave here. The payment, credit-day, establishment,
                        // sequential-number, line and tax rules after the if/else apply only to
                        // loaded orders.
                        return modelo;
                    }
                    else
                    {
                        // Loaded orders are checked against the company named by
                        // IdEmpresaReceptora and its signature row, not against the issuing
                        // company.
                        Empresa EmpresaReceptora = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == Cabecera.IdEmpresaReceptora);
                        Tbdatosfacturacionelectronica infoFirmaEmpresa = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == EmpresaReceptora.IdEmpresa);

                        if (infoFirmaEmpresa == null)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. No se ha cargado la firma electrónica.";
                            return modelo;
                        }

                        // Same expiry rule as in the ordinary branch: a non-null ValidationTo
                        // earlier than now fails, and null passes.
                        if (infoFirmaEmpresa != null && infoFirmaEmpresa.ValidationTo != null && DateTime.Now > infoFirmaEmpresa.ValidationTo)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La firma electrónica se encuentra caducada.";
                            return modelo;
                        }

                        // The receiving company's Ruc must trim to exactly 13 characters, and its
                        // address must not be blank. A null Ruc or Direccion makes Trim throw into
                        // the catch.
                        if (EmpresaReceptora.Ruc.Trim().Length != 13)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                        if (EmpresaReceptora.Direccion.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección de la matriz no puede estar vacia.";
                            return modelo;
                        }
                    }

                    // The two ifs nest, so this fails only when the FormaPago navigation is null
                    // and IdFormaPago is positive. A header with a null or non-positive
                    // IdFormaPago passes.
                    if (Cabecera.FormaPago == null)
                        if (Cabecera.IdFormaPago > 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La forma de pago no puede ser nula.";
                        return modelo;
                    }

                    // Credit days must be present; zero is accepted.
                    if (Cabecera.DiasCredito == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. Los días de credito no pueden estar vacíos";
                        return modelo;
                    }

                    // For loaded orders, null or zero establishment and point-of-emission ids
                    // fail. Only the exact value zero is tested, so a negative id passes both.
                    if (Cabecera.IdEstablecimiento == null || Cabecera.IdEstablecimiento == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. No se ha seleccionado el establecimiento.";
                        return modelo;
                    }

                    if (Cabecera.IdPuntoVenta == null || Cabecera.IdPuntoVenta == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. No se ha seleccionado el punto de emisión.";
                        return modelo;
                    }

                    // Secuencial must be non-null and not "". A value of spaces only passes.
                    if (Cabecera.Secuencial == null || Cabecera.Secuencial == "")
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La factura no tiene secuencia asignada.";
                        return modelo;
                    }

                    // Uses the active lines read at the start, so an order with no lines fails
                    // here, before the tax scan.
                    if (ListaDetalle == null || ListaDetalle.Count == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La factura no tiene articulo.";
                        return modelo;
                    }
                    // Tax rows are found by exact Nombre text. The IVA 14% lookup has no Activo
                    // filter, unlike the others. Iva14 and Iva8 are null-tested in the scan, so
                    // their absence only means no line matches them. Iva0, Iva12 and IvaExcento
                    // are dereferenced whenever a found product has a positive IdImpuesto, so a
                    // missing row then throws into the catch.
                    Impuesto Iva12 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 12%");
                    Impuesto Iva0 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 0%");
                    Impuesto IvaExcento = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "NO OBJETO DE IVA");
                    Impuesto Iva14 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 14%");
                    Impuesto Iva8 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 8%");

                    // One flag per recognized tax. The scan only has to learn whether at least one
                    // line carries any of them.
                    bool iva12 = false;
                    bool iva0 = false;
                    bool ivaExento = false;
                    bool iva14 = false;
                    bool iva8 = false;

                    if (ListaDetalle != null)
                    {
                        foreach (DocumentoDetalle item in ListaDetalle)
                        {
                            // A line without a product counts as 0% tax. A line whose product is
                            // inactive or absent sets no flag. A found product sets only the flag
                            // whose tax id equals its IdImpuesto.
                            if (item.IdProducto != null)
                            {
                                Producto Producto = _context.Productos.FirstOrDefault(c => c.Activo == true && c.IdProducto == item.IdProducto);
                                if (Producto != null)
                                {
                                    if (Producto.IdImpuesto > 0 && Producto.IdImpuesto == Iva0.IdImpuesto)
                                    {
                                        iva0 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Producto.IdImpuesto == Iva12.IdImpuesto)
                                    {
                                        iva12 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Iva14 != null && Producto.IdImpuesto == Iva14.IdImpuesto)
                                    {
                                        iva14 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Iva8 != null && Producto.IdImpuesto == Iva8.IdImpuesto)
                                    {
                                        iva8 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Producto.IdImpuesto == IvaExcento.IdImpuesto)
                                    {
                                        ivaExento = true;
                                    }
                                }
                            }
                            else
                            {
                                iva0 = true;
                            }
                        }
                    }

                    // Fails only when every flag is still false. Example: two lines whose products
                    // use a tax with none of the five names leave all flags false and return this
                    // error. A single line with no product sets iva0 and passes.
                    if (!iva0 && !iva12 && !ivaExento && !iva14 && !iva8)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. Los articulos facturados no tienen asignados impuests.";
                        return modelo;
                    }

                    List<ItemDetalleDocumento> listaItemDetalleDocumento = new List<ItemDetalleDocumento>();

                    foreach (DocumentoDetalle item in ListaDetalle)
                    {
                        ItemDetalleDocumento itemDetalleDocumento = new ItemDetalleDocumento();

                        if (item.IdProducto != null)
                        {
                            itemDetalleDocumento.NombreProducto = item.Producto.Nombre ?? "";
                        }
                        else
                        {
                            itemDetalleDocumento.NombreProducto = "";
                        }

                        itemDetalleDocumento.IdDocumentoDetalle = item.IdDocumentoDetalle;
                        itemDetalleDocumento.IdDocumentoCabecera = item.IdDocumentoCabecera;
                        itemDetalleDocumento.IdProducto = item.IdProducto;
                        itemDetalleDocumento.Cantidad = item.Cantidad;
                        itemDetalleDocumento.IdUnidadMedida = item.IdUnidadMedida;
                        itemDetalleDocumento.Precio = item.Precio;
                        itemDetalleDocumento.IdRetenFuente = item.IdRetenFuente;
                        itemDetalleDocumento.IdRetenIva = item.IdRetenIva;
                        itemDetalleDocumento.Descuento = item.Descuento;
                        itemDetalleDocumento.SubTotal = item.SubTotal;
                        itemDetalleDocumento.Total = item.Total;
                        itemDetalleDocumento.DetalleDocumento = item.DetalleDocumento;
                        itemDetalleDocumento.ValorDescuento = item.ValorDescuento;

                        // VALORES
                        itemDetalleDocumento.ValorIva_12 = 0.00M;
                        itemDetalleDocumento.ValorIva_0 = 0.00M;
                        itemDetalleDocumento.ValorIva_NoObjeto = 0.00M;
                        itemDetalleDocumento.ValorIva_Excento = 0.00M;
                        itemDetalleDocumento.ValorIva_14 = 0.00M;
                        itemDetalleDocumento.ValorIva_8 = 0.00M;

                        itemDetalleDocumento.ValorAplicadoIva_12 = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_0 = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_NoObjeto = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_Excento = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_14 = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_8 = 0.00M;

                        if (item.IdProducto != null)
                        {
                            decimal ComprobantevSubTotalPorcentajeIva = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentaje = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIva0 = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIvaNoObjeto = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIva14 = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIva8 = 0.00M;

                            Producto ProductoFacturado = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == item.IdProducto);

                            if (ProductoFacturado != null)
                            {
                                ComprobantevSubTotalPorcentajeIva = item.Cantidad * item.Precio;

                                if (ProductoFacturado.IdImpuesto > 0 && ProductoFacturado.IdProducto == Iva12.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentaje = ComprobantevSubTotalPorcentajeIva * Iva12.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && ProductoFacturado.IdImpuesto == Iva0.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIva0 = ComprobantevSubTotalPorcentajeIva * Iva0.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && Iva8 != null && ProductoFacturado.IdImpuesto == Iva8.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIva8 = ComprobantevSubTotalPorcentajeIva * Iva8.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && Iva14 != null && ProductoFacturado.IdImpuesto == Iva14.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIva14 = ComprobantevSubTotalPorcentajeIva * Iva14.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && ProductoFacturado.IdImpuesto == IvaExcento.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIvaNoObjeto = ComprobantevSubTotalPorcentajeIva * IvaExcento.Tarifa.GetValueOrDefault() / 100;
                                }
                            }
                        }
                    }
                }
                else {
                    // Reached when no active header has the given id.
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La factura no se encuentra disponible.";
                    return modelo;
                }
            } catch (Exception ex)
            {
                // Any exception thrown while checking, such as trimming a null Ruc, ends up as
                // this single generic message.
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Runs the same rule sequence as ValidacionFacturaAntesEnvio on a reimbursement invoice,
        /// read from DocumentoFacturaReembolsoCabeceras and DocumentoFacturaReembolsoDetalles. The
        /// branch on EsOrdenFacturacionCargada, the early return for ordinary documents and the
        /// messages are the same, so the two methods only stay in step when edited together.
        /// </summary>
        public ModeloBaseRespuesta ValidacionFacturaReembolsoAntesEnvio(long IdDocumentoCabecera)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();
            try
            {
                // Looks the id up among active reimbursement headers only. Any other id gets the
                // unavailable message from the outer else.
                DocumentoFacturaReembolsoCabecera Cabecera = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoCabecera);
                if (Cabecera != null)
                {
                    // Active reimbursement lines, loaded once. Only the loaded-order path reads
                    // them, for its empty-line rule and the tax scan.
                    List<DocumentoFacturaReembolsoDetalle> ListaDetalle = _context.DocumentoFacturaReembolsoDetalles.Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == Cabecera.IdDocumentoFacturaReembolsoCabecera).ToList();

                    if (Cabecera.DocAnulado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La factura se encuentra anulada.";
                        return modelo;
                    }

                    // Null establishment fails immediately; zero is handled by the later
                    // non-positive tests.
                    if (Cabecera.IdEstablecimiento == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El establecimiento no puede estar vacío.";
                        return modelo;
                    }

                    if (Cabecera.DocAutorizado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El documento se encuentra autorizado.";
                        return modelo;
                    }

                    if (Cabecera.DocAnulado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El documento se encuentra anulado.";
                        return modelo;
                    }

                    // The same five identification types, matched by Descripcion among active
                    // rows. The ordinary branch dereferences all of them, so a missing row throws
                    // into the catch.
                    TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                    TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                    TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                    TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                    TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                    // A flag that is not true selects the issuing-company rules, which end in
                    // their own return.
                    if (Cabecera.EsOrdenFacturacionCargada != true)
                    {
                        // The issuing company's signature row must exist, and an expiry before now
                        // fails; a null expiry passes.
                        Tbdatosfacturacionelectronica infoFirmaEmpresa = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == Cabecera.Empresa.IdEmpresa);

                        if (infoFirmaEmpresa == null)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. No se ha cargado la firma electrónica.";
                            return modelo;
                        }

                        if (infoFirmaEmpresa != null && infoFirmaEmpresa.ValidationTo != null && DateTime.Now > infoFirmaEmpresa.ValidationTo)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La firma electrónica se encuentra caducada.";
                            return modelo;
                        }

                        List<DocumentoFacturaReembolsoDetalle> listaDetallesFactura = _context.DocumentoFacturaReembolsoDetalles.Where(c => c.Activo && c.IdDocumentoFacturaReembolsoCabecera == Cabecera.IdDocumentoFacturaReembolsoCabecera).ToList();

                        if (Cabecera.Empresa != null)
                        {
                            if (Cabecera.IdEmpresa != null)
                            {
                                // Applies the signature rule again when both the Empresa
                                // navigation and IdEmpresa are set. The nullable comparison makes
                                // a null expiry pass.
                                Tbdatosfacturacionelectronica EmpresaFirma = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == Cabecera.Empresa.IdEmpresa);

                                if (EmpresaFirma == null)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. La empresa no cuenta con una firma activa.";
                                    return modelo;
                                }

                                if (EmpresaFirma != null)
                                    if (DateTime.Now > EmpresaFirma.ValidationTo)
                                    {
                                        modelo.Exitoso = false;
                                        modelo.Mensaje = "Error. La firma electronica se encuentra caducada.";
                                        return modelo;
                                    }
                            }
                        }

                        // A reimbursement header with no active lines fails before address and
                        // client checks.
                        if (listaDetallesFactura.Count() <= 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de articulos de la factura no puede ser vacío.";
                            return modelo;
                        }

                        // Same establishment-address rule as for invoices: only a non-empty,
                        // whitespace-only value is rejected.
                        if (Cabecera.Establecimiento.Direccion != null && Cabecera.Establecimiento.Direccion.Length > 0 && Cabecera.Establecimiento.Direccion.Trim() == "")
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección del establecimiento no puede estar vacia.";
                            return modelo;
                        }

                        // The company address must be non-null and non-empty; spaces alone pass.
                        if (string.IsNullOrEmpty(Cabecera.Empresa.Direccion))
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección de la matriz no puede estar vacia.";
                            return modelo;
                        }

                        if (Cabecera.Persona.IdTipoIdentificacion == null)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                            return modelo;
                        }

                        // The client's Ruc field must trim to 13 characters for RUC and 10 for
                        // cedula. Passport, final-consumer and foreign types need it non-blank. A
                        // null Ruc throws into the catch.
                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length != 13)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length != 10)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length == 0)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length == 0)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        if (Cabecera.Persona.IdTipoIdentificacion != null)
                            if (Cabecera.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                                if (Cabecera.Persona.Ruc.Trim().Length == 0)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                    return modelo;
                                }

                        // A whitespace-only client address fails; a null one passes.
                        if (Cabecera.Persona.Direccion != null && Cabecera.Persona.Direccion.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección del cliente no puede estar vacia.";
                            return modelo;
                        }

                        // Non-positive establishment or point-of-sale ids fail. A null point of
                        // sale passes and skips the sequence rule.
                        if (Cabecera.IdEstablecimiento != null)
                            if (Cabecera.IdEstablecimiento <= 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. El establecimiento no puede estar vacío.";
                                return modelo;
                            }

                        if (Cabecera.IdPuntoVenta != null)
                            if (Cabecera.IdPuntoVenta <= 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. El punto de venta no puede estar vacío.";
                                return modelo;
                            }

                        // An empty client email returns with Exitoso true, before the sequence
                        // rule.
                        if (Cabecera.Persona.Correo == null || Cabecera.Persona.Correo == "")
                        {
                            modelo.Exitoso = true;
                            modelo.Mensaje = "Error. El cliente no tiene correo asignado.";
                            return modelo;
                        }

                        // Requires an active document type and a sequence row matching company,
                        // establishment, point of sale and type, when both ids are positive.
                        if (Cabecera.IdEstablecimiento != null && Cabecera.IdEstablecimiento > 0)
                        {
                            if (Cabecera.IdPuntoVenta != null && Cabecera.IdPuntoVenta > 0)
                            {
                                TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == Cabecera.IdTipoDocumento);

                                if (TipoDocumento != null && Cabecera.IdEmpresa != null)
                                {
                                    SecuenciaDocumentos SecuenciaDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == Cabecera.IdEmpresa && c.IdEstablecimiento == Cabecera.IdEstablecimiento && c.IdPuntoVenta == Cabecera.IdPuntoVenta && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento);

                                    if (SecuenciaDocumento == null)
                                    {
                                        modelo.Exitoso = false;
                                        modelo.Mensaje = "Error. No existe secuencia para el documento.";
                                        return modelo;
                                    }
                                }
                                else
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. El tipo de documento no puede estar vacío.";
                                    return modelo;
                                }
                            }
                        }

                        // Ordinary reimbursement invoices end here. Everything after the if/else
                        // applies only to loaded orders.
                        return modelo;
                    }
                    else
                    {
                        // Loaded orders are checked against the receiving company and its
                        // signature row.
                        Empresa EmpresaReceptora = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == Cabecera.IdEmpresaReceptora);
                        Tbdatosfacturacionelectronica infoFirmaEmpresa = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == EmpresaReceptora.IdEmpresa);

                        if (infoFirmaEmpresa == null)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. No se ha cargado la firma electrónica.";
                            return modelo;
                        }

                        if (infoFirmaEmpresa != null && infoFirmaEmpresa.ValidationTo != null && DateTime.Now > infoFirmaEmpresa.ValidationTo)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La firma electrónica se encuentra caducada.";
                            return modelo;
                        }

                        // Receiving company Ruc must trim to 13 characters, and its address must
                        // not be blank. Null values throw into the catch.
                        if (EmpresaReceptora.Ruc.Trim().Length != 13)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                        if (EmpresaReceptora.Direccion.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La dirección de la matriz no puede estar vacia.";
                            return modelo;
                        }
                    }

                    // Fails only when the FormaPago navigation is missing while IdFormaPago is
                    // positive.
                    if (Cabecera.FormaPago == null)
                        if (Cabecera.IdFormaPago > 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. La forma de pago no puede ser nula.";
                            return modelo;
                        }

                    // Credit days required; zero passes.
                    if (Cabecera.DiasCredito == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. Los días de credito no pueden estar vacíos";
                        return modelo;
                    }

                    // Exact-zero or null establishment and point-of-emission ids fail; negatives
                    // pass.
                    if (Cabecera.IdEstablecimiento == null || Cabecera.IdEstablecimiento == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. No se ha seleccionado el establecimiento.";
                        return modelo;
                    }

                    if (Cabecera.IdPuntoVenta == null || Cabecera.IdPuntoVenta == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. No se ha seleccionado el punto de emisión.";
                        return modelo;
                    }

                    // The sequential number must not be null or "".
                    if (Cabecera.Secuencial == null || Cabecera.Secuencial == "")
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La factura no tiene secuencia asignada.";
                        return modelo;
                    }

                    if (ListaDetalle == null || ListaDetalle.Count == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La factura no tiene articulo.";
                        return modelo;
                    }
                    // Same tax lookups by Nombre as for invoices. Only Iva14 and Iva8 are
                    // null-tested before their ids are read.
                    Impuesto Iva12 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 12%");
                    Impuesto Iva0 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 0%");
                    Impuesto IvaExcento = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "NO OBJETO DE IVA");
                    Impuesto Iva14 = _context.Impuestos.FirstOrDefault(c => c.Nombre == "IVA 14%");
                    Impuesto Iva8 = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Nombre == "IVA 8%");

                    bool iva12 = false;
                    bool iva0 = false;
                    bool ivaExento = false;
                    bool iva14 = false;
                    bool iva8 = false;

                    if (ListaDetalle != null)
                    {
                        foreach (DocumentoFacturaReembolsoDetalle item in ListaDetalle)
                        {
                            // A line without a product sets iva0. A found product sets the flag of
                            // the tax it references. An inactive product sets none.
                            if (item.IdProducto != null)
                            {
                                Producto Producto = _context.Productos.FirstOrDefault(c => c.Activo == true && c.IdProducto == item.IdProducto);
                                if (Producto != null)
                                {
                                    if (Producto.IdImpuesto > 0 && Producto.IdImpuesto == Iva0.IdImpuesto)
                                    {
                                        iva0 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Producto.IdImpuesto == Iva12.IdImpuesto)
                                    {
                                        iva12 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Iva14 != null && Producto.IdImpuesto == Iva14.IdImpuesto)
                                    {
                                        iva14 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Iva8 != null && Producto.IdImpuesto == Iva8.IdImpuesto)
                                    {
                                        iva8 = true;
                                    }

                                    if (Producto.IdImpuesto > 0 && Producto.IdImpuesto == IvaExcento.IdImpuesto)
                                    {
                                        ivaExento = true;
                                    }
                                }
                            }
                            else
                            {
                                iva0 = true;
                            }
                        }
                    }

                    // Rejects the document only when no line matched any of the five taxes.
                    if (!iva0 && !iva12 && !ivaExento && !iva14 && !iva8)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. Los articulos facturados no tienen asignados impuests.";
                        return modelo;
                    }

                    List<ItemDetalleDocumento> listaItemDetalleDocumento = new List<ItemDetalleDocumento>();

                    foreach (DocumentoFacturaReembolsoDetalle item in ListaDetalle)
                    {
                        ItemDetalleDocumento itemDetalleDocumento = new ItemDetalleDocumento();

                        if (item.IdProducto != null)
                        {
                            itemDetalleDocumento.NombreProducto = item.Producto.Nombre ?? "";
                        }
                        else
                        {
                            itemDetalleDocumento.NombreProducto = "";
                        }

                        itemDetalleDocumento.IdDocumentoDetalle = item.IdDocumentoFacturaReembolsoCabeceraDetalle;
                        itemDetalleDocumento.IdDocumentoCabecera = item.IdDocumentoFacturaReembolsoCabecera;
                        itemDetalleDocumento.IdProducto = item.IdProducto;
                        itemDetalleDocumento.Cantidad = item.Cantidad;
                        itemDetalleDocumento.IdUnidadMedida = item.IdUnidadMedida;
                        itemDetalleDocumento.Precio = item.Precio;
                        itemDetalleDocumento.IdRetenFuente = item.IdRetenFuente;
                        itemDetalleDocumento.IdRetenIva = item.IdRetenIva;
                        itemDetalleDocumento.Descuento = item.Descuento;
                        itemDetalleDocumento.SubTotal = item.SubTotal;
                        itemDetalleDocumento.Total = item.Total;
                        itemDetalleDocumento.DetalleDocumento = item.DetalleDocumento;
                        itemDetalleDocumento.ValorDescuento = item.ValorDescuento;

                        // VALORES
                        itemDetalleDocumento.ValorIva_12 = 0.00M;
                        itemDetalleDocumento.ValorIva_0 = 0.00M;
                        itemDetalleDocumento.ValorIva_NoObjeto = 0.00M;
                        itemDetalleDocumento.ValorIva_Excento = 0.00M;
                        itemDetalleDocumento.ValorIva_14 = 0.00M;
                        itemDetalleDocumento.ValorIva_8 = 0.00M;

                        itemDetalleDocumento.ValorAplicadoIva_12 = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_0 = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_NoObjeto = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_Excento = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_14 = 0.00M;
                        itemDetalleDocumento.ValorAplicadoIva_8 = 0.00M;

                        if (item.IdProducto != null)
                        {
                            decimal ComprobantevSubTotalPorcentajeIva = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentaje = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIva0 = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIvaNoObjeto = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIva14 = 0.00M;
                            decimal ComprobantevSubTotalSinPorcentajeIva8 = 0.00M;

                            Producto ProductoFacturado = _context.Productos.FirstOrDefault(c => c.Activo && c.IdProducto == item.IdProducto);

                            if (ProductoFacturado != null)
                            {
                                ComprobantevSubTotalPorcentajeIva = item.Cantidad * item.Precio;

                                if (ProductoFacturado.IdImpuesto > 0 && ProductoFacturado.IdProducto == Iva12.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentaje = ComprobantevSubTotalPorcentajeIva * Iva12.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && ProductoFacturado.IdImpuesto == Iva0.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIva0 = ComprobantevSubTotalPorcentajeIva * Iva0.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && Iva8 != null && ProductoFacturado.IdImpuesto == Iva8.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIva8 = ComprobantevSubTotalPorcentajeIva * Iva8.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && Iva14 != null && ProductoFacturado.IdImpuesto == Iva14.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIva14 = ComprobantevSubTotalPorcentajeIva * Iva14.Tarifa.GetValueOrDefault() / 100;
                                }
                                else if (ProductoFacturado.IdImpuesto > 0 && ProductoFacturado.IdImpuesto == IvaExcento.IdImpuesto)
                                {
                                    ComprobantevSubTotalSinPorcentajeIvaNoObjeto = ComprobantevSubTotalPorcentajeIva * IvaExcento.Tarifa.GetValueOrDefault() / 100;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No active reimbursement header has this id.
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La factura no se encuentra disponible.";
                    return modelo;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any rule collapse into this generic message.
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Checks a credit note before sending. It starts from Exitoso true, so reaching the end
        /// reports success. It checks the client identification first, then company existence and
        /// address, voiding, the modified-document number and type, person, payment, active flag,
        /// establishment and point of emission. It finishes with an SRI credit-note sequence and at
        /// least one active line.
        /// </summary>
        public ModeloBaseRespuesta ValidacionNotaCreditoAntesEnvio(long IdNotaCreditoCabecera)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();
            modelo.Exitoso = true;

            try
            {
                // No Activo filter is applied here, so an inactive note is found. The explicit
                // active check further down then rejects it, instead of reporting it as missing.
                NotaCreditoCabecera NcCabecera = _context.NotaCreditoCabeceras.FirstOrDefault(c => c.IdNotaCreditoCabecera == IdNotaCreditoCabecera);
                if (NcCabecera == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La nota de credito no se encuentra disponible.";
                    return modelo;
                }

                // Empresa starts as a new instance rather than null, and is replaced by a query
                // result only when IdEmpresa is set. The null test below therefore fires only when
                // IdEmpresa matches no active company.
                Empresa Empresa = new Empresa();

                if (NcCabecera.IdEmpresa != null)
                    Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == NcCabecera.IdEmpresa);

                // Identification types are found by Descripcion among active rows. After the
                // non-null check on the client's type, all five are dereferenced, so a missing row
                // throws into the catch.
                TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                if (NcCabecera.Persona.IdTipoIdentificacion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                    return modelo;
                }

                // Length rules on the client's Ruc field: exactly 13 trimmed characters for RUC
                // and 10 for cedula, and non-blank for passport, final-consumer and foreign types.
                if (NcCabecera.Persona.IdTipoIdentificacion != null)
                    if (NcCabecera.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                        if (NcCabecera.Persona.Ruc.Trim().Length != 13)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (NcCabecera.Persona.IdTipoIdentificacion != null)
                    if (NcCabecera.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                        if (NcCabecera.Persona.Ruc.Trim().Length != 10)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (NcCabecera.Persona.IdTipoIdentificacion != null)
                    if (NcCabecera.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                        if (NcCabecera.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (NcCabecera.Persona.IdTipoIdentificacion != null)
                    if (NcCabecera.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                        if (NcCabecera.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (NcCabecera.Persona.IdTipoIdentificacion != null)
                    if (NcCabecera.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                        if (NcCabecera.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                // Only reachable as null when IdEmpresa was set but no active company has that id.
                if (Empresa == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La empresa no se encuentra activa.";
                    return modelo;
                }

                // Fails on a null address or one made only of spaces. An empty string has Length
                // 0, so it passes. Example: "  " fails, "" passes.
                if (Empresa != null)
                    if (Empresa.Direccion == null || (Empresa.Direccion != null && Empresa.Direccion.Length > 0 && Empresa.Direccion.Trim() == ""))
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La dirección de la empresa no puede estar vacia.";
                        return modelo;
                    }

                if (NcCabecera.DocAnulado == true)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La nota de credito se encuentra anulada.";
                    return modelo;
                }

                // The modified-document number must be present and then exactly 17 characters
                // long. The pattern shown in the message is 3 + 1 + 3 + 1 + 9 = 17 characters.
                // Only the length is tested, so any 17 characters pass.
                if (NcCabecera.NumDocModificado == null || NcCabecera.NumDocModificado == "")
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El número del documento modificado no puede estar vacío.";
                    return modelo;
                }

                if (NcCabecera.NumDocModificado != null || NcCabecera.NumDocModificado != "")
                    if (NcCabecera.NumDocModificado.Length != 17)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. El número del documento modificado debe ser tener el siguiente formato: 001-001-000000001.";
                        return modelo;
                    }

                // The modified-document type must be set and positive.
                if (NcCabecera.IdTipoDocumentoModificado == null || NcCabecera.IdTipoDocumentoModificado <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El tipo del documento modificado no puede estar vacío.";
                    return modelo;
                }

                // A zero or negative person id fails; the client rules above have already read
                // Persona by this point.
                if (NcCabecera.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.La persona no puede estar vacia.";
                    return modelo;
                }

                // Only a null payment id fails; any number passes.
                if (NcCabecera.IdFormaPago == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.La forma de pago no puede estar vacia.";
                    return modelo;
                }

                // The header was loaded regardless of Activo, so an inactive note is stopped here.
                // The cast reads Activo through CrudAuditoria.
                if (((CrudAuditoria)NcCabecera).Activo != true)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La nota de credito no se encuentra inactiva.";
                    return modelo;
                }

                // Establishment and point of emission must each be non-null and positive. Past
                // these two tests the sequence block below is always entered.
                if (NcCabecera.IdEstablecimiento == null || NcCabecera.IdEstablecimiento <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El establecimiento se encuentra vacío.";
                    return modelo;
                }

                if (NcCabecera.IdPuntoVenta == null || NcCabecera.IdPuntoVenta <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El punto de emisión se encuentra vacío.";
                    return modelo;
                }

                // The credit-note type is picked by Nombre among active SRI document types. The
                // sequence must match the company from the header's Empresa navigation, plus the
                // establishment, the point of emission and that type.
                TipoDocumento TipoDocumentoNc = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true && c.Nombre == "Nota de crédito");
                // Stays false unless an active sequence row matches; the flag is what the next
                // test reports on.
                bool EncontroSecuencia = false;
                if (NcCabecera.IdEstablecimiento != null && NcCabecera.IdPuntoVenta != null)
                    if (NcCabecera.IdEstablecimiento > 0 && NcCabecera.IdPuntoVenta > 0)
                    {
                        SecuenciaDocumentos Secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == NcCabecera.Empresa.IdEmpresa && c.IdEstablecimiento == NcCabecera.IdEstablecimiento && c.IdPuntoVenta == NcCabecera.IdPuntoVenta && c.IdTipoDocumento == TipoDocumentoNc.IdTipoDocumento);

                        if (Secuencia != null)
                        {
                            EncontroSecuencia = true;
                        }
                    }

                if (EncontroSecuencia == false)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. No se ha establecido secuencia para la nota de credito.";
                    return modelo;
                }

                // Active lines for the note. An empty list fails; a non-empty one lets the method
                // return the success model.
                List<NotaCreditoDetalle> DetalleAsincrono = _context.NotaCreditoDetalles.Where(c => c.Activo && c.IdNotaCreditoCabecera == IdNotaCreditoCabecera).ToList();

                if (DetalleAsincrono == null || DetalleAsincrono.Count == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El detalle de la nota de crédito no puede estar vacío.";
                    return modelo;
                }
            }
            catch (Exception ex)
            {
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Checks a debit note before sending. The header must be active to be found. It applies
        /// the client identification, company, company address and voided rules, and then only
        /// requires an SRI debit-note sequence; lines, payment and the modified document are not
        /// examined. It starts from Exitoso true.
        /// </summary>
        public ModeloBaseRespuesta ValidacionNotaDebitoAntesEnvio(long IdNotaDebitoCabecera)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();

            modelo.Exitoso = true;

            try
            {
                // Unlike the credit-note check, an inactive debit note is reported as unavailable
                // here.
                NotaDebitoCabecera CabeceraNotaDebito = _context.NotaDebitoCabeceras.FirstOrDefault(c => c.Activo && c.IdNotaDebitoCabecera == IdNotaDebitoCabecera);

                if (CabeceraNotaDebito == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La nota de débito no se encuentra disponible.";
                    return modelo;
                }

                // When IdEmpresa is null, this freshly constructed Empresa is kept, so the null
                // test below does not catch a missing company id.
                Empresa Empresa = new Empresa();

                if (CabeceraNotaDebito.IdEmpresa != null)
                    Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == CabeceraNotaDebito.IdEmpresa);

                // Matched by Descripcion among active rows; each is dereferenced in the length
                // rules that follow.
                TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                if (CabeceraNotaDebito.Persona.IdTipoIdentificacion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                    return modelo;
                }

                // RUC needs 13 trimmed characters, cedula 10, and the other three types a
                // non-blank Ruc field.
                if (CabeceraNotaDebito.Persona.IdTipoIdentificacion != null)
                    if (CabeceraNotaDebito.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                        if (CabeceraNotaDebito.Persona.Ruc.Trim().Length != 13)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraNotaDebito.Persona.IdTipoIdentificacion != null)
                    if (CabeceraNotaDebito.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                        if (CabeceraNotaDebito.Persona.Ruc.Trim().Length != 10)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraNotaDebito.Persona.IdTipoIdentificacion != null)
                    if (CabeceraNotaDebito.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                        if (CabeceraNotaDebito.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraNotaDebito.Persona.IdTipoIdentificacion != null)
                    if (CabeceraNotaDebito.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                        if (CabeceraNotaDebito.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraNotaDebito.Persona.IdTipoIdentificacion != null)
                    if (CabeceraNotaDebito.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                        if (CabeceraNotaDebito.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (Empresa == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La empresa no se encuentra activa.";
                    return modelo;
                }

                // A null address or a non-empty run of spaces fails; "" passes because its Length
                // is 0.
                if (Empresa != null)
                    if (Empresa.Direccion == null || (Empresa.Direccion != null && Empresa.Direccion.Length > 0 && Empresa.Direccion.Trim() == ""))
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La dirección de la empresa no puede estar vacia.";
                        return modelo;
                    }

                if (CabeceraNotaDebito.DocAnulado == true)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La nota de débito  se encuentra anulada.";
                    return modelo;
                }

                // The debit-note type is chosen by Nombre among active SRI types. The sequence
                // must match it together with the company, establishment and point of emission.
                TipoDocumento TipoDocumentoND = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true && c.Nombre == "Nota de débito");
                bool EncontroSecuencia = false;

                if (CabeceraNotaDebito.IdEstablecimiento != null && CabeceraNotaDebito.IdPuntoVenta != null)
                    if (CabeceraNotaDebito.IdEstablecimiento > 0 && CabeceraNotaDebito.IdPuntoVenta > 0)
                    {
                        // Uses the local Empresa's id. For a header without IdEmpresa, that is the
                        // id of the constructed placeholder, not of any stored company.
                        SecuenciaDocumentos Secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == CabeceraNotaDebito.IdEstablecimiento && c.IdPuntoVenta == CabeceraNotaDebito.IdPuntoVenta && c.IdTipoDocumento == TipoDocumentoND.IdTipoDocumento);

                        if (Secuencia != null)
                        {
                            EncontroSecuencia = true;
                        }
                    }

                // A null or non-positive establishment or point of emission leaves the flag false,
                // so those cases also end here with the sequence message.
                if (EncontroSecuencia == false)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. No se ha establecido secuencia para la nota de débito.";
                    return modelo;
                }
            }
            catch (Exception ex)
            {
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Checks a withholding voucher. It covers company existence and address, establishment,
        /// point of emission, and the withheld document's type, date and sequential number. It also
        /// covers the person and their identification, the fiscal period, an SRI withholding
        /// sequence and the presence of active lines. It starts from Exitoso true, so only a
        /// failing rule changes it.
        /// </summary>
        public ModeloBaseRespuesta ValidacionRetencionAntesEnvio(long IdDocumentoCabeceraRetencion)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();
            modelo.Exitoso = true;

            try
            {
                // Only an active voucher is found; anything else returns the not-found message.
                DocumentoCabeceraRetencion CabeceraRetencion = _context.DocumentoCabeceraRetenciones.FirstOrDefault(c => c.Activo && c.IdDocumentoCabeceraRetencion == IdDocumentoCabeceraRetencion);

                if (CabeceraRetencion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.No se pudo encontrar el documento.";
                    return modelo;
                }

                // When IdEmpresa is null, this constructed instance is kept, so the following null
                // test passes and the address rule judges the placeholder.
                Empresa Empresa = new Empresa();

                if (CabeceraRetencion.IdEmpresa != null)
                    Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == CabeceraRetencion.IdEmpresa);

                if (Empresa == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.No se pudo encontrar la empresa.";
                    return modelo;
                }

                // Rejects a null address or one that trims to nothing.
                if (Empresa.Direccion == null || (Empresa.Direccion != null && Empresa.Direccion.Trim().Length == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La dirección de la empresa no puede estar vacia.";
                    return modelo;
                }

                // Only null is tested here. A zero establishment or point of emission passes, but
                // then the sequence block is skipped and the sequence message is returned instead.
                if (CabeceraRetencion.IdEstablecimiento == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El establecimiento no puede estar vacío.";
                    return modelo;
                }

                if (CabeceraRetencion.IdPuntoVenta == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El punto de emisión no puede estar vacío.";
                    return modelo;
                }

                // The withheld document's type and issue date must both be present.
                if (CabeceraRetencion.IdTipoDocumentoObjetoRetencion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El tipo de documento objeto a retención no puede estar vacío.";
                    return modelo;
                }

                if (CabeceraRetencion.FechaEmisionDocumentoObjetoRetencio == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El la fecha de emisión del documento objeto a retención no puede estar vacío.";
                    return modelo;
                }

                // A null sequential passes. A present one must trim to 15 characters, the
                // digit-only pattern in the message: 3 + 3 + 9 = 15.
                if (CabeceraRetencion.NumSecuencialDocObjetoRetencion != null && CabeceraRetencion.NumSecuencialDocObjetoRetencion.Trim().Length != 15)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El número de secuencial del documento objeto a retención debe tener el siguiente formato 001002000000070.";
                    return modelo;
                }

                // A non-positive person id fails before Persona is read below.
                if (CabeceraRetencion.IdPersona <= 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.La persona no puede estar vacia.";
                    return modelo;
                }

                if (CabeceraRetencion.Persona.IdTipoIdentificacion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El tipo de identificación de la persona no puede estar vacia.";
                    return modelo;
                }

                if (Empresa.Direccion == null || (Empresa.Direccion != null && Empresa.Direccion.Trim().Length == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.La dirección de la matriz no puede estar vacia.";
                    return modelo;
                }

                // Identification types by Descripcion among active rows; all five are dereferenced
                // once the type id is non-null.
                TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                if (CabeceraRetencion.Persona.IdTipoIdentificacion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                    return modelo;
                }

                // The Ruc field must trim to 13 characters for RUC and 10 for cedula, and be
                // non-blank for passport, final-consumer and foreign types.
                if (CabeceraRetencion.Persona.IdTipoIdentificacion != null)
                    if (CabeceraRetencion.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                        if (CabeceraRetencion.Persona.Ruc.Trim().Length != 13)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraRetencion.Persona.IdTipoIdentificacion != null)
                    if (CabeceraRetencion.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                        if (CabeceraRetencion.Persona.Ruc.Trim().Length != 10)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraRetencion.Persona.IdTipoIdentificacion != null)
                    if (CabeceraRetencion.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                        if (CabeceraRetencion.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraRetencion.Persona.IdTipoIdentificacion != null)
                    if (CabeceraRetencion.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                        if (CabeceraRetencion.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraRetencion.Persona.IdTipoIdentificacion != null)
                    if (CabeceraRetencion.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                        if (CabeceraRetencion.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                // The fiscal period must be present and trim to 7 characters, matching MM/yyyy: 2
                // + 1 + 4 = 7. Only the length is tested, so any 7 characters pass.
                if (CabeceraRetencion.PeriodoFiscal == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El período fiscal no puede estar vacío.";
                    return modelo;
                }

                if (CabeceraRetencion.PeriodoFiscal != null && CabeceraRetencion.PeriodoFiscal.Trim().Length != 7)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El período fiscal debe tener el siguiente formago 01/2023 (MM/yyyy).";
                    return modelo;
                }

                bool EncontroSecuencia = false;
                // The withholding type is selected by Nombre among active SRI types. The sequence
                // lookup uses the company from the header's Empresa navigation.
                TipoDocumento TipoDocumentoRt = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.DocumentoSri == true && c.Nombre == "Comprobante de retención");

                if (CabeceraRetencion.IdEstablecimiento != null && CabeceraRetencion.IdPuntoVenta != null)
                    if (CabeceraRetencion.IdEstablecimiento > 0 && CabeceraRetencion.IdPuntoVenta > 0)
                    {
                        SecuenciaDocumentos Secuencia = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == CabeceraRetencion.Empresa.IdEmpresa && c.IdEstablecimiento == CabeceraRetencion.IdEstablecimiento && c.IdPuntoVenta == CabeceraRetencion.IdPuntoVenta && c.IdTipoDocumento == TipoDocumentoRt.IdTipoDocumento);

                        if (Secuencia != null)
                        {
                            EncontroSecuencia = true;
                        }
                    }

                if (EncontroSecuencia == false)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. No se ha establecido secuencia para la retención.";
                    return modelo;
                }

                // Active detail rows for the voucher. At least one is required for the method to
                // return success.
                List<DocumentoDetalleRetencion> DetalleAsincrono = _context.DocumentoDetalleRetenciones.Where(c => c.Activo && c.IdDocumentoCabeceraRetencion == IdDocumentoCabeceraRetencion).ToList();

                if (DetalleAsincrono == null || (DetalleAsincrono != null && DetalleAsincrono.Count == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La retención tiene el detalle vacío.";
                    return modelo;
                }
            }
            catch (Exception ex)
            {
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Checks a remission guide. It covers company and address, client identification, carrier,
        /// plate, departure and arrival points, destination establishment, transport dates and
        /// their order, the related voucher number, route and active lines. It looks up no sequence
        /// or signature. It starts from Exitoso true.
        /// </summary>
        public ModeloBaseRespuesta ValidacionGuiasRemisionAntesEnvio(long IdDocumentoaGuiRemisionCabecera)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();
            modelo.Exitoso = true;

            try
            {
                // Only an active guide header is accepted.
                DocumentoGuiaRemisionCabecera CabeceraGuia = _context.DocumentoGuiaRemisionCabeceras.FirstOrDefault(c => c.Activo && c.IdDocumentoaGuiRemisionCabecera == IdDocumentoaGuiRemisionCabecera);

                if (CabeceraGuia == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.No se pudo encontrar el documento.";
                    return modelo;
                }

                // The constructed instance survives when IdEmpresa is null, so the null test only
                // catches an id with no active company.
                Empresa Empresa = new Empresa();

                if (CabeceraGuia.IdEmpresa != null)
                    Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == CabeceraGuia.IdEmpresa);

                if (Empresa == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.No se pudo encontrar la empresa.";
                    return modelo;
                }

                if (Empresa.Direccion == null || (Empresa.Direccion != null && Empresa.Direccion.Trim().Length == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La dirección de la empresa no puede estar vacia.";
                    return modelo;
                }

                // Identification types by Descripcion among active rows; a missing one throws in
                // the comparisons below.
                TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                if (CabeceraGuia.Persona.IdTipoIdentificacion == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                    return modelo;
                }

                // Client Ruc length rules: 13 for RUC, 10 for cedula, and non-blank for the other
                // three types.
                if (CabeceraGuia.Persona.IdTipoIdentificacion != null)
                    if (CabeceraGuia.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                        if (CabeceraGuia.Persona.Ruc.Trim().Length != 13)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraGuia.Persona.IdTipoIdentificacion != null)
                    if (CabeceraGuia.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                        if (CabeceraGuia.Persona.Ruc.Trim().Length != 10)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraGuia.Persona.IdTipoIdentificacion != null)
                    if (CabeceraGuia.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                        if (CabeceraGuia.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraGuia.Persona.IdTipoIdentificacion != null)
                    if (CabeceraGuia.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                        if (CabeceraGuia.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                if (CabeceraGuia.Persona.IdTipoIdentificacion != null)
                    if (CabeceraGuia.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                        if (CabeceraGuia.Persona.Ruc.Trim().Length == 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                            return modelo;
                        }

                // A carrier id is required; its value is not checked.
                if (CabeceraGuia.IdTransportista == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El transportista no puede estar vacío.";
                    return modelo;
                }

                // Plate, departure point and arrival point must each be present and non-blank
                // after trimming.
                if (CabeceraGuia.Placa == null || (CabeceraGuia.Placa != null && CabeceraGuia.Placa.Trim().Length == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La placa no puede estar vacía.";
                    return modelo;
                }

                if (CabeceraGuia.PuntoPartida == null || (CabeceraGuia.PuntoPartida != null && CabeceraGuia.PuntoPartida.Trim().Length == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El punto de partida no puede estar vacío.";
                    return modelo;
                }

                if (CabeceraGuia.PuntoLlegada == null || (CabeceraGuia.PuntoLlegada != null && CabeceraGuia.PuntoLlegada.Trim().Length == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El punto de llegada no puede estar vacío.";
                    return modelo;
                }

                // A null or zero destination establishment fails; a negative id passes.
                if (CabeceraGuia.IdEstablecimientoDestino == null || (CabeceraGuia.IdEstablecimientoDestino != null && CabeceraGuia.IdEstablecimientoDestino == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El establecimiento destino no puede estar vacío.";
                    return modelo;
                }

                // Both transport dates are required. The start must not be after the end, so equal
                // dates pass. Example: a start one day after the end fails.
                if (CabeceraGuia.FechaInicioTransporte == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La fecha de inicio de transporte no puede ser vacío.";
                    return modelo;
                }

                if (CabeceraGuia.FechaFinTransporte == null)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La fecha de fin de transporte no puede ser vacío.";
                    return modelo;
                }


                if (CabeceraGuia.FechaInicioTransporte != null && CabeceraGuia.FechaFinTransporte != null)
                    if (CabeceraGuia.FechaInicioTransporte > CabeceraGuia.FechaFinTransporte)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La fecha de inicio de transporte no puede ser mayor que la fecha fin de transporte.";
                        return modelo;
                    }

                // A null related-voucher number passes. A present one must trim to 17 characters,
                // the length of the dashed pattern in the message: 3 + 1 + 3 + 1 + 9.
                if (CabeceraGuia.SecuencialComprobanteRelacionado != null && CabeceraGuia.SecuencialComprobanteRelacionado.Trim().Length != 17)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El número secuencial del comprobante relacionado debe tener el siguiente formato: 001-002-000000293 .";
                    return modelo;
                }

                // The null test comes first, so Trim never runs on null. A route of spaces only
                // fails.
                if (CabeceraGuia.Ruta == null || CabeceraGuia.Ruta == "" || CabeceraGuia.Ruta.Trim().Length == 0)
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El campo ruta no puede estar vacío.";
                    return modelo;
                }

                // Active guide lines; none means failure, and otherwise the success model is
                // returned.
                List<DocumentoGuiaRemisionDetalle> DetalleAsincrono = _context.DocumentoGuiaRemisionDetalles.Where(c => c.Activo && c.IdDocumentoGuiaRemisionCabecera == IdDocumentoaGuiRemisionCabecera).ToList();

                if (DetalleAsincrono == null || (DetalleAsincrono != null && DetalleAsincrono.Count == 0))
                {
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. El detalle de la guía de remisión no puede estar vacío.";
                    return modelo;
                }
            }
            catch (Exception ex)
            {
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Checks an invoice after the send pipeline has run, reading the status flags left on the
        /// header in order: XML generated, signed, authorized, RIDE produced and sent.
        /// Authorization and RIDE fail whenever their flag is not true. Later stages are therefore
        /// judged only for authorized documents with a RIDE. Headers marked as loaded billing
        /// orders are excluded by the query and reported as unavailable.
        /// </summary>
        public ModeloBaseRespuesta ValidacionFacturaDespuesEnvio(long IdDocumentoCabecera)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();
            modelo.Exitoso = true;
            try
            {
                // Requires an active header whose EsOrdenFacturacionCargada is not true.
                DocumentoCabecera Cabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo == true && c.EsOrdenFacturacionCargada != true && c.IdDocumentoCabecera == IdDocumentoCabecera);

                if (Cabecera != null)
                {
                    // An unset XML flag alone does not fail. Only a non-blank stored error does,
                    // and that text is quoted in the message.
                    if (Cabecera.DocXmlGenerado != true)
                    {
                        string MensajeError = "";

                        if (Cabecera.MensajeErrorDocXmlGenerado != null && Cabecera.MensajeErrorDocXmlGenerado != "" && Cabecera.MensajeErrorDocXmlGenerado.Trim().Length > 0)
                        {
                            MensajeError = Cabecera.MensajeErrorDocXmlGenerado;

                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error.El XML del documento presenta el siguiente error: " + MensajeError + ".";
                            return modelo;
                        }
                    }

                    // The nested ifs run this block when the signed flag is not true and
                    // MensajeErrorocFirmado is anything but "", null included. A non-blank message
                    // fails at once. A null or whitespace message falls through to checking the
                    // company's signature row and expiry.
                    if (Cabecera.DocFirmado != true)
                        if (Cabecera.MensajeErrorocFirmado != "")
                    {
                        string Errocito = "";

                        if (Cabecera.MensajeErrorocFirmado != null && Cabecera.MensajeErrorocFirmado != "" && Cabecera.MensajeErrorocFirmado.Trim().Length > 0)
                        {
                            Errocito = Cabecera.MensajeErrorocFirmado;
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error.El archivo pdf del documento no fue firmado de forma correcta." + Errocito;
                            return modelo;
                        }

                        if (Cabecera.IdEmpresa != null)
                        {
                            Empresa EmpresaFacturacion = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == Cabecera.IdEmpresa);

                            if (EmpresaFacturacion != null)
                            {
                                Tbdatosfacturacionelectronica infoFirmaEmpresa2 = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == EmpresaFacturacion.IdEmpresa);

                                if (infoFirmaEmpresa2 == null)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error.No se encuentra una firma electrónica activa.";
                                    return modelo;
                                }

                                // An expired signature reports its validity window as dd/MM/yyyy.
                                // The start date is left blank when ValidationFrom is null.
                                if (infoFirmaEmpresa2 != null && infoFirmaEmpresa2.ValidationTo != null && infoFirmaEmpresa2.ValidationTo < DateTime.Now)
                                {
                                    string desde = "";
                                    string hasta = "";

                                    if (infoFirmaEmpresa2.ValidationFrom != null)
                                    {
                                        DateTime ValidationFrom = infoFirmaEmpresa2.ValidationFrom.Value;
                                        desde = ValidationFrom.ToString("dd/MM/yyyy");
                                    }

                                    if (infoFirmaEmpresa2.ValidationTo != null)
                                    {
                                        DateTime ValidationTo = infoFirmaEmpresa2.ValidationTo.Value;
                                        hasta = ValidationTo.ToString("dd/MM/yyyy");
                                    }

                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error.La firma se encuentra caducada. Fecha Inicio : " + desde + ", Fecha de caducidad: " + hasta;
                                    return modelo;
                                }
                            }
                        }
                    }

                    // Any header not marked authorized fails here. A non-null stored message, even
                    // an empty one, is appended to the text.
                    if (Cabecera.DocAutorizado != true)
                    {
                        if (Cabecera.MensajeErrorDocAutorizado != null)
                        {
                            string Errocito2 = Cabecera.MensajeErrorDocAutorizado;
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error.El documento no se autorizo de forma correcta en el SRI." + Errocito2;
                            return modelo;
                        }
                        else
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error.El documento no se autorizo de forma correcta en el SRI.";
                            return modelo;
                        }
                    }

                    // Same for the RIDE flag, except that the stored message is appended only when
                    // it is non-blank.
                    if (Cabecera.DocRide != true)
                    {
                        if (Cabecera.MensajeErrorDocRide != null)
                        {
                            string Errocito3 = "";

                            if (Cabecera.MensajeErrorDocRide != null && Cabecera.MensajeErrorDocRide != "" && Cabecera.MensajeErrorDocRide.Trim().Length > 0)
                            {
                                Errocito3 = Cabecera.MensajeErrorDocRide;
                            }

                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error.El archivo pdf del documento no se genero de forma correcta en el SRI." + Errocito3;
                            return modelo;
                        }
                        else
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error.El archivo pdf del documento no se genero de forma correcta en el SRI.";
                            return modelo;
                        }
                    }

                    // Reached only after authorization and RIDE pass. A document not marked as
                    // sent whose active client has no email returns Exitoso true with an
                    // explanatory message. If no active person matches IdPersona, reading Correo
                    // throws and the catch returns the generic error.
                    if (Cabecera.DocEnviar != true)
                    {
                        Persona Persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == Cabecera.IdPersona);

                        if (Persona.Correo == null || (Persona.Correo != null && Persona.Correo.Trim().Length == 0))
                        {
                            modelo.Exitoso = true;
                            modelo.Mensaje = "Error.No se envio el correo electrónico a la persona, el campo correo se encuentra vacío.";
                            return modelo;
                        }
                    }
                }
                else
                {
                    // No active, non-loaded header has this id.
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error.El documento no se encuentra disponible.";
                    return modelo;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the status checks ends up as this single message.
                modelo.Exitoso = false;
                modelo.Mensaje = "Error.No se ha producido un error al validar el documento.";
                return modelo;
            }

            return modelo;
        }

        /// <summary>
        /// Checks a settlement (Liquidacion) before sending. There is no loaded-order split. It
        /// rejects voided or authorized headers, then checks the issuing company's signature, the
        /// receiving company's signature, lines, addresses, client identification, establishment,
        /// point of sale, client email and sequence. It then falls through to the final return.
        /// </summary>
        public ModeloBaseRespuesta ValidacionLiquidacionAntesEnvio(long IdDocumentoCabeceraLiquidacion)
        {
            ModeloBaseRespuesta modelo = new ModeloBaseRespuesta();

            try
            {
                // Only an active settlement is found; otherwise the outer else reports it
                // unavailable.
                DocumentoCabeceraLiquidacion CabeceraLiquidacion = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion);

                if (CabeceraLiquidacion != null)
                {
                    List<DocumentoDetalleLiquidacion> ListaDetalle = _context.DocumentoDetalleLiquidaciones.Where(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == CabeceraLiquidacion.IdDocumentoCabeceraLiquidacion).ToList();

                    if (CabeceraLiquidacion.DocAnulado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La liquidación se encuentra anulada.";
                        return modelo;
                    }

                    if (CabeceraLiquidacion.IdEstablecimiento == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El establecimiento no puede estar vacío.";
                        return modelo;
                    }

                    if (CabeceraLiquidacion.DocAutorizado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El documento se encuentra autorizado.";
                        return modelo;
                    }

                    if (CabeceraLiquidacion.DocAnulado == true)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "El documento se encuentra anulado.";
                        return modelo;
                    }

                    TipoIdentificacion tipoRuc = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Ruc");
                    TipoIdentificacion tipoCedula = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Cedula");
                    TipoIdentificacion tipoPasaporte = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Pasaporte");
                    TipoIdentificacion tipoConsumidorFinal = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Venta a consumidor final");
                    TipoIdentificacion tipoIdentifiacionExterior = _context.TipoIdentificacions.FirstOrDefault(c => c.Activo && c.Descripcion == "Identificacion del exterior");

                    // The issuing company's signature row must exist. An expiry before now fails,
                    // and a null expiry passes.
                    Tbdatosfacturacionelectronica infoFirmaEmpresa = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == CabeceraLiquidacion.Empresa.IdEmpresa);

                    if (infoFirmaEmpresa == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. No se ha cargado la firma electrónica.";
                        return modelo;
                    }

                    if (infoFirmaEmpresa != null && infoFirmaEmpresa.ValidationTo != null && DateTime.Now > infoFirmaEmpresa.ValidationTo)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La firma electrónica se encuentra caducada.";
                        return modelo;
                    }

                    List<DocumentoDetalleLiquidacion> listaDetallesLiquidacion = _context.DocumentoDetalleLiquidaciones.Where(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == CabeceraLiquidacion.IdDocumentoCabeceraLiquidacion).ToList();

                    // The receiving company's signature is checked only when both the navigation
                    // and IdEmpresaReceptora are set and an active company matches. A null
                    // ValidationTo passes the lifted comparison.
                    if (CabeceraLiquidacion.EmpresaReceptora != null)
                    {
                        if (CabeceraLiquidacion.IdEmpresaReceptora != null)
                        {
                            Empresa EmpresaFacturacion = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == CabeceraLiquidacion.EmpresaReceptora.IdEmpresa);

                            if (EmpresaFacturacion != null)
                            {
                                Tbdatosfacturacionelectronica EmpresaFirma = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(c => c.Activo && c.FkEmpresa == CabeceraLiquidacion.EmpresaReceptora.IdEmpresa);

                                if (EmpresaFirma == null)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. La empresa no cuenta con una firma activa.";
                                    return modelo;
                                }

                                if (EmpresaFirma != null)
                                    if (DateTime.Now > EmpresaFirma.ValidationTo)
                                    {
                                        modelo.Exitoso = false;
                                        modelo.Mensaje = "Error. La firma electronica se encuentra caducada.";
                                        return modelo;
                                    }
                            }
                        }
                    }


                    // Active settlement lines are required before address and client rules.
                    if (listaDetallesLiquidacion.Count() <= 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. Número de articulos de la liquidación no puede ser vacío.";
                        return modelo;
                    }

                    // Only a non-empty, all-whitespace establishment address fails; null and ""
                    // pass.
                    if (CabeceraLiquidacion.Establecimiento.Direccion != null && CabeceraLiquidacion.Establecimiento.Direccion.Length > 0 && CabeceraLiquidacion.Establecimiento.Direccion.Trim() == "")
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La dirección del establecimiento no puede estar vacia.";
                        return modelo;
                    }

                    // Only the exact empty string fails for the company address; null and a run of
                    // spaces both pass.
                    if (CabeceraLiquidacion.Empresa.Direccion != null && CabeceraLiquidacion.Empresa.Direccion == "")
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La dirección de la matriz no puede estar vacia.";
                        return modelo;
                    }

                    if (CabeceraLiquidacion.Persona.IdTipoIdentificacion == null)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. Se debe seleccionar un tipo de identificacion para la persona.";
                        return modelo;
                    }

                    // Client Ruc length rules: 13 trimmed characters for RUC, 10 for cedula, and
                    // non-blank for passport, final-consumer and foreign types.
                    if (CabeceraLiquidacion.Persona.IdTipoIdentificacion != null)
                        if (CabeceraLiquidacion.Persona.IdTipoIdentificacion == tipoRuc.IdTipoIdentificacion)
                            if (CabeceraLiquidacion.Persona.Ruc.Trim().Length != 13)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                return modelo;
                            }

                    if (CabeceraLiquidacion.Persona.IdTipoIdentificacion != null)
                        if (CabeceraLiquidacion.Persona.IdTipoIdentificacion == tipoCedula.IdTipoIdentificacion)
                            if (CabeceraLiquidacion.Persona.Ruc.Trim().Length != 10)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                return modelo;
                            }

                    if (CabeceraLiquidacion.Persona.IdTipoIdentificacion != null)
                        if (CabeceraLiquidacion.Persona.IdTipoIdentificacion == tipoPasaporte.IdTipoIdentificacion)
                            if (CabeceraLiquidacion.Persona.Ruc.Trim().Length == 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                return modelo;
                            }

                    if (CabeceraLiquidacion.Persona.IdTipoIdentificacion != null)
                        if (CabeceraLiquidacion.Persona.IdTipoIdentificacion == tipoConsumidorFinal.IdTipoIdentificacion)
                            if (CabeceraLiquidacion.Persona.Ruc.Trim().Length == 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                return modelo;
                            }

                    if (CabeceraLiquidacion.Persona.IdTipoIdentificacion != null)
                        if (CabeceraLiquidacion.Persona.IdTipoIdentificacion == tipoIdentifiacionExterior.IdTipoIdentificacion)
                            if (CabeceraLiquidacion.Persona.Ruc.Trim().Length == 0)
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. Número de carácteres del tipo de identificación es incorrecto.";
                                return modelo;
                            }

                    // A whitespace-only client address fails; null passes.
                    if (CabeceraLiquidacion.Persona.Direccion != null && CabeceraLiquidacion.Persona.Direccion.Trim().Length == 0)
                    {
                        modelo.Exitoso = false;
                        modelo.Mensaje = "Error. La dirección del cliente no puede estar vacia.";
                        return modelo;
                    }

                    // Non-positive establishment or point-of-sale ids fail. A null point of sale
                    // passes and skips the sequence rule.
                    if (CabeceraLiquidacion.IdEstablecimiento != null)
                        if (CabeceraLiquidacion.IdEstablecimiento <= 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. El establecimiento no puede estar vacío.";
                            return modelo;
                        }

                    if (CabeceraLiquidacion.IdPuntoVenta != null)
                        if (CabeceraLiquidacion.IdPuntoVenta <= 0)
                        {
                            modelo.Exitoso = false;
                            modelo.Mensaje = "Error. El punto de venta no puede estar vacío.";
                            return modelo;
                        }

                    // A missing client email returns with Exitoso true before the sequence rule is
                    // reached.
                    if (CabeceraLiquidacion.Persona.Correo == null || CabeceraLiquidacion.Persona.Correo == "")
                    {
                        modelo.Exitoso = true;
                        modelo.Mensaje = "Error. El cliente no tiene correo asignado.";
                        return modelo;
                    }

                    // With both ids positive, requires an active document type, a non-null
                    // IdEmpresa and an active sequence row matching all four keys.
                    if (CabeceraLiquidacion.IdEstablecimiento != null && CabeceraLiquidacion.IdEstablecimiento > 0)
                    {
                        if (CabeceraLiquidacion.IdPuntoVenta != null && CabeceraLiquidacion.IdPuntoVenta > 0)
                        {
                            TipoDocumento TipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.IdTipoDocumento == CabeceraLiquidacion.IdTipoDocumento);

                            if (TipoDocumento != null && CabeceraLiquidacion.IdEmpresa != null)
                            {
                                SecuenciaDocumentos SecuenciaDocumento = _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == CabeceraLiquidacion.IdEmpresa && c.IdEstablecimiento == CabeceraLiquidacion.IdEstablecimiento && c.IdPuntoVenta == CabeceraLiquidacion.IdPuntoVenta && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento);

                                if (SecuenciaDocumento == null)
                                {
                                    modelo.Exitoso = false;
                                    modelo.Mensaje = "Error. No existe secuencia para el documento.";
                                    return modelo;
                                }
                            }
                            else
                            {
                                modelo.Exitoso = false;
                                modelo.Mensaje = "Error. El tipo de documento no puede estar vacío.";
                                return modelo;
                            }
                        }
                    }
                }

                else
                {
                    // No active settlement has this id.
                    modelo.Exitoso = false;
                    modelo.Mensaje = "Error. La liquidación no se encuentra disponible.";
                    return modelo;
                }
            }

            catch (Exception ex)
            {
                // Exceptions from any rule become this generic message.
                modelo.Exitoso = false;
                modelo.Mensaje = "Error. Al procesar la función de validación.";
                return modelo;
            }

            return modelo;
        }
    }
}
