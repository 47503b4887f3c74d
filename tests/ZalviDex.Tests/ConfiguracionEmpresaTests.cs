/*
 * Checks the company setup actions against the database shared by the whole run: document
 * numbering, the electronic signature upload and the additional-information fields. Each Fact
 * passes the name of a Casos method to SitioAspNet.Correr. Every case first creates its own
 * company through BaseDatos.Empresa with its own user id, from 501 to 504, so rows made by one
 * case stay out of another case's listings.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web.Mvc;
using AgricolaData.ViewModel;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    public class ConfiguracionEmpresaTests
    {
        [Fact]
        public void La_secuencia_se_registra_por_tipo_establecimiento_y_punto_de_venta_y_GeSecuencia_la_devuelve()
            => SitioAspNet.Correr<Casos>(nameof(Casos.SecuenciaPorPuntoDeVenta));

        [Fact]
        public void La_proforma_se_numera_por_empresa_y_los_demas_documentos_piden_establecimiento()
            => SitioAspNet.Correr<Casos>(nameof(Casos.SecuenciaDeProforma));

        [Fact]
        public void La_firma_electronica_con_clave_equivocada_se_rechaza_y_con_la_correcta_queda_activa_con_sus_fechas()
            => SitioAspNet.Correr<Casos>(nameof(Casos.FirmaElectronica));

        [Fact]
        public void La_informacion_adicional_se_registra_una_por_tipo_de_documento()
            => SitioAspNet.Correr<Casos>(nameof(Casos.InformacionAdicionalPorTipo));

        public class Casos : SitioAspNet.EnSitio
        {
            /// <summary>
            /// Forwards the user id to SitioAspNet.Controlador, giving a controller of type T for
            /// that user.
            /// </summary>
            public static T Controlador<T>(long idUsuario) where T : Controller, new() => SitioAspNet.Controlador<T>(idUsuario);

            public void SecuenciaPorPuntoDeVenta()
            {
                var puntoVenta = BaseDatos.Empresa(idUsuario: 501);
                var numeracion = Controlador<NumeracionDocumentosController>(501);
                var nueva = new ItemNumeracionDocumentoVIewModel { IdTipoDocumento = 2, IdEstablecimiento = puntoVenta.IdEstablecimiento, IdPuntoVenta = puntoVenta.IdPuntoVenta, Secuencia = 15 };

                // The same type, establishment and point of sale are registered twice, first with
                // 15 and then with 20. This must update the entry, not add one: the listing below
                // holds a single entry whose sequence is 20.
                numeracion.Registrar(nueva);
                nueva.Secuencia = 20;
                numeracion.Registrar(nueva);
                var json = (DetalleSaldosViewModel)numeracion.GeSecuencia(2, puntoVenta.IdEstablecimiento, puntoVenta.IdPuntoVenta).Data;
                // Type 4 has no sequence registered for this point of sale, so GeSecuencia is
                // expected to answer with zero for both the sequence and its id.
                var sinSecuencia = (DetalleSaldosViewModel)numeracion.GeSecuencia(4, puntoVenta.IdEstablecimiento, puntoVenta.IdPuntoVenta).Data;
                var lista = (ListarNumeracionDocumentosViewModel)((ViewResult)Controlador<NumeracionDocumentosController>(501).Listar()).Model;

                Assert.Equal(20, json.Secuencia);
                Assert.Equal((0L, 0L), (sinSecuencia.Secuencia, sinSecuencia.IdDocumentosSimplexDomus));
                var secuencia = Assert.Single(lista.Secuencias);
                // The id that GeSecuencia returns in IdDocumentosSimplexDomus must equal the
                // listed IdSecuenciaDocumento. The "001" for the establishment and the point of
                // sale comes from the codes BaseDatos.Empresa gives them.
                Assert.Equal(json.IdDocumentosSimplexDomus, secuencia.IdSecuenciaDocumento);
                Assert.Equal(("Factura", "001", "001", 20L), (secuencia.TipoDocumento, secuencia.Establecimiento, secuencia.PuntoVenta, secuencia.Secuencia));
            }

            public void FirmaElectronica()
            {
                var puntoVenta = BaseDatos.Empresa(idUsuario: 503);
                var p12 = File.ReadAllBytes(SriTests.P12);
                var firmas = Controlador<BaseController>(503);

                // The first attempt uses a wrong password, and its rejection message is read from
                // that same controller's TempData. The second attempt, with the correct password,
                // runs on a new controller.
                firmas.RegistrarArchivo(new FormCollection { { "clave", "equivocada" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", p12)).Wait();
                var rechazo = (string)firmas.TempData["notification"];
                Controlador<BaseController>(503).RegistrarArchivo(new FormCollection { { "clave", "clave-p12" } }, new ArchivoSubido("firma.p12", "application/x-pkcs12", p12)).Wait();
                var lista = (ListItemHistoricoCargaArchivo)((ViewResult)Controlador<BaseController>(503).RegistrarArchivo()).Model;

                Assert.Contains("La contraseña/firma electrónica, proporcionada no son correctas", rechazo);
                var certificado = new X509Certificate2(p12, "clave-p12");
                var cargada = Assert.Single(lista.Items);
                // The expected issuer is the company's RazonSocial in upper case. The expected
                // expiry is the certificate's NotAfter written as day/month/year hours:minutes.
                Assert.Equal(("FIRMA ACTIVA", "COMERCIAL ANDINA S.A.", certificado.NotAfter.ToString("dd/MM/yyyy HH:mm")), (cargada.Activo, cargada.CompanyIssuer, cargada.ValidoHasta));
                using (var db = BaseDatos.Contexto())
                {
                    // Single would fail if the rejected attempt had also left a row for this
                    // company. The stored row keeps the password and a path to a file holding the
                    // uploaded bytes.
                    var firma = db.Tbdatosfacturacionelectronicas.Single(c => c.FkEmpresa == puntoVenta.IdEmpresa);
                    Assert.Equal("clave-p12", firma.Dfecontrasena);
                    Assert.Equal(p12, File.ReadAllBytes(firma.Dfeubicacionarchivop12));
                }
            }

            public void InformacionAdicionalPorTipo()
            {
                BaseDatos.Empresa(idUsuario: 504);
                Controlador<InformacionAdicionalController>(504).Registrar(new ItemCamposAdicionalesViewModel { IdTipoDocumento = 2, NombreInformacionAdicional_1 = "Vendedor" });
                Controlador<InformacionAdicionalController>(504).Registrar(new ItemCamposAdicionalesViewModel { IdTipoDocumento = 4, NombreInformacionAdicional_1 = "Contrato" });

                var campos = ((ListarCamposAdicionalesViewModel)((ViewResult)Controlador<InformacionAdicionalController>(504).Listar()).Model).Campos;
                // Sorting by document type makes the check independent of the order Listar
                // returns. Both names, "Vendedor" for type 2 and "Contrato" for type 4, must be
                // kept, one per type.
                Assert.Equal(new[] { (2L, "Vendedor"), (4L, "Contrato") }, campos.Select(c => (c.IdTipoDocumento, c.NombreInformacionAdicional_1)).OrderBy(c => c.Item1));
            }

            public void SecuenciaDeProforma()
            {
                BaseDatos.Empresa(idUsuario: 502);
                var numeracion = Controlador<NumeracionDocumentosController>(502);

                // Type 2 with no establishment is rejected with a notification. Type 1, with the
                // same missing establishment, is then accepted.
                numeracion.Registrar(new ItemNumeracionDocumentoVIewModel { IdTipoDocumento = 2, Secuencia = 7 });
                var sinEstablecimiento = (string)numeracion.TempData["notification"];
                numeracion.Registrar(new ItemNumeracionDocumentoVIewModel { IdTipoDocumento = 1, Secuencia = 7 });

                Assert.Contains("Establecimiento, es un campo requerido", sinEstablecimiento);
                var proforma = Assert.Single(((ListarNumeracionDocumentosViewModel)((ViewResult)numeracion.Listar()).Model).Secuencias);
                // The only listed entry is the proforma with establishment id 0, so it is numbered
                // per company. The rejected type-2 registration stored nothing.
                Assert.Equal(("Proforma", 0L, 7L), (proforma.TipoDocumento, proforma.IdEstablecimiento, proforma.Secuencia));
            }
        }
    }
}
