-- ConciliacionCfdiSAT local database (SQLite). Runs at every start: every statement is idempotent.
-- Columns added later by DatabaseInitializer.EnsureColumnExists are declared exactly as it adds them and are not indexed here.

CREATE TABLE IF NOT EXISTS EmpresasFiscales (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Rfc TEXT NOT NULL COLLATE NOCASE,
    RazonSocial TEXT NOT NULL,
    NombreCorto TEXT NOT NULL,
    Activa INTEGER NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_EmpresasFiscales_Rfc ON EmpresasFiscales (Rfc);

CREATE TABLE IF NOT EXISTS ConfiguracionSistema (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    RutaXml TEXT NOT NULL,
    RutaZip TEXT NOT NULL,
    RutaExcel TEXT NOT NULL,
    RutaLogs TEXT NOT NULL,
    EjercicioActivo INTEGER NOT NULL,
    MesActivo INTEGER NOT NULL,
    AmbienteSat TEXT NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_ConfiguracionSistema_Empresa ON ConfiguracionSistema (EmpresaFiscalId);

CREATE TABLE IF NOT EXISTS CredencialesSat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    TipoAcceso INTEGER NOT NULL DEFAULT 1,
    RfcAcceso TEXT NOT NULL DEFAULT '',
    RutaCer TEXT NOT NULL,
    RutaKey TEXT NOT NULL,
    PasswordKey TEXT NOT NULL,
    VigenciaDesde TEXT NULL,
    VigenciaHasta TEXT NULL,
    ValidadoLocalmente INTEGER NOT NULL,
    UltimaValidacion TEXT NULL,
    Activa INTEGER NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_CredencialesSat_Empresa ON CredencialesSat (EmpresaFiscalId, Activa);

CREATE TABLE IF NOT EXISTS TiposIncidencia (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Clave TEXT NOT NULL UNIQUE,
    Nombre TEXT NOT NULL,
    Descripcion TEXT NULL,
    Activo INTEGER NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);

CREATE TABLE IF NOT EXISTS UsuariosLocales (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    NombreUsuario TEXT NOT NULL UNIQUE,
    NombreCompleto TEXT NOT NULL,
    Activo INTEGER NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);

CREATE TABLE IF NOT EXISTS CfdiMetadata (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    UUID TEXT NOT NULL COLLATE NOCASE,
    TipoConsulta INTEGER NOT NULL,
    TipoDocumento INTEGER NOT NULL DEFAULT 1,
    RFCEmisor TEXT NOT NULL COLLATE NOCASE,
    NombreEmisor TEXT NULL,
    RFCReceptor TEXT NOT NULL COLLATE NOCASE,
    NombreReceptor TEXT NULL,
    FechaEmision TEXT NOT NULL,
    FechaCertificacion TEXT NULL,
    PacCertifico TEXT NULL,
    Total NUMERIC NOT NULL,
    EfectoComprobante TEXT NULL,
    EstatusComprobante TEXT NULL,
    FechaCancelacion TEXT NULL,
    Ejercicio INTEGER NOT NULL,
    Mes INTEGER NOT NULL,
    OrigenDescarga INTEGER NOT NULL,
    FechaImportacion TEXT NOT NULL,
    ArchivoFuente TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_CfdiMetadata_Periodo ON CfdiMetadata (EmpresaFiscalId, TipoConsulta, Ejercicio, Mes);
CREATE INDEX IF NOT EXISTS IX_CfdiMetadata_Uuid ON CfdiMetadata (EmpresaFiscalId, UUID);
CREATE INDEX IF NOT EXISTS IX_CfdiMetadata_Fecha ON CfdiMetadata (EmpresaFiscalId, FechaEmision);

CREATE TABLE IF NOT EXISTS CfdiReclasificacionContable (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    CfdiMetadataId INTEGER NOT NULL UNIQUE REFERENCES CfdiMetadata (Id),
    UUID TEXT NOT NULL COLLATE NOCASE,
    EjercicioAplicacion INTEGER NOT NULL,
    MesAplicacion INTEGER NOT NULL,
    Motivo TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);

CREATE TABLE IF NOT EXISTS SolicitudesDescarga (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    TipoSolicitud INTEGER NOT NULL,
    TipoConsulta INTEGER NOT NULL,
    IncluyeRetenciones INTEGER NOT NULL DEFAULT 0,
    FechaInicial TEXT NOT NULL,
    FechaFinal TEXT NOT NULL,
    RfcFiltro TEXT NULL,
    SolicitudSatId TEXT NULL,
    EstatusSolicitud INTEGER NOT NULL,
    FechaSolicitud TEXT NOT NULL,
    FechaActualizacion TEXT NULL,
    MensajeSat TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_SolicitudesDescarga_Criterio ON SolicitudesDescarga (EmpresaFiscalId, TipoSolicitud, TipoConsulta);

CREATE TABLE IF NOT EXISTS BitacoraSat (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SolicitudDescargaId INTEGER NULL REFERENCES SolicitudesDescarga (Id),
    Modulo INTEGER NOT NULL,
    Proceso TEXT NULL,
    Resultado INTEGER NOT NULL,
    Mensaje TEXT NOT NULL,
    FechaInicio TEXT NOT NULL,
    FechaFin TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);

CREATE TABLE IF NOT EXISTS PaquetesDescarga (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SolicitudDescargaId INTEGER NOT NULL REFERENCES SolicitudesDescarga (Id),
    IdentificadorPaquete TEXT NOT NULL,
    EstatusPaquete INTEGER NOT NULL,
    RutaZip TEXT NULL,
    RutaDescompresion TEXT NULL,
    TotalArchivosXml INTEGER NOT NULL,
    FechaDescarga TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_PaquetesDescarga_Solicitud ON PaquetesDescarga (SolicitudDescargaId);

CREATE TABLE IF NOT EXISTS CfdiXml (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    CfdiMetadataId INTEGER NULL REFERENCES CfdiMetadata (Id),
    UUID TEXT NOT NULL COLLATE NOCASE,
    RutaXml TEXT NOT NULL,
    VersionCfdi TEXT NULL,
    Serie TEXT NULL,
    Folio TEXT NULL,
    FechaEmision TEXT NOT NULL,
    Subtotal NUMERIC NOT NULL,
    Descuento NUMERIC NOT NULL,
    Total NUMERIC NOT NULL,
    Moneda TEXT NULL,
    TipoCambio NUMERIC NOT NULL,
    TipoComprobante TEXT NULL,
    MetodoPago TEXT NULL,
    FormaPago TEXT NULL,
    LugarExpedicion TEXT NULL,
    Exportacion TEXT NULL,
    EstadoCfdi TEXT NULL,
    XmlValido INTEGER NOT NULL,
    Procesado INTEGER NOT NULL,
    FechaProcesamiento TEXT NULL,
    MensajeError TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_CfdiXml_Uuid ON CfdiXml (UUID);
CREATE INDEX IF NOT EXISTS IX_CfdiXml_Metadata ON CfdiXml (CfdiMetadataId);
CREATE INDEX IF NOT EXISTS IX_CfdiXml_Fecha ON CfdiXml (EmpresaFiscalId, FechaEmision);
CREATE INDEX IF NOT EXISTS IX_CfdiXml_Procesado ON CfdiXml (Procesado);

CREATE TABLE IF NOT EXISTS CfdiConceptos (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CfdiXmlId INTEGER NOT NULL REFERENCES CfdiXml (Id),
    ClaveProdServ TEXT NULL,
    NoIdentificacion TEXT NULL,
    Cantidad NUMERIC NOT NULL,
    ClaveUnidad TEXT NULL,
    Unidad TEXT NULL,
    Descripcion TEXT NULL,
    ValorUnitario NUMERIC NOT NULL,
    Importe NUMERIC NOT NULL,
    Descuento NUMERIC NULL,
    ObjetoImpuesto TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_CfdiConceptos_Xml ON CfdiConceptos (CfdiXmlId);

CREATE TABLE IF NOT EXISTS CfdiImpuestos (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CfdiXmlId INTEGER NOT NULL REFERENCES CfdiXml (Id),
    CfdiConceptoId INTEGER NULL REFERENCES CfdiConceptos (Id),
    TipoImpuesto TEXT NOT NULL,
    Impuesto TEXT NULL,
    TipoFactor TEXT NULL,
    TasaOCuota NUMERIC NULL,
    Base NUMERIC NOT NULL,
    Importe NUMERIC NOT NULL);
CREATE INDEX IF NOT EXISTS IX_CfdiImpuestos_Xml ON CfdiImpuestos (CfdiXmlId);

CREATE TABLE IF NOT EXISTS CfdiRelacionados (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CfdiXmlId INTEGER NOT NULL REFERENCES CfdiXml (Id),
    TipoRelacion TEXT NULL,
    UuidRelacionado TEXT NOT NULL COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS IX_CfdiRelacionados_Xml ON CfdiRelacionados (CfdiXmlId);

CREATE TABLE IF NOT EXISTS CfdiComplementos (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CfdiXmlId INTEGER NOT NULL REFERENCES CfdiXml (Id),
    NombreComplemento TEXT NOT NULL,
    VersionComplemento TEXT NULL,
    Resumen TEXT NULL,
    XmlComplemento TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_CfdiComplementos_Xml ON CfdiComplementos (CfdiXmlId);

CREATE TABLE IF NOT EXISTS CfdiPartes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CfdiXmlId INTEGER NOT NULL REFERENCES CfdiXml (Id),
    ClaveProdServ TEXT NULL,
    NoIdentificacion TEXT NULL,
    Cantidad NUMERIC NOT NULL,
    Unidad TEXT NULL,
    Descripcion TEXT NULL,
    ValorUnitario NUMERIC NOT NULL,
    Importe NUMERIC NOT NULL);
CREATE INDEX IF NOT EXISTS IX_CfdiPartes_Xml ON CfdiPartes (CfdiXmlId);

CREATE TABLE IF NOT EXISTS ErroresSistema (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Modulo INTEGER NOT NULL,
    Proceso TEXT NOT NULL,
    Mensaje TEXT NOT NULL,
    Detalle TEXT NULL,
    StackTrace TEXT NULL,
    FechaError TEXT NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);

CREATE TABLE IF NOT EXISTS BitacoraProcesos (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Modulo INTEGER NOT NULL,
    Proceso TEXT NULL,
    Resultado INTEGER NOT NULL,
    Mensaje TEXT NOT NULL,
    FechaInicio TEXT NOT NULL,
    FechaFin TEXT NULL,
    UsuarioLocal TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_BitacoraProcesos_Fecha ON BitacoraProcesos (FechaInicio);

CREATE TABLE IF NOT EXISTS Conciliaciones (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    Ejercicio INTEGER NOT NULL,
    Mes INTEGER NOT NULL,
    TipoDocumento INTEGER NOT NULL DEFAULT 1,
    Estatus INTEGER NOT NULL,
    TotalRegistros INTEGER NOT NULL,
    TotalIncidencias INTEGER NOT NULL,
    FechaGeneracion TEXT NOT NULL,
    Observaciones TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_Conciliaciones_Periodo ON Conciliaciones (EmpresaFiscalId, Ejercicio, Mes);

CREATE TABLE IF NOT EXISTS ConciliacionDetalle (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ConciliacionId INTEGER NOT NULL REFERENCES Conciliaciones (Id),
    CfdiMetadataId INTEGER NULL REFERENCES CfdiMetadata (Id),
    CfdiXmlId INTEGER NULL REFERENCES CfdiXml (Id),
    TipoIncidenciaId INTEGER NULL REFERENCES TiposIncidencia (Id),
    UUID TEXT NOT NULL COLLATE NOCASE,
    ImporteMetadata NUMERIC NOT NULL,
    ImporteXml NUMERIC NOT NULL,
    Observaciones TEXT NULL,
    Atendida INTEGER NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_ConciliacionDetalle_Conciliacion ON ConciliacionDetalle (ConciliacionId);

CREATE TABLE IF NOT EXISTS ExportacionesExcel (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    TipoReporte TEXT NOT NULL,
    RutaArchivo TEXT NOT NULL,
    FechaExportacion TEXT NOT NULL,
    ParametrosJson TEXT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);

CREATE TABLE IF NOT EXISTS DeclaracionesPresentadas (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EmpresaFiscalId INTEGER NOT NULL REFERENCES EmpresasFiscales (Id),
    FolioDeclaracion TEXT NOT NULL,
    FechaPresentacion TEXT NOT NULL,
    Ejercicio INTEGER NOT NULL,
    Periodo INTEGER NOT NULL,
    IvaFavor NUMERIC NOT NULL,
    IvaContra NUMERIC NOT NULL,
    IsrPagar NUMERIC NOT NULL,
    IepsPagar NUMERIC NOT NULL,
    TotalCompensacionIsr NUMERIC NOT NULL,
    TotalCompensacionIva NUMERIC NOT NULL,
    IsrRemanente NUMERIC NOT NULL,
    IvaRemanente NUMERIC NOT NULL,
    Observaciones TEXT NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_DeclaracionesPresentadas_Empresa ON DeclaracionesPresentadas (EmpresaFiscalId, FechaPresentacion);

CREATE TABLE IF NOT EXISTS DeclaracionCompensaciones (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DeclaracionPresentadaId INTEGER NOT NULL REFERENCES DeclaracionesPresentadas (Id),
    Impuesto INTEGER NOT NULL,
    FolioOrigen TEXT NOT NULL,
    ImporteAplicado NUMERIC NOT NULL,
    RemanentePosterior NUMERIC NOT NULL,
    Observaciones TEXT NOT NULL,
    CreatedAt TEXT NOT NULL, CreatedBy TEXT NOT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);
CREATE INDEX IF NOT EXISTS IX_DeclaracionCompensaciones_Declaracion ON DeclaracionCompensaciones (DeclaracionPresentadaId);
