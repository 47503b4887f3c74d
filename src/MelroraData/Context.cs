/*
 * Entity Framework 6 context over the "DefaultConnection" connection string, with one DbSet per
 * mapped table: catalogs, companies and users, and the header and detail tables of each electronic
 * document. The static constructor turns off database initialization, so EF uses the existing
 * schema as it is. The entity classes must therefore match the tables, and any mismatch shows up
 * as errors at query time.
 */
using System.Data.Entity;
using Agricola.Seguridad.Entidades;
using AgricolaData.Entities;

namespace MelroraData
{
    public class Context : DbContext
    {
        /// <summary>
        /// The static constructor runs once, before the first use of Context. Setting the
        /// initializer to null stops EF from creating the database or checking the model against
        /// it.
        /// </summary>
        static Context()
        {
            Database.SetInitializer<Context>(null);
        }

        /// <summary>
        /// The "name=" form requires that entry in the configuration; if it is missing, EF throws
        /// instead of falling back to a database named by convention.
        /// </summary>
        public Context()
            : base("name=DefaultConnection")
        {
        }

        /// <summary>
        /// The sets are virtual so that they can be overridden. DbContext assigns each property
        /// that has a public setter when the context is constructed.
        /// </summary>
        public virtual DbSet<ActividadEconomica> ActividadEconomicas { get; set; }
        public virtual DbSet<ArchivoPersonas> ArchivoPersonas { get; set; }
        public virtual DbSet<ArchivoProductos> ArchivoProductos { get; set; }
        public virtual DbSet<Banco> Bancos { get; set; }
        public virtual DbSet<CabeceraCamposInformacionAdicional> CabeceraCamposInformacionAdicionals { get; set; }
        public virtual DbSet<CamposInformacionAdicional> CamposInformacionAdicionals { get; set; }
        public virtual DbSet<CuentasBancariaEmpresa> CuentasBancariaEmpresas { get; set; }
        /// <summary>
        /// DocumentoCabecera keeps the singular type name as its property name, unlike most sets
        /// here.
        /// </summary>
        public virtual DbSet<DocumentoCabecera> DocumentoCabecera { get; set; }
        public virtual DbSet<DocumentoCabeceraLiquidacion> DocumentoCabeceraLiquidaciones { get; set; }
        public virtual DbSet<DocumentoCabeceraRetencion> DocumentoCabeceraRetenciones { get; set; }
        public virtual DbSet<DocumentoDetalleLiquidacion> DocumentoDetalleLiquidaciones { get; set; }
        public virtual DbSet<DocumentoDetalleRetencion> DocumentoDetalleRetenciones { get; set; }
        public virtual DbSet<DocumentoDetalle> DocumentoDetalles { get; set; }
        public virtual DbSet<DocumentoFacturaReembolsoCabecera> DocumentoFacturaReembolsoCabeceras { get; set; }
        public virtual DbSet<DocumentoFacturaReembolsoDetalle> DocumentoFacturaReembolsoDetalles { get; set; }
        public virtual DbSet<DocumentoFacturaReembolsoComprobante> DocumentoFacturaReembolsoComprobantes { get; set; }
        public virtual DbSet<DocumentoGuiaRemisionCabecera> DocumentoGuiaRemisionCabeceras { get; set; }
        public virtual DbSet<DocumentoGuiaRemisionDetalle> DocumentoGuiaRemisionDetalles { get; set; }
        public virtual DbSet<Empresa> Empresas { get; set; }
        public virtual DbSet<Establecimiento> Establecimientos { get; set; }
        public virtual DbSet<FacturaCompraCabeceraTexto> FacturaCompraCabeceraTextos { get; set; }
        public virtual DbSet<FilasOrdenFacturacion> FilasOrdenFacturacions { get; set; }
        public virtual DbSet<FormaPago> FormaPagos { get; set; }
        public virtual DbSet<GastosPersonales> GastosPersonales { get; set; }
        public virtual DbSet<ImpuestoByDate> ImpuestoByDates { get; set; }
        public virtual DbSet<Impuesto> Impuestos { get; set; }
        public virtual DbSet<MensajeArchivoNotificacion> MensajeArchivoNotificacions { get; set; }
        public virtual DbSet<NotaCreditoCabecera> NotaCreditoCabeceras { get; set; }
        public virtual DbSet<NotaCreditoDetalle> NotaCreditoDetalles { get; set; }
        /// <summary>
        /// Debit notes have only a header set, unlike credit notes, which also have
        /// NotaCreditoDetalles; the debit-note model carries a single motivo.
        /// </summary>
        public virtual DbSet<NotaDebitoCabecera> NotaDebitoCabeceras { get; set; }
        public virtual DbSet<OrdenFacturacion> OrdenFacturacions { get; set; }
        public virtual DbSet<Persona> Personas { get; set; }
        public virtual DbSet<PlanesxUsuarios> PlanesxUsuarios { get; set; }
        public virtual DbSet<Producto> Productos { get; set; }
        public virtual DbSet<ProformaCabecera> ProformaCabeceras { get; set; }
        public virtual DbSet<ProformaDetalle> ProformaDetalles { get; set; }
        public virtual DbSet<PuntoVenta> PuntoVentas { get; set; }
        public virtual DbSet<Regimen> Regimens { get; set; }
        public virtual DbSet<SecuenciaDocumentos> SecuenciaDocumentos { get; set; }
        public virtual DbSet<SustentoTributario> SustentoTributarios { get; set; }
        public virtual DbSet<Tbdatosfacturacionelectronica> Tbdatosfacturacionelectronicas { get; set; }
        public virtual DbSet<TbrutasXml> TbrutasXmls { get; set; }
        public virtual DbSet<TipoArticulo> TipoArticulos { get; set; }
        public virtual DbSet<TipoContribuyenteRimpe> TipoContribuyenteRimpes { get; set; }
        public virtual DbSet<TipoDocumento> TipoDocumentos { get; set; }
        public virtual DbSet<TipoEmision> TipoEmisiones { get; set; }
        public virtual DbSet<TipoExportador> TipoExportadors { get; set; }
        public virtual DbSet<TipoIdentificacion> TipoIdentificacions { get; set; }
        public virtual DbSet<TipoPersona> TipoPersonas { get; set; }
        public virtual DbSet<TipoPlanes> TipoPlanes { get; set; }
        public virtual DbSet<Transportista> Transportistas { get; set; }
        public virtual DbSet<UnidadMedida> UnidadMedidas { get; set; }
        /// <summary>
        /// Users sits in the same context as UsuariosxEmpresas and PlanesxUsuarios, so one query
        /// can join users with their companies and plans.
        /// </summary>
        public virtual DbSet<AgricolaUser> Users { get; set; }
        public virtual DbSet<UsuariosxEmpresa> UsuariosxEmpresas { get; set; }
    }
}
