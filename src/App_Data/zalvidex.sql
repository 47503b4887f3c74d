-- ZalviDex: SQLite schema and SRI catalogues.
-- One table per entity of MelroraData.Context / ApoloData.Context, with EF6's default names
-- (pluralised entity type names, property names as columns). Run once on a new database file.

CREATE TABLE ActividadEconomicas (
    IdActividadEconomica INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE ArchivoPersonas (
    IdArchivoPersonas INTEGER PRIMARY KEY AUTOINCREMENT,
    Correo1 nvarchar NULL,
    Correo2 nvarchar NULL,
    Direccion nvarchar NULL,
    IdEmpresa bigint NOT NULL,
    NombreComercial nvarchar NULL,
    RazonSocial nvarchar NULL,
    RucCedula nvarchar NULL,
    Telefono nvarchar NULL,
    TipoIdentificacion nvarchar NULL,
    Tipopersona nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE ArchivoProductos (
    IdArchivoProductos INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    CodigoAuxiliar nvarchar NULL,
    IdEmpresa bigint NOT NULL,
    Impuesto nvarchar NULL,
    Nombre nvarchar NULL,
    Precio nvarchar NULL,
    Tipo nvarchar NULL,
    UnidadMedida nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

-- Users and roles: BaseDbContext (IdentityDbContext mapping) and MelroraData.Context.Users (Id only).
CREATE TABLE AspNetRoles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Plural nvarchar NULL,
    Sistema bit NOT NULL,
    Descripcion nvarchar NULL,
    Prioridad int NOT NULL,
    Name nvarchar NOT NULL
);

CREATE TABLE AspNetUserRoles (
    UserId bigint NOT NULL,
    RoleId bigint NOT NULL,
    PRIMARY KEY (UserId, RoleId)
);

CREATE TABLE AspNetUsers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombres nvarchar NULL,
    Apellidos nvarchar NULL,
    Celular nvarchar NULL,
    Cedula nvarchar NULL,
    TipoUsuario nvarchar NULL,
    FechaRegistro datetime NOT NULL,
    FechaModificacion datetime NULL,
    IdEmpresa bigint NULL,
    UserName nvarchar NOT NULL,
    Email nvarchar NULL,
    PasswordHash nvarchar NULL
);

CREATE TABLE Bancoes (
    IdBanco INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE CabeceraCamposInformacionAdicionals (
    IdCabeceraCamposInformacionAdicional INTEGER PRIMARY KEY AUTOINCREMENT,
    ContenidoInformacionAdicional_1 nvarchar NULL,
    ContenidoInformacionAdicional_10 nvarchar NULL,
    ContenidoInformacionAdicional_2 nvarchar NULL,
    ContenidoInformacionAdicional_3 nvarchar NULL,
    ContenidoInformacionAdicional_4 nvarchar NULL,
    ContenidoInformacionAdicional_5 nvarchar NULL,
    ContenidoInformacionAdicional_6 nvarchar NULL,
    ContenidoInformacionAdicional_7 nvarchar NULL,
    ContenidoInformacionAdicional_8 nvarchar NULL,
    ContenidoInformacionAdicional_9 nvarchar NULL,
    IdCabecera bigint NOT NULL,
    IdCamposInformacionAdicional bigint NOT NULL,
    IdTipoDocumento bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE CamposInformacionAdicionals (
    IdCamposInformacionAdicional INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa bigint NOT NULL,
    IdTipoDocumento bigint NOT NULL,
    NombreInformacionAdicional_1 nvarchar NULL,
    NombreInformacionAdicional_10 nvarchar NULL,
    NombreInformacionAdicional_2 nvarchar NULL,
    NombreInformacionAdicional_3 nvarchar NULL,
    NombreInformacionAdicional_4 nvarchar NULL,
    NombreInformacionAdicional_5 nvarchar NULL,
    NombreInformacionAdicional_6 nvarchar NULL,
    NombreInformacionAdicional_7 nvarchar NULL,
    NombreInformacionAdicional_8 nvarchar NULL,
    NombreInformacionAdicional_9 nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE CuentasBancariaEmpresas (
    IdCuentaBancariaEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    NumCuenta nvarchar NULL,
    IdBanco bigint NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoCabeceraLiquidacions (
    IdDocumentoCabeceraLiquidacion INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    ComprobantevDescuentoTotal decimal(18,2) NOT NULL,
    ComprobantevIvatotal decimal(18,2) NOT NULL,
    ComprobantevSubSinImpuesto decimal(18,2) NULL,
    ComprobantevSubtotal0 decimal(18,2) NOT NULL,
    ComprobantevSubtotal12 decimal(18,2) NULL,
    ComprobantevSubtotalExcento decimal(18,2) NULL,
    ComprobantevSubtotalNoIva decimal(18,2) NULL,
    ComprobantevTotal decimal(18,2) NOT NULL,
    Descripcion nvarchar NULL,
    DocAnulado bit NULL,
    DocAutorizado bit NULL,
    DocCobrado bit NULL,
    DocEnviar bit NULL,
    DocFirmado bit NULL,
    FechaAutorizacion datetime NULL,
    FechaEmision datetime NOT NULL,
    IdEmpresa bigint NULL,
    IdEmpresaReceptora bigint NULL,
    IdEstablecimiento bigint NULL,
    IdPuntoVenta bigint NULL,
    IdTipoDocumento bigint NOT NULL,
    Secuencial nvarchar NULL,
    pathDocFirmado nvarchar NULL,
    IdFormaPago bigint NULL,
    IdPersona bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoCabeceraRetencions (
    IdDocumentoCabeceraRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    DocAutorizado bit NULL,
    FechaEmisionDocumentoObjetoRetencio datetime NULL,
    IdEmpresa bigint NULL,
    IdEstablecimiento bigint NULL,
    IdPersona bigint NOT NULL,
    IdPuntoVenta bigint NULL,
    IdTipoDocumentoObjetoRetencion bigint NULL,
    NumSecuencialDocObjetoRetencion nvarchar NULL,
    PeriodoFiscal nvarchar NULL,
    Secuencial nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoCabeceras (
    IdDocumentoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    ComprobanteModifica nvarchar NULL,
    ComprobantevDescuentoTotal decimal(18,2) NOT NULL,
    ComprobantevIvatotal decimal(18,2) NOT NULL,
    ComprobantevIvatotalIva8 decimal(18,2) NULL,
    ComprobantevSubSinImpuesto decimal(18,2) NULL,
    ComprobantevSubtotal decimal(18,2) NOT NULL,
    ComprobantevSubtotal0 decimal(18,2) NOT NULL,
    ComprobantevSubtotal12 decimal(18,2) NULL,
    ComprobantevSubtotalExcento decimal(18,2) NULL,
    ComprobantevSubtotalIva8 decimal(18,2) NULL,
    ComprobantevSubtotalNoIva decimal(18,2) NULL,
    ComprobantevTotal decimal(18,2) NOT NULL,
    Descripcion nvarchar NULL,
    DiasCredito bigint NULL,
    DireccionMatriz nvarchar NULL,
    DocAnulado bit NULL,
    DocAutorizado bit NULL,
    DocCobrado bit NULL,
    DocEnviar bit NULL,
    DocFirmado bit NULL,
    DocRide bit NULL,
    DocXmlGenerado bit NULL,
    EsOrdenFacturacionCargada bit NULL,
    FechaAutorizacion datetime NULL,
    FechaEmision datetime NOT NULL,
    FechaVencimiento datetime NULL,
    IdEmpresa bigint NULL,
    IdEmpresaReceptora bigint NULL,
    IdEstablecimiento bigint NULL,
    IdFormaPago bigint NULL,
    IdImpuestoOrdenFacturacion bigint NULL,
    IdPersona bigint NOT NULL,
    IdPuntoVenta bigint NULL,
    IdRegimen bigint NULL,
    IdTipoDocumento bigint NOT NULL,
    IdTipoDocumentoModificado bigint NULL,
    IdUsuario bigint NULL,
    Info1Direccion nvarchar NULL,
    Info2Email nvarchar NULL,
    MensajeErrorDocAutorizado nvarchar NULL,
    MensajeErrorDocRide nvarchar NULL,
    MensajeErrorDocXmlGenerado nvarchar NULL,
    MensajeErrorocFirmado nvarchar NULL,
    RazonModificacion nvarchar NULL,
    Secuencial nvarchar NULL,
    pathDocAutorizado nvarchar NULL,
    pathDocFirmado nvarchar NULL,
    pathDocRide nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoDetalleLiquidacions (
    IdDocumentoDetalleLiquidacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Cantidad decimal(18,2) NOT NULL,
    Descuento decimal(18,2) NOT NULL,
    IdDocumentoCabeceraLiquidacion bigint NOT NULL,
    Precio decimal(18,2) NOT NULL,
    Total decimal(18,2) NOT NULL,
    IdProducto bigint NULL,
    IdUnidadMedida bigint NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoDetalleRetencions (
    IdDocumentoDetalleRetencion INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDocumentoCabeceraRetencion bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoDetalles (
    IdDocumentoDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Cantidad decimal(18,2) NOT NULL,
    Descuento decimal(18,2) NOT NULL,
    DetalleDocumento nvarchar NULL,
    IdDocumentoCabecera bigint NOT NULL,
    IdProducto bigint NULL,
    IdRetenFuente bigint NULL,
    IdRetenIva bigint NULL,
    IdUnidadMedida bigint NULL,
    Precio decimal(18,2) NOT NULL,
    SubTotal decimal(18,2) NOT NULL,
    Total decimal(18,2) NOT NULL,
    ValorDescuento decimal(18,2) NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoFacturaReembolsoCabeceras (
    IdDocumentoFacturaReembolsoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    DiasCredito bigint NULL,
    DocAnulado bit NULL,
    DocAutorizado bit NULL,
    DocEnviar bit NULL,
    DocFirmado bit NULL,
    EsOrdenFacturacionCargada bit NULL,
    FechaEmision datetime NOT NULL,
    FechaAutorizacion datetime NULL,
    IdEmpresa bigint NULL,
    IdEmpresaReceptora bigint NULL,
    IdEstablecimiento bigint NULL,
    IdFormaPago bigint NULL,
    IdPuntoVenta bigint NULL,
    IdTipoDocumento bigint NOT NULL,
    IdUsuario bigint NULL,
    Secuencial nvarchar NULL,
    pathDocFirmado nvarchar NULL,
    IdPersona bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoFacturaReembolsoDetalles (
    IdDocumentoFacturaReembolsoCabeceraDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Cantidad decimal(18,2) NOT NULL,
    Descuento decimal(18,2) NOT NULL,
    DetalleDocumento nvarchar NULL,
    IdDocumentoFacturaReembolsoCabecera bigint NOT NULL,
    IdProducto bigint NULL,
    IdRetenFuente bigint NULL,
    IdRetenIva bigint NULL,
    IdUnidadMedida bigint NULL,
    Precio decimal(18,2) NOT NULL,
    SubTotal decimal(18,2) NOT NULL,
    Total decimal(18,2) NOT NULL,
    ValorDescuento decimal(18,2) NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoFacturaReembolsoComprobantes (
    IdDocumentoFacturaReembolsoComprobante INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDocumentoFacturaReembolsoCabecera bigint NOT NULL,
    IdTipoDocumento bigint NULL,
    IdTipoIdentificacion bigint NULL,
    IdTipoPersona bigint NULL,
    IdentificacionProveedor nvarchar NULL,
    NumComprobante nvarchar NULL,
    NumeroAutorizacion nvarchar NULL,
    FechaEmision datetime NOT NULL,
    IdImpuesto bigint NOT NULL,
    BaseImponible decimal(18,2) NOT NULL,
    ValorImpuesto decimal(18,2) NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoGuiaRemisionCabeceras (
    IdDocumentoaGuiRemisionCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    DocAutorizado bit NULL,
    FechaFinTransporte datetime NULL,
    FechaInicioTransporte datetime NULL,
    IdEmpresa bigint NULL,
    IdEstablecimientoDestino bigint NULL,
    IdPersona bigint NOT NULL,
    IdTransportista bigint NULL,
    Placa nvarchar NULL,
    PuntoLlegada nvarchar NULL,
    PuntoPartida nvarchar NULL,
    Ruta nvarchar NULL,
    Secuencial nvarchar NULL,
    SecuencialComprobanteRelacionado nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE DocumentoGuiaRemisionDetalles (
    IdDocumentoGuiaRemisionDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDocumentoGuiaRemisionCabecera bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Empresas (
    IdEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    AmbienteSRI nvarchar NULL,
    ClavePortalSRI nvarchar NULL,
    Correo nvarchar NULL,
    Correo2 nvarchar NULL,
    Direccion nvarchar NULL,
    EsContribuyenteSimplificadoSociedades bit NULL,
    IdActividadEconomica bigint NULL,
    IdRegimen bigint NULL,
    IdTipoContribuyenteRimpe bigint NULL,
    IdTipoExportador bigint NULL,
    IdUsuario bigint NULL,
    ImpresionPos bit NULL,
    NombreComercial nvarchar NULL,
    NumDecimales int NULL,
    NumeroResolucion nvarchar NULL,
    ObligadoLlevarContabilidad bit NULL,
    RazonSocial nvarchar NULL,
    Ruc nvarchar NULL,
    RutaImagen nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Establecimientoes (
    IdEstablecimiento INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Direccion nvarchar NULL,
    IdEmpresa bigint NULL,
    IdUsuario bigint NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE FacturaCompraCabeceraTextoes (
    IdFacturaCompraCabeceraTexto INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa bigint NULL,
    infoTributaria_claveAcceso nvarchar NULL,
    infoTributaria_razonSocial nvarchar NULL,
    infoTributaria_secuencial nvarchar NULL,
    numeroAutorizacion nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE FilasOrdenFacturacions (
    IdFilaOrdenFacturacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Cantidad decimal(18,2) NOT NULL,
    DetalleFila nvarchar NULL,
    IdDocumentoGenerado bigint NULL,
    IdOrdenFacturacion bigint NOT NULL,
    NombrePersona nvarchar NULL,
    NumFila int NOT NULL,
    RucPersona nvarchar NULL,
    Total decimal(18,2) NOT NULL,
    ValorUnitario decimal(18,2) NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE FormaPagoes (
    IdFormaPago INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE GastosPersonales (
    IdGastosPersonales INTEGER PRIMARY KEY AUTOINCREMENT,
    CodigoGastosPersonales nvarchar NULL,
    NombreGastosPersonales nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE ImpuestoByDates (
    IdImpuestoByDate INTEGER PRIMARY KEY AUTOINCREMENT,
    FechaInicio datetime NOT NULL,
    IdImpuesto bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Impuestoes (
    IdImpuesto INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Nombre nvarchar NULL,
    Tarifa decimal(18,2) NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE MensajeArchivoNotificacions (
    IdMensajeNotificacion INTEGER PRIMARY KEY AUTOINCREMENT,
    ActivarMensaje nvarchar NULL,
    ConfirmacionMensajeNotificacion bit NOT NULL,
    RutaArchivo nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE NotaCreditoCabeceras (
    IdNotaCreditoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    DocAnulado bit NULL,
    DocAutorizado bit NULL,
    IdEmpresa bigint NULL,
    IdEstablecimiento bigint NULL,
    IdFormaPago bigint NULL,
    IdPersona bigint NOT NULL,
    IdPuntoVenta bigint NULL,
    IdTipoDocumentoModificado bigint NULL,
    NumDocModificado nvarchar NULL,
    Secuencial nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE NotaCreditoDetalles (
    IdNotaCreditoDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    IdNotaCreditoCabecera bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE NotaDebitoCabeceras (
    IdNotaDebitoCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveAccesoXML nvarchar NULL,
    ComprobantevIvatotal decimal(18,2) NOT NULL,
    ComprobantevSubtotal decimal(18,2) NOT NULL,
    ComprobantevSubtotal0 decimal(18,2) NOT NULL,
    ComprobantevSubtotal12 decimal(18,2) NULL,
    ComprobantevSubtotalExcento decimal(18,2) NOT NULL,
    ComprobantevSubtotalNoIva decimal(18,2) NOT NULL,
    ComprobantevTotal decimal(18,2) NOT NULL,
    Descripcion nvarchar NULL,
    DocAnulado bit NULL,
    DocAutorizado bit NULL,
    DocFirmado bit NULL,
    DocumentoModificaFechaAutorizacion datetime NULL,
    DocumentoModificaRazonModificacion nvarchar NULL,
    DocumentoModificaSecuencial nvarchar NULL,
    DocumentoModificaValorModificacion decimal(18,2) NULL,
    FechaAutorizacion datetime NULL,
    IdEmpresa bigint NULL,
    IdEstablecimiento bigint NULL,
    IdPuntoVenta bigint NULL,
    Info2Email nvarchar NULL,
    Secuencial nvarchar NULL,
    pathDocFirmado nvarchar NULL,
    IdFormaPago bigint NULL,
    IdPersona bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE OrdenFacturacions (
    IdOrdenFacturacion INTEGER PRIMARY KEY AUTOINCREMENT,
    CodigoOrden nvarchar NULL,
    DetalleFacturas nvarchar NULL,
    FechaEmision datetime NULL,
    FechaMaximaFacturacion datetime NOT NULL,
    IdEmpresa bigint NOT NULL,
    IdImpuesto bigint NULL,
    IdRegimen bigint NULL,
    IdTipoArticulo bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Personas (
    IdPersona INTEGER PRIMARY KEY AUTOINCREMENT,
    Ciudad nvarchar NULL,
    Correo nvarchar NULL,
    Correo2 nvarchar NULL,
    Direccion nvarchar NULL,
    EsAgenteRetencion bit NULL,
    EsCliente bit NULL,
    EsContribuyenteEspecial bit NOT NULL,
    EsProveedor bit NULL,
    Extranjero bit NOT NULL,
    IdEmpresa bigint NOT NULL,
    IdRegimen bigint NULL,
    IdTipoIdentificacion bigint NULL,
    IdTipoTipoPersona bigint NOT NULL,
    IdUsuario bigint NULL,
    Identificacion nvarchar NULL,
    Movil nvarchar NULL,
    NombreComercial nvarchar NULL,
    NumIdentificacion nvarchar NULL,
    NumeroResolucion nvarchar NULL,
    RazonSocial nvarchar NULL,
    Ruc nvarchar NULL,
    Telefono nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE PlanesxUsuarios (
    IdPlanesxUsuarios INTEGER PRIMARY KEY AUTOINCREMENT,
    CantidadDocumentosEmitidos int NOT NULL,
    FechaFinalPlan datetime NOT NULL,
    FechaInicialPlan datetime NOT NULL,
    IdEmpresa bigint NOT NULL,
    IdTipoPlan bigint NOT NULL,
    IdUsuario bigint NOT NULL,
    Valor decimal(18,2) NOT NULL,
    VigenciaPlan int NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Productoes (
    IdProducto INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    CodigoAuxiliar nvarchar NULL,
    Descripcion nvarchar NULL,
    IdCategoria bigint NULL,
    IdEmpresa bigint NOT NULL,
    IdEstablecimiento bigint NULL,
    IdImpuesto bigint NOT NULL,
    IdTipoArticulo bigint NOT NULL,
    IdUnidadMedida bigint NULL,
    Nombre nvarchar NULL,
    Precio decimal(18,2) NOT NULL,
    PrecioManual bit NULL,
    ProductoIva nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE ProformaCabeceras (
    IdProformaCabecera INTEGER PRIMARY KEY AUTOINCREMENT,
    ComprobantevDescuentoTotal decimal(18,2) NOT NULL,
    ComprobantevIvatotal decimal(18,2) NOT NULL,
    ComprobantevIvatotal5 decimal(18,2) NOT NULL,
    ComprobantevSubSinImpuesto decimal(18,2) NULL,
    ComprobantevSubtotal0 decimal(18,2) NOT NULL,
    ComprobantevSubtotal12 decimal(18,2) NULL,
    ComprobantevSubtotal5 decimal(18,2) NOT NULL,
    ComprobantevSubtotalExcento decimal(18,2) NULL,
    ComprobantevSubtotalNoIva decimal(18,2) NULL,
    ComprobantevTotal decimal(18,2) NOT NULL,
    Descripcion nvarchar NULL,
    FechaEmision datetime NOT NULL,
    IdEmpresa bigint NULL,
    PorcentajeDescuento decimal(18,2) NULL,
    Secuencial nvarchar NULL,
    IdPersona bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE ProformaDetalles (
    IdProformaDetalle INTEGER PRIMARY KEY AUTOINCREMENT,
    Cantidad decimal(18,2) NOT NULL,
    Descuento decimal(18,2) NOT NULL,
    IdProformaCabecera bigint NOT NULL,
    Precio decimal(18,2) NOT NULL,
    SubTotal decimal(18,2) NOT NULL,
    Total decimal(18,2) NOT NULL,
    IdProducto bigint NULL,
    IdUnidadMedida bigint NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE PuntoVentas (
    IdPuntoVenta INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    IdEmpresa bigint NULL,
    IdEstablecimiento bigint NOT NULL,
    IdUsuario bigint NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Regimen (
    IdRegimen INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Descripcion nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE SecuenciaDocumentos (
    IdSecuenciaDocumento INTEGER PRIMARY KEY AUTOINCREMENT,
    CantidadCaracteres int NOT NULL,
    IdEmpresa bigint NOT NULL,
    IdEstablecimiento bigint NULL,
    IdPuntoVenta bigint NULL,
    IdTipoDocumento bigint NOT NULL,
    SecuenciaDocumento bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE SustentoTributarios (
    IdSustentoTributario INTEGER PRIMARY KEY AUTOINCREMENT,
    CodigoSustentoTributario nvarchar NULL,
    NombreSustentoTributario nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Tbdatosfacturacionelectronicas (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CompanyIssuerCommonName nvarchar NULL,
    Dfecontrasena nvarchar NULL,
    Dfeubicacionarchivop12 nvarchar NULL,
    FkEmpresa bigint NOT NULL,
    IdUsuario bigint NULL,
    ValidationFrom datetime NULL,
    ValidationFromString nvarchar NULL,
    ValidationTo datetime NULL,
    ValidationToString nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TbrutasXmls (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FkComprobanteVenta bigint NULL,
    IdDocumentoCabeceraLiquidacion bigint NULL,
    IdDocumentoFacturaReembolsoCabecera bigint NULL,
    IdNotaDebitoCabecera bigint NULL,
    RutaFirmado nvarchar NULL,
    RutaGenerado nvarchar NULL
);

CREATE TABLE TipoArticuloes (
    IdTipoArticulo INTEGER PRIMARY KEY AUTOINCREMENT,
    CodigoArticulo nvarchar NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoContribuyenteRimpes (
    IdTipoContribuyenteRimpe INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Descripcion nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoDocumentoes (
    IdTipoDocumento INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    DocumentoSri bit NULL,
    IdEmpresa bigint NULL,
    Nombre nvarchar NULL,
    SecuenciaDocumento bigint NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoEmisions (
    IdTipoEmision INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoExportadors (
    IdTipoExportador INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoIdentificacions (
    IdTipoIdentificacion INTEGER PRIMARY KEY AUTOINCREMENT,
    Descripcion nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoPersonas (
    IdTipoPersona INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE TipoPlanes (
    IdTipoPlan INTEGER PRIMARY KEY AUTOINCREMENT,
    CantUsuarios int NOT NULL,
    CantidaDocumentosContratados int NOT NULL,
    Codigo nvarchar NULL,
    DuracionMeses int NOT NULL,
    EsDocumentosIlimitados bit NULL,
    Nombre nvarchar NULL,
    Valor decimal(18,2) NOT NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE Transportistas (
    IdTransportista INTEGER PRIMARY KEY AUTOINCREMENT,
    Correo nvarchar NULL,
    IdEmpresa bigint NOT NULL,
    IdTipoIdentificacion bigint NULL,
    Identificacion nvarchar NULL,
    Matricula nvarchar NULL,
    RazonSocial nvarchar NULL,
    Telefono nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE UnidadMedidas (
    IdUnidadMedida INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo nvarchar NULL,
    IdEmpresa bigint NULL,
    Nombre nvarchar NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

CREATE TABLE UsuariosxEmpresas (
    IdUsuariosxEmpresa INTEGER PRIMARY KEY AUTOINCREMENT,
    IdEmpresa bigint NOT NULL,
    IdEstablecimiento bigint NULL,
    IdUsuario bigint NOT NULL,
    TodosEstablecimientos bit NULL,
    Activo bit NOT NULL,
    UsuarioCreacion nvarchar NULL,
    FechaCreacion datetime NULL,
    UsuarioModificacion nvarchar NULL,
    FechaModificacion datetime NULL,
    UsuarioEliminacion nvarchar NULL,
    FechaEliminacion datetime NULL
);

-- Catalogues (SRI codes where the table has a code column).

-- The roles the code names, as it spells them. Prioridad 1 administers a company, 2 are its users; a user edits
-- the roles of its priority or lower (BaseRoleManager), and the end-user roles are those not of the system.
INSERT INTO AspNetRoles (Id, Name, Plural, Sistema, Descripcion, Prioridad) VALUES
    (1, 'Administrador Empresa', 'Administradores de empresa', 1, 'Administra su empresa: sus datos, su plan y sus usuarios.', 1),
    (2, 'AdministradorEmpresa', 'AdministradorEmpresa', 1, 'Administrador de empresa registrado por el sistema.', 1),
    (3, 'Externo', 'Externos', 1, 'Empresa que se registró por sí misma; administra su empresa.', 1),
    (4, 'Contador', 'Contador', 0, 'Usuario de la empresa que lleva su contabilidad.', 2),
    (5, 'Digitador', 'Digitador', 0, 'Usuario de la empresa que ingresa documentos.', 2),
    (6, 'Vendedor', 'Vendedor', 0, 'Usuario de la empresa que emite facturas.', 2);

-- Id 2 is the factura (ClassCombos, CamposInformacionAdicional lookups).
INSERT INTO TipoDocumentoes (IdTipoDocumento, Codigo, Nombre, DocumentoSri, IdEmpresa, SecuenciaDocumento, Activo) VALUES
    (1, NULL, 'Proforma', 0, NULL, 0, 1),
    (2, '01', 'Factura', 1, NULL, 0, 1),
    (3, '04', 'Nota de crédito', 1, NULL, 0, 1),
    (4, '05', 'Nota de débito', 1, NULL, 0, 1),
    (5, '06', 'Guía de remisión', 1, NULL, 0, 1),
    (6, '07', 'Comprobante de retención', 1, NULL, 0, 1),
    (7, '03', 'Liquidación de compra de bienes o servicios', 1, NULL, 0, 1);

-- Codigo is the SRI codigoPorcentaje. Id 1 (IVA 12%) stays active for the lookups by name
-- but is never offered in the product combo; IVA 14% is no longer in force.
INSERT INTO Impuestoes (IdImpuesto, Codigo, Nombre, Tarifa, Activo) VALUES
    (1, '2', 'IVA 12%', 12, 1),
    (2, '0', 'IVA 0%', 0, 1),
    (3, '3', 'IVA 14%', 14, 0),
    (4, '4', 'IVA 15%', 15, 1),
    (5, '5', 'IVA 5%', 5, 1),
    (6, '6', 'NO OBJETO DE IVA', 0, 1),
    (7, '7', 'EXENTO DE IVA', 0, 1),
    (8, '8', 'IVA 8%', 8, 1);

-- The code takes the first row whose FechaInicio is not after the document date, without
-- ordering: the rows go newest first.
INSERT INTO ImpuestoByDates (IdImpuestoByDate, FechaInicio, IdImpuesto, Activo) VALUES
    (1, '2024-04-01 00:00:00', 4, 1),
    (2, '2017-06-01 00:00:00', 1, 1),
    (3, '2016-06-01 00:00:00', 3, 1),
    (4, '2000-01-01 00:00:00', 1, 1);

INSERT INTO FormaPagoes (IdFormaPago, Codigo, Nombre, Activo) VALUES
    (1, '01', 'Sin utilización del sistema financiero', 1),
    (2, '15', 'Compensación de deudas', 1),
    (3, '16', 'Tarjeta de débito', 1),
    (4, '17', 'Dinero electrónico', 1),
    (5, '18', 'Tarjeta prepago', 1),
    (6, '19', 'Tarjeta de crédito', 1),
    (7, '20', 'Otros con utilización del sistema financiero', 1),
    (8, '21', 'Endoso de títulos', 1);

-- SRI codes 04 (Ruc), 05, 06, 07, 08 in this order; the table has no code column.
INSERT INTO TipoIdentificacions (IdTipoIdentificacion, Descripcion, Activo) VALUES
    (1, 'Ruc', 1),
    (2, 'Cedula', 1),
    (3, 'Pasaporte', 1),
    (4, 'Venta a consumidor final', 1),
    (5, 'Identificacion del exterior', 1);

INSERT INTO TipoPersonas (IdTipoPersona, Nombre, Activo) VALUES
    (1, 'Natural', 1),
    (2, 'Jurídica', 1);

INSERT INTO TipoArticuloes (IdTipoArticulo, CodigoArticulo, Nombre, Activo) VALUES
    (1, 'B', 'Bien', 1),
    (2, 'S', 'Servicio', 1);

INSERT INTO UnidadMedidas (IdUnidadMedida, Codigo, Nombre, IdEmpresa, Activo) VALUES
    (1, 'UND', 'Unidad', NULL, 1);

INSERT INTO TipoEmisions (IdTipoEmision, Tipo, Activo) VALUES
    (1, 'Emisión normal', 1);

-- Ids 2 and 1 are ZalviDex.Enum.RegimenEnum.Contribuyente_Regimen_RIMPE and
-- TipoContribuyenteRimpeEnum.Emprendedores.
INSERT INTO Regimen (IdRegimen, Codigo, Descripcion, Activo) VALUES
    (1, '01', 'Régimen General', 1),
    (2, '02', 'Régimen RIMPE', 1);

INSERT INTO TipoContribuyenteRimpes (IdTipoContribuyenteRimpe, Codigo, Descripcion, Activo) VALUES
    (1, '01', 'Emprendedores', 1),
    (2, '02', 'Negocio Popular', 1);

INSERT INTO TipoPlanes (IdTipoPlan, Codigo, Nombre, CantUsuarios, CantidaDocumentosContratados, EsDocumentosIlimitados, DuracionMeses, Valor, Activo) VALUES
    (1, 'P01', 'Plan Básico', 1, 100, 0, 12, 30, 1),
    (2, 'P02', 'Plan Profesional', 3, 1000, 0, 12, 80, 1),
    (3, 'P03', 'Plan Ilimitado', 10, 0, 1, 12, 150, 1);

INSERT INTO TipoExportadors (IdTipoExportador, Codigo, Nombre, Activo) VALUES
    (1, '01', 'Exportador de bienes', 1),
    (2, '02', 'Exportador de servicios', 1);
