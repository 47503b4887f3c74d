/*
 * Tests the data-side services directly against the test database, without controllers: invoice
 * validation before and after sending, the count of authorized documents against a company's
 * contracted plan, and the catalog-backed dropdown lists. Each case seeds its own invoice through
 * BaseDatos.FacturaCompleta, optionally adjusted by a lambda. It changes rows through a fresh
 * BaseDatos.Contexto before calling the service.
 */
using System;
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Xunit;
using ZalviDex.Clases;

namespace ZalviDex.Tests
{
    public class ValidarDocumentosTests
    {
        [Fact]
        public void Una_factura_completa_pasa_la_validacion_antes_del_envio()
        {
            var factura = BaseDatos.FacturaCompleta();

            var respuesta = new ValidarDocumentosClass().ValidacionFacturaAntesEnvio(factura.IdDocumentoCabecera);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Null(respuesta.Mensaje);
        }

        [Fact]
        public void Una_factura_incompleta_no_pasa_la_validacion()
        {
            // Four separate complete invoices, each broken in one way: no establishment on the
            // header, the company's signature data deactivated, its document sequence deactivated,
            // or its detail line deactivated. Each must fail with its own message.
            var sinEstablecimiento = BaseDatos.FacturaCompleta(f => f.IdEstablecimiento = null);
            var sinFirma = BaseDatos.FacturaCompleta();
            var sinSecuencia = BaseDatos.FacturaCompleta();
            var sinDetalle = BaseDatos.FacturaCompleta();
            using (var db = BaseDatos.Contexto())
            {
                // Single throws unless exactly one matching row exists, so each seeded invoice is
                // expected to come with one signature row, one sequence and one detail line.
                db.Tbdatosfacturacionelectronicas.Single(c => c.FkEmpresa == sinFirma.IdEmpresa).Activo = false;
                db.SecuenciaDocumentos.Single(c => c.IdEmpresa == sinSecuencia.IdEmpresa).Activo = false;
                db.DocumentoDetalles.Single(c => c.IdDocumentoCabecera == sinDetalle.IdDocumentoCabecera).Activo = false;
                db.SaveChanges();
            }
            var validar = new ValidarDocumentosClass();

            Assert.Equal("El establecimiento no puede estar vacío.", Rechazo(validar, sinEstablecimiento));
            Assert.Equal("Error. No se ha cargado la firma electrónica.", Rechazo(validar, sinFirma));
            Assert.Equal("Error. No existe secuencia para el documento.", Rechazo(validar, sinSecuencia));
            Assert.Equal("Error. Número de articulos de la factura no puede ser vacío.", Rechazo(validar, sinDetalle));
        }

        [Fact]
        public void La_factura_que_el_SRI_no_autorizo_muestra_su_error_al_validarla_despues_del_envio()
        {
            // Generated and signed, with an SRI error message stored. The after-send validation
            // must fail and append that stored message directly after its own prefix.
            var devuelta = BaseDatos.FacturaCompleta(f => { f.DocXmlGenerado = true; f.DocFirmado = true; f.MensajeErrorDocAutorizado = "DEVUELTA: 39 FIRMA INVALIDA"; });

            var respuesta = new ValidarDocumentosClass().ValidacionFacturaDespuesEnvio(devuelta.IdDocumentoCabecera);

            Assert.False(respuesta.Exitoso);
            Assert.Equal("Error.El documento no se autorizo de forma correcta en el SRI.DEVUELTA: 39 FIRMA INVALIDA", respuesta.Mensaje);
        }

        /// <summary>
        /// Runs the pre-send validation, asserts that it failed and returns the message, so each
        /// case compares the exact text.
        /// </summary>
        private static string Rechazo(ValidarDocumentosClass validar, DocumentoCabecera factura)
        {
            var respuesta = validar.ValidacionFacturaAntesEnvio(factura.IdDocumentoCabecera);
            Assert.False(respuesta.Exitoso);
            return respuesta.Mensaje;
        }
    }

