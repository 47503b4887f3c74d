/*
 * Tests invoicing and billing orders through OrdenFacturacionController. It covers per-rate totals
 * of a two-line invoice, the per-line subtotal call, orders uploaded as .xlsx and numbered by the
 * receiving company, orders without VAT or outside VAT, a malformed upload, and a full SRI round
 * trip in two environments. Empresa builds the company, plan, invoice sequence, client and one 15
 * % and one 0 % product; the debit-note tests call it too, so its client email is also their mail
 * recipient. Xlsx writes the minimal workbook the order uploads read. Each fact passes a Casos
 * method name to SitioAspNet.Correr.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Web.Mvc;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaMVC.Controllers;
using Efacturity.Models;
using Xunit;

namespace ZalviDex.Tests
{
    /// <summary>
    /// This class shares its xUnit collection with the debit-note tests, so the two classes never
    /// run their cases at the same time.
    /// </summary>
    [Collection("SRI")]
    public class OrdenFacturacionTests
    {
        [Fact]
        public void La_factura_con_dos_tarifas_de_IVA_guarda_sus_totales_por_tarifa_y_la_vacia_muestra_el_mensaje()
            => SitioAspNet.Correr<Casos>(nameof(Casos.FacturaDosTarifas));

        [Fact]
        public void El_subtotal_de_una_linea_resta_el_descuento_y_calcula_el_IVA_de_su_producto()
            => SitioAspNet.Correr<Casos>(nameof(Casos.SubtotalConDescuento));

        [Fact]
        public void La_orden_cargada_desde_Excel_crea_su_documento_y_la_empresa_receptora_le_da_su_numero()
            => SitioAspNet.Correr<Casos>(nameof(Casos.OrdenYSecuencia));

        [Fact]
        public void La_orden_sin_IVA_escogido_o_no_objeto_de_IVA_para_una_empresa_sin_usuario_crea_su_documento_con_su_total_y_el_archivo_danado_no_se_da_por_cargado()
            => SitioAspNet.Correr<Casos>(nameof(Casos.OrdenSinIvaNoObjetoYDanada));

        [Fact]
        public void La_factura_completa_se_firma_y_el_SRI_la_autoriza_en_los_dos_ambientes_con_su_XML_su_RIDE_y_el_correo()
            => SitioAspNet.Correr<Casos>(nameof(Casos.EnvioSri));

        public class Casos : SitioAspNet.EnSitio
        {
            /// <summary>
            /// Returns a controller acting for the given user; a fresh one is taken per request and
            /// kept when its TempData must be read.
            /// </summary>
            internal static OrdenFacturacionController Controlador(long idUsuario) => ConfiguracionEmpresaTests.Casos.Controlador<OrdenFacturacionController>(idUsuario);

            /// <summary>Empresa con plan ilimitado, secuencia de facturas, un cliente y dos productos: IVA 15 % y 0 %.</summary>
            internal static (PuntoVenta PuntoVenta, Persona Cliente, Producto Iva15, Producto Iva0) Empresa(long idUsuario, string ruc, long secuencia)
            {
                // Starts from the point of sale that BaseDatos.Empresa gives the user, then tags
                // that company with the given RUC and owner. The RUC reappears in access keys and
                // folder names.
                var puntoVenta = BaseDatos.Empresa(idUsuario);
                using (var db = BaseDatos.Contexto())
                {
                    var empresa = db.Empresas.Find(puntoVenta.IdEmpresa);
                    empresa.Ruc = ruc; empresa.IdUsuario = idUsuario;
                    // Plan type 3 runs from yesterday to a year ahead, so the current time always
                    // falls inside it.
                    db.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, IdTipoPlan = 3, FechaInicialPlan = DateTime.Now.AddDays(-1), FechaFinalPlan = DateTime.Now.AddYears(1) });
                    // Invoice numbering (document type 2) starts at secuencia. FacturaDosTarifas
                    // passes 5 and expects invoice 000000005 and a counter of 6 afterwards.
                    db.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = puntoVenta.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 2, SecuenciaDocumento = secuencia, CantidadCaracteres = 9 });
                    // The client's email is the address the SRI send tests of both classes expect
                    // in the To header.
                    var cliente = db.Personas.Add(new Persona { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "0912345678", RazonSocial = "María Pérez", Correo = "maria@ejemplo.ec" });
                    // Price 10 on IdImpuesto 4 and 5.5 on IdImpuesto 2 are the numbers the invoice
                    // totals below are built from.
                    var iva15 = db.Productos.Add(new Producto { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoArticulo = 1, IdImpuesto = 4, Codigo = "P1", Nombre = "Abono 15", Precio = 10m });
                    var iva0 = db.Productos.Add(new Producto { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoArticulo = 1, IdImpuesto = 2, Codigo = "P2", Nombre = "Semilla 0", Precio = 5.5m });
                    db.SaveChanges();
                    return (puntoVenta, cliente, iva15, iva0);
                }
            }

            public void FacturaDosTarifas()
            {
                var e = Empresa(801, "0990000701001", 5);
                // Two lines, 2 × 10 at 15 % and 1 × 5.5 at 0 %, give taxed base 20, untaxed base
                // 5.5, VAT 3, subtotal 25.5 and total 28.5.
                var factura = new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 1, FechaEmision = DateTime.Now, FechaVencimiento = DateTime.Now };
                factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 2, Precio = 10m });
                factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 5.5m });

                var redirige = (RedirectToRouteResult)Controlador(801).RegistrarDocumento(factura);
                var vacia = Controlador(801);
                // An invoice with no items is posted here, but its result is only checked at the
                // end of the case.
                var sinItems = vacia.RegistrarDocumento(new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 1 });

                Assert.Equal("RevisionDocumento", redirige.RouteValues["action"]);
                // The printable report for the saved invoice is returned as file bytes.
                Assert.IsType<FileContentResult>(Controlador(801).ReportGenerarFacturaReport((long)redirige.RouteValues["id"]));
                DocumentoElectronicoModel Prueba(int dias, decimal cantidad) => new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 1, FechaEmision = DateTime.Now, DiasCredito = dias, Items = { new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = cantidad, Precio = 10m } } };
                var sinCredito = Controlador(801);
                // Zero credit days are rejected: the form comes back and TempData carries the
                // message.
                Assert.IsType<ViewResult>(sinCredito.RegistrarDocumentoPrueba(Prueba(0, 1)));
                Assert.Contains("Verifique que los días de crédito sean correctos.", (string)sinCredito.TempData["notification"]);
                var cantidadCero = Controlador(801);
                // With 30 days but quantity zero, the item check rejects it instead.
                Assert.IsType<ViewResult>(cantidadCero.RegistrarDocumentoPrueba(Prueba(30, 0)));
                Assert.Contains("Verifique la cantidad, el precio y el descuento de cada item.", (string)cantidadCero.TempData["notification"]);
                long idProforma;
                using (var db = BaseDatos.Contexto())
                {
                    // A proforma whose only line uses an inactive product. SaveChanges runs twice
                    // because the detail needs the proforma's generated IdProformaCabecera.
                    var retirado = db.Productos.Add(new Producto { Activo = false, IdEmpresa = e.PuntoVenta.IdEmpresa.Value, IdTipoArticulo = 1, IdImpuesto = 4, Codigo = "P3", Nombre = "Abono retirado", Precio = 7m });
                    var proforma = db.ProformaCabeceras.Add(new ProformaCabecera { Activo = true, IdEmpresa = e.PuntoVenta.IdEmpresa, IdPersona = e.Cliente.IdPersona, FechaEmision = DateTime.Now, Secuencial = "000000001", ComprobantevSubtotal12 = 7m, ComprobantevIvatotal = 1.05m, ComprobantevTotal = 8.05m });
                    db.SaveChanges();
                    db.ProformaDetalles.Add(new ProformaDetalle { Activo = true, IdProformaCabecera = proforma.IdProformaCabecera, IdProducto = retirado.IdProducto, Cantidad = 1, Precio = 7m, SubTotal = 7m, Total = 8.05m });
                    db.SaveChanges();
                    idProforma = proforma.IdProformaCabecera;
                }
                // Opening a new invoice from that proforma still carries its line with total 8.05
                // (7 plus 1.05 of VAT), even though the product is inactive.
                Assert.Equal(8.05m, ((DocumentoElectronicoModel)((ViewResult)Controlador(801).RegistrarDocumento(idProforma)).Model).Items.Single().Total);
                var paginaRevision = Controlador(801);
                var vistaRevision = (ViewResult)paginaRevision.RevisionDocumento((long)redirige.RouteValues["id"]);
                // The revision page must link to the manual SRI send for this invoice id.
                Assert.Contains("/OrdenFacturacion/EnviarDocumentoManualSri?IdDocumentoCabecera=" + redirige.RouteValues["id"], MaestrosTests.Casos.Html(paginaRevision, vistaRevision, "RevisionDocumento"));
                var revision = (DocumentoElectronicoModel)vistaRevision.Model;
                // ComprobantevSubtotal12 holds the 20 taxed at 15 %, and the sequence 5 given to
                // Empresa yields 001-001-000000005.
                Assert.Equal(("001-001-000000005", 20m, 5.5m, 3m, 25.5m, 28.5m), (revision.Secuencial, revision.ComprobantevSubtotal12.Value, revision.ComprobantevSubtotal0, revision.ComprobantevIvatotal, revision.ComprobantevSubtotal, revision.ComprobantevTotal));
                // Line totals include VAT: 20 + 3 = 23 for the 15 % line and 5.5 for the 0 % line.
                // OrderBy makes the check independent of the order in which Items come back.
                Assert.Equal(new[] { 23m, 5.5m }, revision.Items.OrderBy(c => c.IdProducto).Select(c => c.Total));
                using (var db = BaseDatos.Contexto())
                {
                    var guardada = db.DocumentoCabecera.Find(revision.IdDocumentoCabecera);
                    Assert.Equal((20m, 5.5m, 3m, 28.5m), (guardada.ComprobantevSubtotal12.Value, guardada.ComprobantevSubtotal0, guardada.ComprobantevIvatotal, guardada.ComprobantevTotal));
                    // Only the accepted invoice consumed a number: the counter moved from 5 to 6,
                    // so the rejected attempts and the proforma form took none.
                    Assert.Equal(6, db.SecuenciaDocumentos.Single(c => c.IdEmpresa == e.PuntoVenta.IdEmpresa).SecuenciaDocumento);
                    // Links the client to user 801 before the XML is built from the saved invoice.
                    db.Personas.Find(e.Cliente.IdPersona).IdUsuario = 801;
                    db.SaveChanges();
                }
                // El XML por GetXmlFacturaAsync: clave con el RUC del emisor; base del IVA; base, código, tarifa y valor de cada línea.
                var funciones = new ZalviDex.Clases.CFuncionesComprobantesElectronicos();
                // GetXmlFacturaAsync returns an XML document whose OuterXml is parsed again with
                // LINQ to XML.
                var xml = XDocument.Parse(funciones.GetXmlFacturaAsync((int)revision.IdDocumentoCabecera, false, "01", e.Cliente.IdPersona).OuterXml).Root;
                // Normalizes a numeric element to invariant text with at most two decimals, so
                // 20.00 becomes 20 and 5.50 becomes 5.5; the asserts then do not depend on how
                // many decimals the XML writes.
                string Numero(XElement x) => decimal.Parse(x.Value, System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                Assert.Equal(("0990000701001", "20"), (xml.Descendants("claveAcceso").Single().Value.Substring(10, 13), Numero(xml.Descendants("totalImpuesto").Single().Element("baseImponible"))));
                // For the 15 % line, 2 × 10 = 20 is the base, the code is 4, the rate 15 and the
                // VAT 20 × 0.15 = 3; the 0 % line has code 0, rate 0 and no VAT.
                Assert.Equal(new[] { "20 4 15 20 3", "5.5 0 0 5.5 0" }, xml.Descendants("detalle").Select(d => string.Join(" ", new[] { d.Element("precioTotalSinImpuesto"), d.Descendants("codigoPorcentaje").Single(),
                    d.Descendants("tarifa").Single(), d.Descendants("baseImponible").Single(), d.Descendants("valor").Single() }.Select(Numero))));
                // For id 0 the manual XML builder returns null.
                Assert.Null(funciones.GetXmlFacturaManualAsync(0, false, 0));
                // The item-less invoice from the start of the case was refused with its own
                // message.
                Assert.IsType<ViewResult>(sinItems);
                Assert.Contains("Factura debe tener al menos un item agregado.", (string)vacia.TempData["notification"]);
            }

            public void SubtotalConDescuento()
            {
                var e = Empresa(802, "0990000702001", 1);
                // Descuento is a percentage: 3 × 10 = 30, 10 % of that is 3, the subtotal is 27,
                // VAT of 15 % on 27 is 4.05, and the total is 31.05.
                var linea = (DocumentoElectronicoSubtotalesRespuesta)Controlador(802).CalcularSubtotalProducto(new DocumentoElectronicoSubtotalesPeticion { IdProducto = e.Iva15.IdProducto, Cantidad = 3, Precio = 10m, Descuento = 10m }).Data;

                Assert.Equal((3m, 27m, 15m, 4.05m, 31.05m), (linea.ValorDescuento, linea.Subtotal, linea.PorcentajeIva, linea.Iva, linea.Total));
            }

            public void OrdenYSecuencia()
            {
                // La empresa emisora, registrada como la registra el programa (con su tipo de documento "Orden de facturación").
                Assert.True(new Efacturity.Logic.Usuarios.ConfiguracionesUsuariosClient().CreaUsuarioEmpresa(new Efacturity.Models.General.ConfiguracionUsuarioViewModels.PerfilUsuarioViewModel { Ruc = "0990000711001", RazonSocial = "Emisora S.A.", IdTipoPlan = 3 }, 811).Exitoso);
                // The receiving company gets invoice sequence 41; that number is applied to the
                // order later.
                var receptora = Empresa(812, "1790012345001", 41);
                long idEmisora;
                using (var db = BaseDatos.Contexto())
                {
                    idEmisora = db.Empresas.Single(c => c.Ruc == "0990000711001").IdEmpresa;
                    // The issuer gets a client record with the receiver's RUC before the order is
                    // loaded; the next case loads without one.
                    db.Personas.Add(new Persona { Activo = true, IdEmpresa = idEmisora, IdTipoTipoPersona = 2, IdTipoIdentificacion = 1, Ruc = "1790012345001", RazonSocial = "Receptora S.A." });
                    db.SaveChanges();
                }
                // A header row plus one order row: 2 units at 50, total 100.
                var archivo = new ArchivoSubido("orden.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    Xlsx(new[] { "Fila", "Ruc", "Detalle", "Cantidad", "Valor", "Total" }, new object[] { 1, "1790012345001", "Transporte", 2, 50, 100 }));
                // Upload form fields: article type 2, tax 4, a billing deadline ten days ahead in
                // yyyy-MM-dd, and the detail text.
                var formulario = new FormCollection { { "IdTipoArticulo", "2" }, { "IdImpuesto", "4" }, { "FechaMaximaFacturacion", DateTime.Now.AddDays(10).ToString("yyyy-MM-dd") }, { "DetalleFacturas", "Orden de marzo" } };

                // Registrar is awaited through Result; its view model reports the rows read and
                // exactly one generated document.
                var cargada = (ItemOrdenFacturacionViewModel)((ViewResult)Controlador(811).Registrar(formulario, archivo).Result).Model;
                var documento = cargada.NuevosDocumentos.Single().IdDocumentoGenerado.Value;
                // The receiver opens the order for numbering, and the form shows 100 as the taxed
                // subtotal.
                var formularioSecuencia = (DocumentoElectronicoModel)((ViewResult)Controlador(812).OrdenAgregarSecuencia(documento)).Model;
                // Posting the receiver's own establishment and point of sale numbers the document
                // and redirects with the same id.
                var numerada = (RedirectToRouteResult)Controlador(812).OrdenAgregarSecuencia(new DocumentoElectronicoModel { IdDocumentoCabecera = documento, IdEstablecimiento = receptora.PuntoVenta.IdEstablecimiento, IdPuntoVenta = receptora.PuntoVenta.IdPuntoVenta, IdFormaPago = 1 });
                var ordenes = (ZalviDex.Models.ListarDocumentosElectronicosViewModel)((ViewResult)Controlador(812).ListarOrdenes(null, null, null, null, null, null)).Model;
                // An Excel report of today's documents for the receiver, checked below for how
                // often the receiver's RUC appears.
                var excel = (FileContentResult)Controlador(812).ReportDocumentosElectronicos(new ZalviDex.Models.ListarDocumentosElectronicosViewModel { FechaDesde = DateTime.Today, FechaHasta = DateTime.Today, TipoSeleccionTab = "", ExtensionDoc = "EXCEL" });

                Assert.Equal((1, 1), (cargada.CantidadFilasArchivo, cargada.FilasCorrectas));
                Assert.Equal(100m, formularioSecuencia.ComprobantevSubtotal12);
                Assert.Equal(documento, numerada.RouteValues["id"]);
                Assert.Equal("001-001-000000041", Assert.Single(ordenes.DocumentoElectronicos).Secuencial);
                using (var libro = new ZipArchive(new MemoryStream(excel.FileContents)))
                    // El RUC de la receptora va en sus dos columnas (Ruc, RucEmpresa), no en la del IVA 8 %.
                    Assert.Equal(2, libro.Entries.Where(h => h.FullName.StartsWith("xl/worksheets/")).Sum(h => System.Text.RegularExpressions.Regex.Matches(new StreamReader(h.Open()).ReadToEnd(), "1790012345001").Count));
                using (var db = BaseDatos.Contexto())
                {
                    var d = db.DocumentoCabecera.Find(documento);
                    // The order belongs to the issuer and points to the receiver. Its total 115 is
                    // 100 plus 15 %, and its number came from the receiver's sequence 41, which
                    // now stands at 42.
                    Assert.Equal((idEmisora, receptora.PuntoVenta.IdEmpresa.Value, "001-001-000000041", 115m), (d.IdEmpresa.Value, d.IdEmpresaReceptora.Value, d.Secuencial, d.ComprobantevTotal));
                    Assert.Equal(42, db.SecuenciaDocumentos.Single(c => c.IdEmpresa == receptora.PuntoVenta.IdEmpresa).SecuenciaDocumento);
                    // The issuer's document-type counter stands at 2 after one order, and
                    // OrdenSinIvaNoObjetoYDanada sees 3 after two, so each generated order
                    // advances it by one.
                    Assert.Equal(2, db.TipoDocumentos.Single(c => c.IdEmpresa == idEmisora).SecuenciaDocumento);
                }
            }

            public void OrdenSinIvaNoObjetoYDanada()
            {
                // La receptora no tiene usuario con su RUC ni es aún cliente de la emisora; la orden sin IVA escogido deja el combo en 0.
                Assert.True(new Efacturity.Logic.Usuarios.ConfiguracionesUsuariosClient().CreaUsuarioEmpresa(new Efacturity.Models.General.ConfiguracionUsuarioViewModels.PerfilUsuarioViewModel { Ruc = "0990000713001", RazonSocial = "Emisora Dos S.A.", IdTipoPlan = 3 }, 813).Exitoso);
                // The receiver is created with its own RUC, but unlike in OrdenYSecuencia no
                // client record is added to the issuer.
                Empresa(814, "1790012346001", 1);
                (OrdenFacturacionController Controlador, ActionResult Vista) Cargar(string impuesto, byte[] libro)
                {
                    // Each load uses a new controller and returns it with the view, so TempData is
                    // read from the controller that handled the request.
                    var controlador = Controlador(813);
                    return (controlador, controlador.Registrar(new FormCollection { { "IdTipoArticulo", "2" }, { "IdImpuesto", impuesto }, { "FechaMaximaFacturacion", DateTime.Now.AddDays(10).ToString("yyyy-MM-dd") }, { "DetalleFacturas", "Orden" } },
                        new ArchivoSubido("orden.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", libro)).Result);
                }
                // Loads a one-row order of 1 × 100 with the given tax id and returns the generated
                // document id.
                long Documento(string impuesto) => ((ItemOrdenFacturacionViewModel)((ViewResult)Cargar(impuesto, Xlsx(new[] { "Fila", "Ruc", "Detalle", "Cantidad", "Valor", "Total" }, new object[] { 1, "1790012346001", "Flete", 1, 100, 100 })).Vista).Model).NuevosDocumentos.Single().IdDocumentoGenerado.Value;

                // Tax 0 puts the whole 100 in the 0 % subtotal and adds no VAT: subtotal 100,
                // total 100.
                var sinIva = Documento("0");
                // Tax 6 leaves the 0 % subtotal at 0 and puts 100 in ComprobantevSubtotalNoIva;
                // the total is still 100.
                var noObjeto = Documento("6");
                // Plain semicolon-separated text is not an .xlsx zip, so the load fails and only
                // the notification is checked.
                var danado = Cargar("4", Encoding.ASCII.GetBytes("Fila;Ruc;Detalle")).Controlador;

                Assert.Contains("Verifique que todos los datos ingresados sean correctos.", (string)danado.TempData["notification"]);
                using (var db = BaseDatos.Contexto())
                {
                    var d = db.DocumentoCabecera.Find(sinIva);
                    Assert.Equal((100m, 100m, 100m), (d.ComprobantevSubtotal0, d.ComprobantevSubtotal, d.ComprobantevTotal));
                    d = db.DocumentoCabecera.Find(noObjeto);
                    Assert.Equal((0m, 100m, 100m, 100m), (d.ComprobantevSubtotal0, d.ComprobantevSubtotalNoIva.Value, d.ComprobantevSubtotal, d.ComprobantevTotal));
                    var idEmisora = db.Empresas.Single(c => c.Ruc == "0990000713001").IdEmpresa;
                    // The two generated orders leave the issuer's counter at 3; the damaged upload
                    // added none.
                    Assert.Equal(3, db.TipoDocumentos.Single(c => c.IdEmpresa == idEmisora).SecuenciaDocumento);
                }
            }

            public void EnvioSri()
            {
                // Una clave real del SRI: su dígito verificador (6) sale del módulo 11.
                Assert.Equal("0312202201019007200200120029020004874985766297216", new ZalviDex.Clases.FacturacionClass().ClaveAcceso("03122022", "01", "0190072002001", "2", "002", "902", "000487498", "57662972"));
                // This company's invoice numbering starts at 9.
                var e = Empresa(821, "0990000721001", 9);
                // Saves the same two-line invoice as FacturaDosTarifas, paid with IdFormaPago 6,
                // and returns its id; each call takes a new number.
                long Factura()
                {
                    var factura = new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 6, FechaEmision = DateTime.Now, FechaVencimiento = DateTime.Now };
                    factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 2, Precio = 10m });
                    factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 5.5m });
                    return (long)((RedirectToRouteResult)Controlador(821).RegistrarDocumento(factura)).RouteValues["id"];
                }
                var sinFirma = Controlador(821);
                // Without an uploaded certificate, the manual send stops and redirects back to
                // revision with an error.
                var rechazo = (RedirectToRouteResult)sinFirma.EnviarDocumentoManualSri(Factura()).Result;
                Assert.Equal("RevisionDocumento", rechazo.RouteValues["action"]);
                Assert.Contains("Error. No se ha cargado la firma electrónica.", (string)sinFirma.TempData["notification"]);

                // Uploads the .p12 and waits for it, so the sends in the loop can sign.
                ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.BaseController>(821).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", File.ReadAllBytes(SriTests.P12))).Wait();
                void Ambiente(string valor) => SitioAspNet.Ajuste("AmbienteSri", valor);
                // Each pass sends a new invoice, because an already authorized one is refused, as
                // the end of each pass checks.
                foreach (var ambiente in new[] { "1", "2" })
                {
                    var id = Factura();
                    var envio = Controlador(821);
                    // The environment setting changes after the controller is built and before the
                    // send.
                    Ambiente(ambiente);
                    envio.EnviarDocumentoManualSri(id).Wait();
                    using (var db = BaseDatos.Contexto())
                    {
                        var d = db.DocumentoCabecera.Find(id);
                        var clave = d.ClaveAccesoXML;
                        // After the send, the signed, authorized, RIDE and email flags are all
                        // true and no RIDE error is stored; the character at position 23 of the
                        // access key equals the environment value.
                        Assert.Equal((true, true, true, true, ambiente, (string)null), (d.DocFirmado.Value, d.DocAutorizado.Value, d.DocRide.Value, d.DocEnviar.Value, clave.Substring(23, 1), d.MensajeErrorDocRide));
                        Assert.Equal(DateTime.Today, d.FechaAutorizacion.Value.Date);
                        var autorizado = XDocument.Parse(File.ReadAllText(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\documentosautorizados\" + clave + ".xml"))).Root;
                        Assert.Equal(("AUTORIZADO", clave), (autorizado.Element("estado").Value, autorizado.Element("numeroAutorizacion").Value));
                        // PreserveWhitespace keeps the text exactly as signed, since a whitespace
                        // change would alter the digest and fail CheckSignature; without
                        // arguments, CheckSignature verifies against the key in the signature's
                        // KeyInfo.
                        var firmado = new XmlDocument { PreserveWhitespace = true };
                        firmado.LoadXml(autorizado.Element("comprobante").Value);
                        var firma = new SignedXml(firmado);
                        firma.LoadXml((XmlElement)firmado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                        Assert.True(firma.CheckSignature());
                        var f = XDocument.Parse(autorizado.Element("comprobante").Value).Root;
                        // The buyer appears with identification type 05 and the client's RUC, and
                        // IdFormaPago 6 comes out as formaPago 19.
                        Assert.Equal((clave, "05", "0912345678", "19"), (f.Descendants("claveAcceso").Single().Value, f.Descendants("tipoIdentificacionComprador").Single().Value, f.Descendants("identificacionComprador").Single().Value, f.Descendants("formaPago").Single().Value));
                        // There is one totalImpuesto per rate: code 4 with base 20 and VAT 3, and
                        // code 0 with base 5.5 and VAT 0.
                        Assert.Equal(new[] { "4 20 3", "0 5.5 0" }, f.Descendants("totalImpuesto").Select(t => t.Element("codigoPorcentaje").Value + " " + decimal.Parse(t.Element("baseImponible").Value, System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + decimal.Parse(t.Element("valor").Value, System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
                        Assert.Equal(new[] { "20", "5.5" }, f.Descendants("detalle").Select(t => decimal.Parse(t.Element("precioTotalSinImpuesto").Value, System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
                        // The RIDE text names the environment: PRUEBAS for 1 and PRODUCCION for 2.
                        Assert.Contains(ambiente == "1" ? "(PRUEBAS)Tj" : "(PRODUCCION)Tj", MaestrosTests.Casos.TextoPdf(File.ReadAllBytes(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\pdf\" + clave + ".pdf"))));
                        // A barcode image named by the key is written under the company's RUC in
                        // the FAC folder.
                        Assert.True(File.Exists(Path.Combine(BaseDatos.Carpeta, "BarCode", "0990000721001", "BarCode", "FAC", clave + ".jpeg")));
                        // Exactly one stored email carries this invoice's PDF; it goes to the
                        // client and names the XML attachment.
                        var eml = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains(clave + ".pdf"));
                        Assert.Contains("\r\nTo: maria@ejemplo.ec\r\n", eml);
                        Assert.Contains(clave + ".xml\"", eml);
                        // ReporetGenerarFacturaIva8 returns true, and the PDF at the same path
                        // then holds Par_FormaPago. ISO-8859-1 maps each byte to one character, so
                        // the raw page streams can be searched as text.
                        Assert.True(Controlador(821).ReporetGenerarFacturaIva8(id).Result);
                        var iva8 = new iTextSharp.text.pdf.PdfReader(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\pdf\" + clave + ".pdf"));
                        Assert.Contains("(Par_FormaPago)Tj", string.Concat(Enumerable.Range(1, iva8.NumberOfPages).Select(n => Encoding.GetEncoding("iso-8859-1").GetString(iva8.GetPageContent(n)))));
                    }
                    var otraVez = Controlador(821);
                    // A second send of the authorized invoice only redirects to revision with a
                    // notice.
                    Assert.Equal("RevisionDocumento", ((RedirectToRouteResult)otraVez.EnviarDocumentoManualSri(id).Result).RouteValues["action"]);
                    Assert.Contains("El documento se encuentra autorizado.", (string)otraVez.TempData["notification"]);
                }
                // Sets AmbienteSri back to 1, since the loop ended on 2.
                Ambiente("1");
            }

            /// <summary>Un libro .xlsx mínimo (una hoja, celdas de texto en línea y números).</summary>
            private static byte[] Xlsx(params object[][] filas)
            {
                // Strings become inline-string cells and other values become <v> cells, so the
                // workbook needs no shared-strings part.
                string Celda(object v) => v is string s ? $"<c t=\"inlineStr\"><is><t>{s}</t></is></c>" : $"<c><v>{v}</v></c>";
                // Content types, the package link to the workbook, the workbook with one sheet
                // named Orden, its link to sheet1, and the sheet rows form the chain from package
                // root to data.
                var partes = new[]
                {
                    ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>"),
                    ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
                    ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Orden\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>"),
                    ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
                    ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + string.Concat(filas.Select(f => "<row>" + string.Concat(f.Select(Celda)) + "</row>")) + "</sheetData></worksheet>")
                };
                using (var memoria = new MemoryStream())
                {
                    // leaveOpen true keeps memoria usable after the archive is disposed. The
                    // archive finishes writing its zip directory on dispose, so ToArray must come
                    // after this using; entries are written as UTF-8 without a byte-order mark.
                    using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
                        foreach (var (nombre, xml) in partes)
                            using (var escritor = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                                escritor.Write(xml);
                    return memoria.ToArray();
                }
            }
        }
    }
}
