/*
 * Tests purchase-settlement documents end to end through their MVC controller inside the site that
 * SitioAspNet runs; each Fact runs one Casos method there by name. Both cases build a company with
 * a numbering sequence, a provider and two products, create settlements through RegistrarDocumento
 * and check the stored totals. The first case then edits, lists and exports them. The second
 * uploads a .p12 signature and sends a settlement under each AmbienteSri value. It then checks the
 * authorized XML and its signature, the saved mails and the downloads, and finally charges and
 * voids documents.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;
using AgricolaData.Entities;
using Efacturity.Logic.General;
using Xunit;
using ZalviDex.Areas.Liquidaciones.Controllers;
using ZalviDex.Areas.Liquidaciones.Models;

namespace ZalviDex.Tests
{
    public class LiquidacionesTests
    {
        [Fact]
        public void La_liquidacion_se_crea_con_sus_totales_se_edita_se_lista_y_se_exporta()
            => SitioAspNet.Correr<Casos>(nameof(Casos.CrearEditarListar));

        [Fact]
        public void La_liquidacion_se_autoriza_en_los_dos_ambientes_el_proveedor_recibe_el_correo_y_se_cobra_o_se_anula()
            => SitioAspNet.Correr<Casos>(nameof(Casos.EnvioSri));

        public class Casos : SitioAspNet.EnSitio
        {
            private static DocumentosElectronicosLiquidacionesController Controlador(long idUsuario) => SitioAspNet.Controlador<DocumentosElectronicosLiquidacionesController>(idUsuario);

            /// <summary>Empresa con plan, numeración de liquidaciones (tipo 7, codDoc 03), un proveedor y dos productos: IVA 15 % y 0 %.</summary>
            private static (PuntoVenta PuntoVenta, Persona Proveedor, Producto Iva15, Producto Iva0) Empresa(long idUsuario, string ruc, long secuencia)
            {
                var puntoVenta = BaseDatos.Empresa(idUsuario);
                using (var db = BaseDatos.Contexto())
                {
                    var empresa = db.Empresas.Find(puntoVenta.IdEmpresa);
                    empresa.Ruc = ruc; empresa.IdUsuario = idUsuario;
                    // The plan starts yesterday and ends in a year, so it is in force whenever the
                    // test runs.
                    db.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, IdTipoPlan = 3, FechaInicialPlan = DateTime.Now.AddDays(-1), FechaFinalPlan = DateTime.Now.AddYears(1) });
                    // Numbering for document type 7 at this point of sale starts at secuencia and
                    // is padded to 9 characters: with 7, the first case expects 001-001-000000007.
                    db.SecuenciaDocumentos.Add(new SecuenciaDocumentos { Activo = true, IdEmpresa = empresa.IdEmpresa, IdEstablecimiento = puntoVenta.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, IdTipoDocumento = 7, SecuenciaDocumento = secuencia, CantidadCaracteres = 9 });
                    var proveedor = db.Personas.Add(new Persona { Activo = true, IdEmpresa = empresa.IdEmpresa, IdUsuario = idUsuario, IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "0923456789", RazonSocial = "Pedro Cacao", Direccion = "Recinto El Triunfo", Correo = "pedro@ejemplo.ec", EsProveedor = true });
                    var iva15 = db.Productos.Add(new Producto { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoArticulo = 1, IdImpuesto = 4, Codigo = "L1", Nombre = "Flete", Precio = 10m });
                    var iva0 = db.Productos.Add(new Producto { Activo = true, IdEmpresa = empresa.IdEmpresa, IdTipoArticulo = 1, IdImpuesto = 2, Codigo = "L2", Nombre = "Cacao en grano", Precio = 5.5m });
                    // One save fills the generated ids of the provider and products; only those
                    // ids are read after the context is disposed.
                    db.SaveChanges();
                    return (puntoVenta, proveedor, iva15, iva0);
                }
            }

            private static DocumentoElectronicoLiquidacionModel Liquidacion((PuntoVenta PuntoVenta, Persona Proveedor, Producto Iva15, Producto Iva0) e, decimal cantidadFlete)
            {
                var modelo = new DocumentoElectronicoLiquidacionModel { IdPersona = e.Proveedor.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 6, FechaEmision = DateTime.Now, FechaVencimiento = DateTime.Now };
                // Descuento on the freight line works as a percentage in the checks below: 2 × 10
                // = 20, less 10 % is 18.
                modelo.Items.Add(new ItemDocumentoCabeceraLiquidacionModel { IdProducto = e.Iva15.IdProducto, Cantidad = cantidadFlete, Precio = 10m, Descuento = 10m });
                modelo.Items.Add(new ItemDocumentoCabeceraLiquidacionModel { IdProducto = e.Iva0.IdProducto, Cantidad = 1, Precio = 5.5m });
                return modelo;
            }

            private static long Crear(long idUsuario, (PuntoVenta, Persona, Producto, Producto) e, decimal cantidadFlete = 2)
                => (long)((RedirectToRouteResult)Controlador(idUsuario).RegistrarDocumento(Liquidacion(e, cantidadFlete))).RouteValues["id"];

            public void CrearEditarListar()
            {
                var e = Empresa(960, "0990000960001", 7);
                var vacia = Controlador(960);
                var sinItems = Liquidacion(e, 2); sinItems.Items.Clear();
                // With no items the action stays on the form and explains why in TempData.
                Assert.IsType<ViewResult>(vacia.RegistrarDocumento(sinItems));
                Assert.Contains("al menos un item", (string)vacia.TempData["notification"]);

                long id = Crear(960, e);
                using (var db = BaseDatos.Contexto())
                {
                    // Subtotal without tax 18 + 5.50 = 23.50, discount total 2 (10 % of 20), total
                    // 23.50 + 2.70 = 26.20.
                    var d = db.DocumentoCabeceraLiquidaciones.Find(id);
                    // Flete: 2 × 10 − 10 % = 18 con IVA 15 % (2.70); cacao 5.50 con IVA 0 %.
                    Assert.Equal(("001-001-000000007", 7L, 18m, 5.5m, 23.5m, 2.7m, 2m, 26.2m), (d.Secuencial, d.IdTipoDocumento, d.ComprobantevSubtotal12.Value, d.ComprobantevSubtotal0, d.ComprobantevSubSinImpuesto.Value, d.ComprobantevIvatotal, d.ComprobantevDescuentoTotal, d.ComprobantevTotal));
                    // One active detail line per item.
                    Assert.Equal(2, db.DocumentoDetalleLiquidaciones.Count(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == id));
                }
                var revision = (DocumentoElectronicoLiquidacionModel)((ViewResult)Controlador(960).RevisionDocumentoLiquidacion(id)).Model;
                Assert.Equal(("Pedro Cacao", 2, 26.2m), (revision.NombrePersona, revision.Items.Count, revision.ComprobantevTotal));

                // The same items with freight quantity 3, sent as an edit of the saved document.
                var edicion = Liquidacion(e, 3);
                edicion.IdDocumentoCabeceraLiquidacion = id;
                var editar = (RedirectToRouteResult)Controlador(960).EditarDocumentoElectronico(edicion);
                Assert.Equal("RevisionDocumentoLiquidacion", editar.RouteValues["action"]);
                using (var db = BaseDatos.Contexto())
                {
                    // Flete: 3 × 10 − 10 % = 27 (IVA 4.05) + 5.50.
                    Assert.Equal((27m, 36.55m), (db.DocumentoCabeceraLiquidaciones.Find(id).ComprobantevSubtotal12.Value, db.DocumentoCabeceraLiquidaciones.Find(id).ComprobantevTotal));
                    // Still two active lines after the edit, so the test expects the edited lines
                    // not to add to the earlier ones.
                    Assert.Equal(2, db.DocumentoDetalleLiquidaciones.Count(c => c.Activo && c.IdDocumentoCabeceraLiquidacion == id));
                }

                var lista = (ListarDocumentosLiquidacionesViewModel)((ViewResult)Controlador(960).Index(null, null, null, null, null, null)).Model;
                // One document in total, not yet sent, none emitted.
                Assert.Equal((1, 1, 0), (lista.NumDocTotales, lista.NumDocNoEnviados, lista.NumDocEmitidos));
                Assert.Equal(id, lista.DocumentoElectronicos.Single().IdDocumentoCabeceraLiquidacion);
                // Both exports use the date range the list chose by default; a PDF file starts
                // with the bytes %PDF.
                var pdf = (FileContentResult)Controlador(960).ReportDocumentosElectronicos(new ListarDocumentosLiquidacionesViewModel { FechaDesde = lista.FechaDesde, FechaHasta = lista.FechaHasta, ExtensionDoc = "PDF" });
                Assert.Equal(("%PDF", "Documentos Electronicos.pdf"), (Encoding.ASCII.GetString(pdf.FileContents, 0, 4), pdf.FileDownloadName));
                var excel = (FileContentResult)Controlador(960).ReportDocumentosElectronicos(new ListarDocumentosLiquidacionesViewModel { FechaDesde = lista.FechaDesde, FechaHasta = lista.FechaHasta, ExtensionDoc = "EXCEL" });
                Assert.Equal("Documentos Electronicos.xls", excel.FileDownloadName);
            }

            public void EnvioSri()
            {
                var e = Empresa(961, "0990000961001", 1);
                // Uploads the .p12 file and its password through the settings action before any
                // send, so the documents can be signed.
                ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.BaseController>(961).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", File.ReadAllBytes(SriTests.P12))).Wait();
                void Ambiente(string valor) => SitioAspNet.Ajuste("AmbienteSri", valor);
                var ids = new System.Collections.Generic.List<long>();
                foreach (var ambiente in new[] { "1", "2" })
                {
                    var id = Crear(961, e);
                    ids.Add(id);
                    var envio = Controlador(961);
                    // The setting is changed before the send, so the value in force when
                    // EnviarDocumentoManualSri runs is the one the access key must carry.
                    Ambiente(ambiente);
                    var fin = (RedirectToRouteResult)envio.EnviarDocumentoManualSri(id).Result;
                    Assert.Equal("Index", fin.RouteValues["action"]);
                    string clave;
                    using (var db = BaseDatos.Contexto())
                    {
                        var d = db.DocumentoCabeceraLiquidaciones.Find(id);
                        clave = d.ClaveAccesoXML;
                        // The test expects character 23 of the access key to be the environment
                        // ("1" or "2") and characters 8–9 to be the document code 03.
                        Assert.Equal((true, true, true, ambiente, "03"), (d.DocFirmado.Value, d.DocAutorizado.Value, d.DocEnviar.Value, clave.Substring(23, 1), clave.Substring(8, 2)));
                        Assert.Equal(DateTime.Today, d.FechaAutorizacion.Value.Date);
                    }
                    // Path.Combine returns the second argument alone when it is rooted on the
                    // running platform, as a drive path is on Windows; otherwise the two are
                    // joined under BaseDatos.Carpeta.
                    var autorizado = XDocument.Parse(File.ReadAllText(Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\0990000961001\LC\documentosautorizados\" + clave + ".xml"))).Root;
                    Assert.Equal(("AUTORIZADO", clave), (autorizado.Element("estado").Value, autorizado.Element("numeroAutorizacion").Value));
                    // PreserveWhitespace keeps the signed text exactly as written; reformatted
                    // whitespace would change the digest and CheckSignature would return false.
                    var firmado = new XmlDocument { PreserveWhitespace = true };
                    firmado.LoadXml(autorizado.Element("comprobante").Value);
                    var firma = new SignedXml(firmado);
                    firma.LoadXml((XmlElement)firmado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                    // With no argument, CheckSignature verifies with the key carried in the
                    // signature's own KeyInfo.
                    Assert.True(firma.CheckSignature());
                    var l = XDocument.Parse(autorizado.Element("comprobante").Value).Root;
                    // importeTotal is the 26.20 total written with two decimals.
                    Assert.Equal(("liquidacionCompra", "03", "05", "0923456789", "26.20"), (l.Name.LocalName, l.Descendants("codDoc").Single().Value, l.Descendants("tipoIdentificacionProveedor").Single().Value, l.Descendants("identificacionProveedor").Single().Value, l.Descendants("importeTotal").Single().Value));

                    // Single: exactly one mail mentions this key's PDF, so each authorized
                    // document produces one mail to the provider with the XML attached too.
                    var eml = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains(clave + ".pdf"));
                    Assert.Contains("\r\nTo: pedro@ejemplo.ec\r\n", eml);
                    Assert.Contains(clave + ".xml\"", eml);

                    var pdf = (FileContentResult)Controlador(961).DownloadFile(id, "pdf").Result;
                    Assert.Equal(("%PDF", "application/pdf"), (Encoding.ASCII.GetString(pdf.FileContents, 0, 4), pdf.ContentType));
                    var xml = (FileContentResult)Controlador(961).DownloadFile(id, "xml").Result;
                    Assert.Equal("AUTORIZADO", XDocument.Parse(Encoding.UTF8.GetString(xml.FileContents).TrimStart('\uFEFF')).Root.Element("estado").Value);
                }
                // Leaves environment 1 set for what runs afterwards.
                Ambiente("1");

                // Resends the first document's mail to another address; exactly one saved mail is
                // then addressed to it.
                Assert.True(Controlador(961).EnvioCorreoAsync(ids[0], "contabilidad@ejemplo.ec").Result.Data.Equals("OK"));
                Assert.Single(Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText), c => c.Contains("\r\nTo: contabilidad@ejemplo.ec\r\n"));

                // Charging the first document and voiding the second succeed; voiding the already
                // charged first one is refused.
                Assert.True(((ModeloBaseRespuesta)Controlador(961).CobrarDocumentoElectronico(ids[0]).Data).Exitoso);
                Assert.True(((ModeloBaseRespuesta)Controlador(961).AnularDocumentos(new[] { ids[1] }).Data).Exitoso);
                Assert.False(((ModeloBaseRespuesta)Controlador(961).AnularDocumentos(new[] { ids[0] }).Data).Exitoso);
                var todos = (ListarDocumentosLiquidacionesViewModel)((ViewResult)Controlador(961).Index(null, null, null, null, null, null)).Model;
                // Only the two sent documents exist at this point: one charged, one voided.
                Assert.Equal((2, 1, 1), (todos.NumDocTotales, todos.NumDocCobrados, todos.NumDocAnulados));
                // The fifth argument filters the list to charged documents.
                var lista = (ListarDocumentosLiquidacionesViewModel)((ViewResult)Controlador(961).Index(null, null, null, null, "cobrados", null)).Model;
                Assert.Equal(ids[0], lista.DocumentoElectronicos.Single().IdDocumentoCabeceraLiquidacion);

                var vacia = Crear(961, e);
                // Deactivates every detail line directly in the database, leaving a header with no
                // active lines for the pre-send validation below.
                using (var db = BaseDatos.Contexto()) { db.DocumentoDetalleLiquidaciones.Where(c => c.IdDocumentoCabeceraLiquidacion == vacia).ToList().ForEach(c => c.Activo = false); db.SaveChanges(); }
                var sinLineas = new ZalviDex.Clases.ValidarDocumentosClass().ValidacionLiquidacionAntesEnvio(vacia);
                Assert.Equal((false, "Error. Número de articulos de la liquidación no puede ser vacío."), (sinLineas.Exitoso, sinLineas.Mensaje));
            }
        }
    }
}