    public class ConteoDocumentosTests
    {
        /// <summary>
        /// Seeds an authorized invoice created one day before the given start. It then adds a
        /// limited plan type with the given document count and links it to the invoice's company
        /// for the given period. The type is saved first so that its generated IdTipoPlan exists
        /// when the link is added.
        /// </summary>
        private static long EmpresaConPlan(int documentosContratados, DateTime inicio, DateTime fin)
        {
            var factura = BaseDatos.FacturaCompleta(f => { f.DocAutorizado = true; f.FechaCreacion = inicio.AddDays(-1); });
            using (var db = BaseDatos.Contexto())
            {
                var tipo = db.TipoPlanes.Add(new TipoPlanes { Activo = true, Nombre = "Plan de prueba", CantidaDocumentosContratados = documentosContratados, EsDocumentosIlimitados = false });
                db.SaveChanges();
                db.PlanesxUsuarios.Add(new PlanesxUsuarios { Activo = true, IdEmpresa = factura.IdEmpresa.Value, IdTipoPlan = tipo.IdTipoPlan, FechaInicialPlan = inicio, FechaFinalPlan = fin });
                db.SaveChanges();
                return factura.IdEmpresa.Value;
            }
        }

        /// <summary>
        /// Adds another authorized header for the company, reusing the customer of its first
        /// header, with emission and creation both at the given time.
        /// </summary>
        private static void Autorizar(long idEmpresa, DateTime fechaCreacion)
        {
            using (var db = BaseDatos.Contexto())
            {
                var factura = db.DocumentoCabecera.First(c => c.IdEmpresa == idEmpresa);
                db.DocumentoCabecera.Add(new DocumentoCabecera { Activo = true, DocAutorizado = true, IdEmpresa = idEmpresa, IdPersona = factura.IdPersona, IdTipoDocumento = 2, FechaEmision = fechaCreacion, FechaCreacion = fechaCreacion });
                db.SaveChanges();
            }
        }

        [Fact]
        public void El_plan_caduca_al_agotar_los_documentos_autorizados_dentro_de_su_periodo()
        {
            var inicio = DateTime.Today.AddMonths(-1);
            var idEmpresa = EmpresaConPlan(2, inicio.AddHours(15), DateTime.Today.AddMonths(11));
            var conteo = new ConteoDocumentosClass();

            // With 2 documents contracted, the first added document leaves 1 available and the
            // plan open. The second, dated now, leaves 0 and marks the plan expired.
            Autorizar(idEmpresa, inicio.AddHours(9));
            var conUno = conteo.ConteoDocumentosAutorizados(idEmpresa, TipoDocumentoPlan.Factura);
            Autorizar(idEmpresa, DateTime.Now);
            var conDos = new ConteoDocumentosClass().ConteoDocumentosAutorizados(idEmpresa, TipoDocumentoPlan.Factura);

            Assert.False(conUno.PlanCaducado);
            Assert.Equal(1, conUno.CantidadDocumentosDisponibles);
            Assert.True(conDos.PlanCaducado);
            Assert.Equal(0, conDos.CantidadDocumentosDisponibles);
        }

        [Fact]
        public void El_plan_vencido_caduca_aunque_queden_documentos()
        {
            // 100 documents are contracted but the period ended a minute ago, so expiry follows
            // from the end date alone.
            var idEmpresa = EmpresaConPlan(100, DateTime.Today.AddYears(-1), DateTime.Now.AddMinutes(-1));

            var conteo = new ConteoDocumentosClass().ConteoDocumentosAutorizados(idEmpresa, TipoDocumentoPlan.DOCUMENTO);

            Assert.True(conteo.PlanCaducado);
        }
    }

    public class ClassCombosTests
    {
        [Fact]
        public void El_combo_de_tipos_de_identificacion_sale_del_catalogo_con_su_opcion_inicial()
        {
            // The value is discarded; the property is read only for what its getter does before
            // the combos query the catalog.
            _ = BaseDatos.Carpeta;

            var combo = new ClassCombos().ListarComboTipoIdentificacion(1);

            // Value "0" is the leading prompt option. The argument 1 marks the option whose value
            // is "1" as selected.
            Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, combo.Select(i => i.Value));
            Assert.Equal(new[] { "Tipo de Identificación", "Ruc", "Cedula", "Pasaporte", "Venta a consumidor final", "Identificacion del exterior" }, combo.Select(i => i.Text));
            Assert.True(combo.Single(i => i.Value == "1").Selected);
            Assert.Equal(new[] { " Tipo Regimen", "01 Régimen General", "02 Régimen RIMPE" }, new ClassCombos().ListarComboTipoRegimen().Select(i => i.Text));
        }
    }
}
