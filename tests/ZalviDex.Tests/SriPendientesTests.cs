/*
 * Both cases run inside the hosted site and reach the SRI service that SitioAspNet starts.
 * ConsultaRuc checks that RUC lookups fill the person and company screens, and what comes back for
 * an unknown RUC or a bad URL. AlteradaYPendiente sends two invoices while one SRI endpoint
 * setting points at a dead port, which leaves them signed but not authorized. The tampered invoice
 * is then rejected for its signature, while MvcApplication.AutorizarPendientes, called outside any
 * request, authorizes the other one, writes the authorized XML and the RIDE, and mails them.
 * Settings are switched through Ajuste and restored in finally blocks, so later cases see the
 * original URLs. The SRI collection keeps these tests from running in parallel with other tests in
 * that collection.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;
using AgricolaData.Entities;
using AgricolaMVC.Controllers;
using Efacturity.Models;
using Xunit;

namespace ZalviDex.Tests
{
    /// <summary>Facturas que el envío dejó firmadas sin autorizar: la alterada se devuelve, la pendiente la autoriza el servicio.</summary>
    [Collection("SRI")]
    public class SriPendientesTests
    {
        [Fact]
        public void La_factura_firmada_y_alterada_se_devuelve_la_pendiente_la_autoriza_el_servicio_y_el_comprador_la_recibe_al_guardar_su_clave_SRI()
            => SitioAspNet.Correr<Casos>(nameof(Casos.AlteradaYPendiente));

        [Fact]
        public void La_consulta_de_un_RUC_llena_personas_y_empresas_y_uno_que_el_SRI_no_tiene_vuelve_vacio()
            => SitioAspNet.Correr<Casos>(nameof(Casos.ConsultaRuc));

        public class Casos : SitioAspNet.EnSitio
        {
            /// <summary>
            /// Each call builds a new OrdenFacturacionController for the given user through the
            /// shared helper.
            /// </summary>
            private static OrdenFacturacionController Controlador(long idUsuario) => ConfiguracionEmpresaTests.Casos.Controlador<OrdenFacturacionController>(idUsuario);

            /// <summary>El ajuste de la petición en curso y el de fuera de toda petición (Mono guarda los appSettings por ruta de la petición).</summary>
            internal static void Ajuste(string clave, string valor)
            {
                // Mono keeps appSettings per request path, so the setting is written once under
                // the current request and once with no context. Without the null pass, code that
                // runs outside a request would still read the old value.
                var peticion = HttpContext.Current;
                foreach (var contexto in new[] { peticion, null })
                {
                    HttpContext.Current = contexto;
                    SitioAspNet.Ajuste(clave, valor);
                }
                // The caller's request context is put back after the loop set it to null.
                HttpContext.Current = peticion;
            }

            public void ConsultaRuc()
            {
                // Id 941 is used as the requesting user for every controller in this case.
                BaseDatos.Empresa(941);
                // JsonResult.Data is an anonymous object, so its members are read through dynamic.
                dynamic Datos(System.Web.Mvc.JsonResult json) => json.Data;
                var persona = Datos(ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.PersonasController>(941).GetDatosSri("0991234567001"));
                Assert.Equal(("COMERCIAL ANDINA S.A.", "SI", "MAT"), ((string)persona.razonSocial, (string)persona.obligado, (string)persona.tipoEstablecimiento));
                Assert.StartsWith("GUAYAS / GUAYAQUIL", (string)persona.direccionCompleta);
                var empresa = Datos(ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.UsuarioController>(941).GetDatosSri("0991234567001"));
                Assert.Equal(("0991234567001", "COMERCIAL ANDINA"), ((string)empresa.numeroRuc, (string)empresa.nombreComercial));
                // For a RUC the service does not know, the two controllers differ:
                // UsuarioController gives a null razonSocial, and PersonasController gives an
                // empty string.
                Assert.Null((string)Datos(ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.UsuarioController>(941).GetDatosSri("0999999999001")).razonSocial);
                Assert.Equal("", (string)Datos(ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.PersonasController>(941).GetDatosSri("0999999999001")).razonSocial);
                // Una dirección equivocada: el stand-in responde "no encontrado" en texto, no en JSON.
                var url = ConfigurationManager.AppSettings["SriConsultaRuc"];
                // With the suffix appended, the service answers not-found as plain text. GetRucSri
                // then reports the fixed error message in Error instead of throwing.
                Ajuste("SriConsultaRuc", url + "-equivocada");
                try { Assert.Equal("No se pudo consultar el RUC en el SRI.", new Efacturity.Logic.Services.CConsultaSri().GetRucSri("0991234567001").Error); }
                finally { Ajuste("SriConsultaRuc", url); }
            }

            public void AlteradaYPendiente()
            {
                // The returned object supplies the client, point of sale and VAT product used to
                // build the invoices.
                var e = OrdenFacturacionTests.Casos.Empresa(940, "0990000940001", 1);
                // The company receives the test .p12 and its password, so the send step below can
                // sign. Wait blocks until the upload is saved.
                ConfiguracionEmpresaTests.Casos.Controlador<ZalviDex.Controllers.BaseController>(940).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } },
                    new ArchivoSubido("firma.p12", "application/x-pkcs12", File.ReadAllBytes(SriTests.P12))).Wait();

                // La factura se envía con el servicio del SRI de ese nombre caído: queda firmada, sin autorizar.
                DocumentoCabecera Enviada(string servicioCaido)
                {
                    var factura = new DocumentoElectronicoModel { IdPersona = e.Cliente.IdPersona, IdEstablecimiento = e.PuntoVenta.IdEstablecimiento, IdPuntoVenta = e.PuntoVenta.IdPuntoVenta, IdFormaPago = 6, FechaEmision = DateTime.Now, FechaVencimiento = DateTime.Now };
                    // One line with 3 units at 10.
                    factura.Items.Add(new ItemDocumentCabeceraModel { IdProducto = e.Iva15.IdProducto, Cantidad = 3, Precio = 10m });
                    // RegistrarDocumento redirects with the new document id in its route values.
                    var id = (long)((RedirectToRouteResult)Controlador(940).RegistrarDocumento(factura)).RouteValues["id"];
                    var envio = Controlador(940);
                    var url = ConfigurationManager.AppSettings[servicioCaido];
                    // Port 9 on loopback gets no answer, so only the named SRI step fails during
                    // the send.
                    Ajuste(servicioCaido, "http://127.0.0.1:9/");
                    try { envio.EnviarDocumentoManualSri(id).Wait(); }
                    finally { Ajuste(servicioCaido, url); }
                    // A new context reads back the flags that the send saved.
                    using (var db = BaseDatos.Contexto())
                        return db.DocumentoCabecera.Find(id);
                }

                var alterada = Enviada("SriRecepcionPruebas");
                // == true turns a null flag into false, so "not authorized" also covers null.
                Assert.Equal((true, false), (alterada.DocFirmado == true, alterada.DocAutorizado == true));
                string firmada;
                using (var db = BaseDatos.Contexto())
                    firmada = Path.Combine(BaseDatos.Carpeta, db.TbrutasXmls.Single(r => r.FkComprobanteVenta == alterada.IdDocumentoCabecera).RutaFirmado);
                // The total is changed after signing, so the signed digest no longer matches the
                // document.
                File.WriteAllText(firmada, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(firmada), "<importeTotal>[^<]*<", "<importeTotal>0.01<"));
                // The tampered file is sent straight to reception, without going through the
                // controller.
                var recepcion = new ZalviDex.Clases.CFuncionesComprobantesElectronicos().RecepcionComprobantePrueba(firmada);
                var mensaje = recepcion.Comprobantes.Single().Mensajes.Single();
                Assert.Equal(("DEVUELTA", "39 FIRMA INVALIDA"), (recepcion.Estado, mensaje.Identificador + " " + mensaje.mensajes));

                // This time only the authorization setting is dead.
                var pendiente = Enviada("SriAutorizacionPruebas");
                Assert.Equal((true, false), (pendiente.DocFirmado == true, pendiente.DocAutorizado == true));

                // Lo que hace el temporizador de Global.asax, fuera de toda petición.
                HttpContext.Current = null;
                // The call runs with HttpContext.Current null, so it reads the settings that the
                // null pass of Ajuste writes.
                MvcApplication.AutorizarPendientes();

                using (var db = BaseDatos.Contexto())
                {
                    // The tampered invoice must stay unauthorized after the pending pass.
                    Assert.NotEqual(true, db.DocumentoCabecera.Find(alterada.IdDocumentoCabecera).DocAutorizado);
                    var d = db.DocumentoCabecera.Find(pendiente.IdDocumentoCabecera);
                    var clave = d.ClaveAccesoXML;
                    // It is authorized, its RIDE is flagged, and the authorization date is today.
                    Assert.Equal((true, true, DateTime.Today), (d.DocAutorizado.Value, d.DocRide.Value, d.FechaAutorizacion.Value.Date));
                    var autorizado = XDocument.Parse(File.ReadAllText(Path.Combine(BaseDatos.Carpeta, d.pathDocAutorizado))).Root;
                    // In the authorized XML, numeroAutorizacion equals the access key.
                    Assert.Equal(("AUTORIZADO", clave), (autorizado.Element("estado").Value, autorizado.Element("numeroAutorizacion").Value));
                    // A PDF file starts with the four bytes "%PDF".
                    Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(BaseDatos.Carpeta, d.pathDocRide)), 0, 4));
                    // Exactly one mail carries the RIDE named by the access key, and the same mail
                    // also names the XML.
                    var eml = Directory.GetFiles(SitioAspNet.CarpetaCorreos, "*.eml").Select(File.ReadAllText).Single(c => c.Contains(clave + ".pdf"));
                    Assert.Contains(clave + ".xml\"", eml);
                }

                // El RIDE con la plantilla del IVA nuevo (rptFacturaNuevoIva) reemplaza el de la factura autorizada.
                var ride = Path.Combine(BaseDatos.Carpeta, @"C:\PruebasFacturacion\pdf\" + pendiente.ClaveAccesoXML + ".pdf");
                // The file is deleted first, so the next assertion proves the RIDE was generated
                // again.
                File.Delete(ride);
                Assert.True(Controlador(940).ReporetGenerarFacturaIva8(pendiente.IdDocumentoCabecera).Result);
                // Drawn PDF text appears as a string followed by the Tj operator, here the word
                // PRUEBAS.
                Assert.Contains("(PRUEBAS)Tj", MaestrosTests.Casos.TextoPdf(File.ReadAllBytes(ride)));

                // La empresa del comprador guarda su clave del SRI y recibe la factura autorizada entre sus comprobantes.
                var (comprador, idEmpresa) = Identidad.EmpresaConPlan(e.Cliente.Ruc, 3);
                var administracion = ConfiguracionEmpresaTests.Casos.Controlador<AgricolaMVC.Areas.Seguridad.Controllers.AdministracionController>(comprador.Id);
                // The GET returns the password screen's model, which is filled in and posted back.
                var pantalla = (Base.Infraestructure.Data.Security.ViewModels.ManualPasswordResetViewModelSRI)((ViewResult)administracion.ReseteoManualClaveSRI().Result).Model;
                pantalla.Contrasena = "clave-sri";
                Assert.Equal("Home", ((RedirectToRouteResult)ConfiguracionEmpresaTests.Casos.Controlador<AgricolaMVC.Areas.Seguridad.Controllers.AdministracionController>(comprador.Id).ReseteoManualClaveSRI(pantalla).Result).RouteValues["controller"]);
                using (var db = BaseDatos.Contexto())
                {
                    Assert.Equal("clave-sri", db.Empresas.Find(idEmpresa).ClavePortalSRI);
                    // The buyer's received invoices must include the access key of the invoice
                    // authorized above.
                    Assert.Contains(db.DocumentoCabecera.Find(pendiente.IdDocumentoCabecera).ClaveAccesoXML, db.FacturaCompraCabeceraTextos.Where(c => c.IdEmpresa == idEmpresa).Select(c => c.infoTributaria_claveAcceso).ToList());
                }
            }
        }
    }
}
