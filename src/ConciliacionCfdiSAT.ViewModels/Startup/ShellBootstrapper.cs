/*
 * Builds the whole application at startup. Build reads the configuration file, falling back to
 * built-in defaults, then creates the storage folders and the local database. It wires
 * repositories, services and either the real or the mock SAT clients. It then fills one shared
 * ApplicationSessionState from the license check and from the active company in the database, and
 * hands every module view model to ShellViewModel. The session state is seeded from the file,
 * overwritten by database values when an active company exists, and passed to most modules.
 * License and database-load failures are caught and turned into status values or a message instead
 * of ending startup. The nested private types are a Dapper-based SQL Server implementation of the
 * repository contracts, each opening a fresh connection per call, plus a Windows DPAPI helper that
 * encrypts and decrypts credential text.
 */
using System.Data;
using System.Text;
using Dapper;
using Microsoft.Data.SqlClient;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Data.Connections;
using DataRepositories = ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Modules;
using ConciliacionCfdiSAT.ViewModels.Navigation;

namespace ConciliacionCfdiSAT.ViewModels.Startup;

/// <summary>
/// Marks the bootstrapper as Windows-only. The nested CredentialProtector calls the DPAPI
/// ProtectedData API, which exists only on Windows, so platform-compatibility analyzers flag calls
/// to Build from code that may run on another operating system.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ShellBootstrapper
{
    /// <summary>
    /// Returns the fully wired shell for the configuration file at configurationPath, and the order
    /// of its steps matters. Folders and the database must exist before any repository is queried.
    /// License and database values must be in sessionState before the module view models receive
    /// it. Any startup error must reach the configuration module before the shell is created. The
    /// asynchronous calls are blocked on, so the method runs to completion on the calling thread;
    /// only the dashboard refresh at its end keeps running after it returns.
    /// </summary>
    public ShellViewModel Build(string configurationPath)
    {
        var configurationFile = new ConfigurationFileHelper();
        // The loader gets CreateDefaultOptions as a factory rather than as a ready object, so the
        // default option set is built only if Load calls that delegate.
        var appOptions = configurationFile.Load(configurationPath, CreateDefaultOptions);

        // Creates the XML, ZIP, Excel and log folders before anything in the application can write
        // to them. With the default options these are relative paths such as Storage\Xml, and
        // Directory.CreateDirectory resolves them against the process's current directory, not
        // against the folder of the configuration file.
        EnsureDirectories(appOptions.Storage);

        // A separate DatabaseOptions that carries only the provider and the connection string.
        // This copy, not appOptions, goes to the initializer, the connection factory and the data
        // transfer service.
        var databaseOptions = new DatabaseOptions
        {
            ProviderName = appOptions.Database.ProviderName,
            ConnectionString = appOptions.Database.ConnectionString
        };

        // Runs before any repository is built or queried, so the tables read in the startup try
        // block below exist by then. It sits outside every try block, so an exception here leaves
        // Build and reaches its caller, while license and database-load failures further down are
        // caught.
        DatabaseInitializer.EnsureCreated(databaseOptions);

        // The session is first seeded only from the configuration file. If the database later
        // returns an active company and its configuration, the database values replace the company
        // identity, the fiscal period, the dashboard months and the SAT environment. The file
        // values therefore remain only when the database is empty or cannot be read.
        var sessionState = new ApplicationSessionState
        {
            FiscalName = appOptions.Company.FiscalName,
            TradeName = appOptions.Company.TradeName,
            Rfc = appOptions.Company.Rfc,
            FiscalYear = appOptions.ActivePeriod.FiscalYear,
            FiscalMonth = appOptions.ActivePeriod.FiscalMonth,
            DashboardSelectedMonths = ResolveDashboardMonths(appOptions.ActivePeriod.FiscalMonth),
            SatEnvironment = appOptions.Sat.Environment,
            DatabaseSummary = ExtractDatabaseSummary(appOptions.Database.ProviderName, appOptions.Database.ConnectionString)
        };
        // Recomputes the session's derived properties from the fields just assigned. The second
        // call, after the database values are applied, follows the same pattern: every batch of
        // assignments is followed by a refresh before any view model receives the state.
        sessionState.RefreshDerivedProperties();

        // One connection factory, built from the copied database options, is passed to every
        // repository below. Changing the provider or connection string in databaseOptions
        // therefore affects all of them together.
        var connectionFactory = new DbConnectionFactory(databaseOptions);
        // These come from the data project through the DataRepositories alias. They are not the
        // private nested classes of the same names declared further down in this class, and the
        // alias is what keeps the two sets apart.
        var empresaRepository = new DataRepositories.EmpresaFiscalRepository(connectionFactory);
        var configuracionRepository = new DataRepositories.ConfiguracionSistemaRepository(connectionFactory);
        var credencialSatRepository = new DataRepositories.CredencialSatRepository(connectionFactory);
        var tipoIncidenciaRepository = new DataRepositories.TipoIncidenciaRepository(connectionFactory);
        var cfdiMetadataRepository = new DataRepositories.CfdiMetadataRepository(connectionFactory);
        var bitacoraRepository = new DataRepositories.BitacoraSatRepository(connectionFactory);
        var solicitudRepository = new DataRepositories.SolicitudDescargaRepository(connectionFactory);
        var paqueteRepository = new DataRepositories.PaqueteDescargaRepository(connectionFactory);
        var cfdiXmlRepository = new DataRepositories.CfdiXmlRepository(connectionFactory);
        var cfdiConceptoRepository = new DataRepositories.CfdiConceptoRepository(connectionFactory);
        var cfdiImpuestoRepository = new DataRepositories.CfdiImpuestoRepository(connectionFactory);
        var cfdiRelacionadoRepository = new DataRepositories.CfdiRelacionadoRepository(connectionFactory);
        var cfdiComplementoRepository = new DataRepositories.CfdiComplementoRepository(connectionFactory);
        var cfdiParteRepository = new DataRepositories.CfdiParteRepository(connectionFactory);
        var errorSistemaRepository = new DataRepositories.ErrorSistemaRepository(connectionFactory);
        var bitacoraProcesoRepository = new DataRepositories.BitacoraProcesoRepository(connectionFactory);
        var conciliacionRepository = new DataRepositories.ConciliacionRepository(connectionFactory);
        var exportacionRepository = new DataRepositories.ExportacionExcelRepository(connectionFactory);
        var cfdiReclasificacionRepository = new DataRepositories.CfdiReclasificacionContableRepository(connectionFactory);

        // Combines the company and system-configuration repositories. The same instance is later
        // given to PDF generation, declarations, reports and several modules, so all of them read
        // company and period settings through one object.
        var configurationService = new ConfigurationService(empresaRepository, configuracionRepository);
        var credentialSatService = new CredentialSatService(credencialSatRepository);
        var catalogSeedService = new CatalogSeedService(tipoIncidenciaRepository);
        // Works only from the license section of the configuration file and receives no
        // repository. Its evaluation runs further down, after all services exist.
        var licenseManagementService = new LicenseManagementService(appOptions.License);
        // One process-log service is shared by XML processing, the product catalog, data transfer,
        // reclassification, XML import, PDF generation, both reconciliation services,
        // declarations, the dashboard, Excel export and the log module. All of these write and
        // read process entries through the same instance.
        var processLogService = new ProcessLogService(bitacoraProcesoRepository);

        // Only the value Real, in any letter case, selects the real SAT web services. Any other
        // value selects the mock services, including Mock, an empty string, null or a misspelling,
        // because string.Equals returns false for each of them.
        var useRealSat = string.Equals(appOptions.Sat.Environment, "Real", StringComparison.OrdinalIgnoreCase);

        // The real services receive the credential repository plus CredentialProtector.Unprotect,
        // so they can decrypt stored credential text under the current Windows user. The mocks
        // take no dependencies. The same flag drives authentication, metadata and XML download, so
        // the three are either all real or all mock.
        ISatAuthenticationService satAuthenticationService = useRealSat
            ? new RealSatAuthenticationService(credencialSatRepository, CredentialProtector.Unprotect, appOptions.Sat)
            : new MockSatAuthenticationService();

        ISatMetadataService satMetadataService = useRealSat
            ? new RealSatMetadataService(credencialSatRepository, CredentialProtector.Unprotect, appOptions.Sat)
            : new MockSatMetadataService();

        ISatXmlDownloadService satXmlDownloadService = useRealSat
            ? new RealSatXmlDownloadService(credencialSatRepository, CredentialProtector.Unprotect, appOptions.Sat)
            : new MockSatXmlDownloadService();

        // Connects the SAT metadata client chosen above to the metadata repository and the SAT log
        // repository.
        var metadataDownloadService = new MetadataDownloadService(
            satMetadataService,
            cfdiMetadataRepository,
            bitacoraRepository);

        // Takes every child-table repository of an XML record (concepts, taxes, related CFDI,
        // complements and parts) plus the error repository. It is built before XmlDownloadService
        // because that service takes it as a constructor argument.
        var xmlProcessingService = new XmlProcessingService(
            cfdiXmlRepository,
            cfdiConceptoRepository,
            cfdiImpuestoRepository,
            cfdiRelacionadoRepository,
            cfdiComplementoRepository,
            cfdiParteRepository,
            errorSistemaRepository,
            processLogService);

        // Depends on the SAT XML client, the request and package repositories and the processing
        // service built just above. Moving this construction before xmlProcessingService would not
        // compile, because a local variable cannot be used before its declaration.
        var xmlDownloadService = new XmlDownloadService(
            satXmlDownloadService,
            cfdiMetadataRepository,
            solicitudRepository,
            paqueteRepository,
            cfdiXmlRepository,
            bitacoraRepository,
            xmlProcessingService);

        // The product catalog service gets only the process log. Its catalog is loaded once during
        // the startup try block below, and the reports module receives it later.
        var satProductCatalogService = new SatProductCatalogService(processLogService);
        // Receives the raw connection string from databaseOptions rather than the shared
        // connection factory.
        var dataTransferService = new DataTransferService(
            databaseOptions.ConnectionString,
            processLogService);
        // Reclassification reads metadata and writes reclassification rows. Those rows shift a
        // CFDI's applied year and month in every period query that joins the reclassification
        // table.
        var cfdiReclassificationService = new CfdiReclassificationService(
            cfdiReclasificacionRepository,
            cfdiMetadataRepository,
            processLogService);
        // Importing XML needs the XML and metadata repositories so an imported file can be stored
        // next to its metadata.
        var cfdiXmlImportService = new CfdiXmlImportService(
            cfdiXmlRepository,
            cfdiMetadataRepository,
            processLogService);
        // PDF generation reads XML rows and takes company data from the shared configuration
        // service.
        var cfdiPdfGenerationService = new CfdiPdfGenerationService(
            cfdiXmlRepository,
            configurationService,
            processLogService);
        // Receives the incidence-type repository, whose default rows are seeded in the startup try
        // block below, before any module can start a reconciliation.
        var reconciliationService = new ReconciliationService(
            cfdiMetadataRepository,
            cfdiXmlRepository,
            conciliacionRepository,
            tipoIncidenciaRepository,
            processLogService);
        // Retention reconciliation reads the same metadata and XML repositories as the CFDI
        // reconciliation but receives no reconciliation or incidence repository.
        var retentionReconciliationService = new RetentionReconciliationService(
            cfdiMetadataRepository,
            cfdiXmlRepository,
            processLogService);
        // Declarations use only the configuration service and the process log, with no repository
        // of their own.
        var declaracionPresentadaService = new DeclaracionPresentadaService(
            configurationService,
            processLogService);
        // The main dashboard reads metadata, XML, tax and reconciliation data. The analytics and
        // taxes dashboards below read only the tax repository.
        var dashboardService = new DashboardService(
            cfdiMetadataRepository,
            cfdiXmlRepository,
            cfdiImpuestoRepository,
            conciliacionRepository,
            processLogService);
        // Both extra dashboard services take only the tax repository, so their figures come from
        // the tax queries alone.
        var dashboardAnalyticsService = new DashboardAnalyticsService(cfdiImpuestoRepository);
        var dashboardTaxesService = new DashboardTaxesService(cfdiImpuestoRepository);
        // Reports combine metadata, XML, concepts, taxes, reconciliations and incidence types with
        // the product catalog service. Excel export, built next, is a separate service that the
        // reports module receives alongside this one.
        var reportService = new ReportService(
            cfdiMetadataRepository,
            cfdiXmlRepository,
            cfdiConceptoRepository,
            cfdiImpuestoRepository,
            satProductCatalogService,
            conciliacionRepository,
            tipoIncidenciaRepository);
        // Excel export is given the export repository and the shared process log.
        var excelExportService = new ExcelExportService(exportacionRepository, processLogService);

        // License evaluation is wrapped so that any exception from it does not stop startup. The
        // session then receives a restrictive status built from configuration values instead.
        try
        {
            // GetAwaiter().GetResult() blocks until the evaluation finishes. It rethrows the
            // task's original exception rather than an AggregateException, so the catch below sees
            // the real exception and its message.
            var license = licenseManagementService.EvaluateAsync().GetAwaiter().GetResult();
            sessionState.ApplyLicenseStatus(license);
        }
        catch (Exception exception)
        {
            // The fallback status has the LICENSE_ERROR code. It denies activation, operational
            // access and data transfer, and it carries the exception message. It keeps the
            // configured product code and the configured fallback grace days.
            sessionState.ApplyLicenseStatus(new LicenseStatusDto
            {
                ProductCode = appOptions.License.ProductCode,
                ProductName = "PridaLixax",
                Status = "LICENSE_ERROR",
                Message = $"No fue posible validar la licencia al iniciar: {exception.Message}",
                IsActivated = false,
                IsOperationalAccessAllowed = false,
                CanTransferData = false,
                OfflineGraceDays = appOptions.License.OfflineGraceDaysFallback
            });
        }

        // These DTOs stay null when there is no active company or when the database load fails,
        // and the configuration and credential view models then receive null.
        EmpresaFiscalDto? empresaDto = null;
        ConfiguracionSistemaDto? configuracionDto = null;
        CredencialSatDto? credencialDto = null;
        // Holds the message for a failed database load. The message can be shown only after the
        // configuration module exists, so it is kept here until then.
        string? startupError = null;
        try
        {
            // Seeds the default incidence types, passing the Windows user name, and then loads the
            // SAT product catalog. Both run before the company lookup, so a failure in either one
            // skips everything after it in this block.
            catalogSeedService.EnsureDefaultIncidenceTypesAsync(Environment.UserName).GetAwaiter().GetResult();
            satProductCatalogService.GetCatalogAsync().GetAwaiter().GetResult();
            // With no active company the session keeps the file's company and period values, and
            // no configuration or credential data is loaded.
            var empresa = empresaRepository.GetActiveAsync().GetAwaiter().GetResult();
            if (empresa is not null)
            {
                // The database company supplies the EmpresaFiscalId, which the file cannot
                // provide, and replaces the file's fiscal name, trade name and RFC.
                sessionState.EmpresaFiscalId = empresa.Id;
                sessionState.FiscalName = empresa.RazonSocial;
                sessionState.TradeName = empresa.NombreCorto;
                sessionState.Rfc = empresa.Rfc;
                // A DTO copy of the company for the configuration module, carrying the same five
                // fields that were read from the entity.
                empresaDto = new EmpresaFiscalDto
                {
                    Id = empresa.Id,
                    Rfc = empresa.Rfc,
                    RazonSocial = empresa.RazonSocial,
                    NombreCorto = empresa.NombreCorto,
                    Activa = empresa.Activa
                };

                // When a configuration row exists, it replaces the file's fiscal year, month and
                // SAT environment. The SAT services were already chosen from the file's
                // environment value above, and this assignment does not change them.
                configuracionDto = configurationService.GetCurrentAsync().GetAwaiter().GetResult();
                if (configuracionDto is not null)
                {
                    sessionState.FiscalYear = configuracionDto.EjercicioActivo;
                    sessionState.FiscalMonth = configuracionDto.MesActivo;
                    // Recomputed from the database month by the same rule used at the start. For
                    // example, month 0 selects all twelve months and month 4 selects only [4].
                    sessionState.DashboardSelectedMonths = ResolveDashboardMonths(configuracionDto.MesActivo);
                    sessionState.SatEnvironment = configuracionDto.AmbienteSat;
                }

                // The active SAT credential of this company, read only when a company was found.
                // It is passed later to the credentials module.
                credencialDto = credentialSatService.GetActiveAsync(empresa.Id).GetAwaiter().GetResult();
            }

            // Runs only when every load above succeeded. On the failure path this refresh is
            // skipped, and the session keeps the derived values from the first refresh.
            sessionState.RefreshDerivedProperties();
        }
        catch (Exception exception)
        {
            // Any failure in the seed, catalog, company, configuration or credential loads ends
            // here. Values already written into sessionState before the failure stay in place.
            startupError = $"No fue posible cargar la configuracion desde la base local: {exception.Message}";
            // Appends to the summary computed from the file. For example,
            // SQLite=Storage\ConciliacionCfdiSAT.db becomes SQLite=Storage\ConciliacionCfdiSAT.db
            // / Sin conexion.
            sessionState.DatabaseSummary += " / Sin conexion";
        }

        // View models are created only after the session state is final, so each module receives
        // the same sessionState instance with license and database values already applied.
        var configurationModule = new ConfigurationModuleViewModel(configurationService, dataTransferService,
            sessionState, empresaDto, configuracionDto);
        // Receives Protect, the counterpart of the Unprotect given to the real SAT services. Text
        // encrypted through this delegate can be decrypted by those services under the same
        // Windows user.
        var satCredentialsModule = new SatCredentialsModuleViewModel(credentialSatService, satAuthenticationService,
            sessionState, CredentialProtector.Protect, credencialDto);
        // Built only from fixed strings: a title, a description, a status text and the summary and
        // note lines added below. No service is passed to it.
        var ciecModule = new SimpleModuleViewModel(
            "CIEC / Contrasena",
            "Flujo separado del programa principal para no afectar los procesos CFDI y SAT que ya funcionan con e.firma.",
            "Aislado");
        ciecModule.SummaryLines.Add("La automatizacion por CIEC se saco del flujo principal para mantener estable la descarga por e.firma.");
        ciecModule.SummaryLines.Add("Este bloque queda reservado para continuar el desarrollo de captcha, sesion portal y consulta automatizada sin impactar CFDI.");
        ciecModule.ImplementationNotes.Add("Por el momento no participa en Credenciales SAT, Metadata ni XML del modulo CFDI.");
        ciecModule.ImplementationNotes.Add("Cuando se retome, debera resolverse como flujo independiente antes de reintegrarlo al producto principal.");
        // Gets the purchase link from the license options and shares the sessionState whose
        // license status was applied above.
        var licenseModule = new LicenseModuleViewModel(licenseManagementService, sessionState,
            appOptions.License.PurchaseUrl);
        // Groups the configuration, SAT credentials and license modules into the single
        // ConfigurationModule entry of the shell.
        var configurationWorkspace = new ConfigurationWorkspaceViewModel(configurationModule, satCredentialsModule,
            licenseModule);
        // Declarations get their service and the shared session, and they appear directly as the
        // shell's DeclarationsModule.
        var declarationsModule = new DeclarationsModuleViewModel(declaracionPresentadaService, sessionState);
        _ = new MetadataDownloadModuleViewModel(
            metadataDownloadService,
            configurationService,
            sessionState,
            Path.Combine(appOptions.Storage.LogsDirectory, "SatMetadata"),
            appOptions.Sat.MaxMetadataRangeDays);
        // Receives the same metadata, download and processing service instances as the CFDI
        // operations module, plus the retention reconciliation service. Unlike that module, it
        // gets the logs directory itself rather than its SatMetadata subfolder.
        var retentionsModule = new RetentionModuleViewModel(
            metadataDownloadService,
            xmlDownloadService,
            xmlProcessingService,
            retentionReconciliationService,
            configurationService,
            sessionState,
            appOptions.Storage.LogsDirectory,
            appOptions.Storage.ZipDirectory,
            appOptions.Storage.XmlDirectory,
            appOptions.Sat.MaxMetadataRangeDays,
            appOptions.Sat.MaxXmlRangeDays);
        _ = new XmlDownloadModuleViewModel(
            xmlDownloadService,
            configurationService,
            cfdiXmlImportService,
            cfdiPdfGenerationService,
            sessionState,
            appOptions.Storage.ZipDirectory,
            appOptions.Storage.XmlDirectory,
            appOptions.Sat.MaxXmlRangeDays);
        _ = new XmlProcessingModuleViewModel(xmlProcessingService, sessionState);
        // Kept in a variable because the CFDI workspace below takes it as its second part.
        var cfdiReclassificationModule =
            new CfdiReclassificationModuleViewModel(cfdiReclassificationService, sessionState);
        _ = new ReconciliationModuleViewModel(reconciliationService, sessionState);
        // Wraps a new operations module together with the reclassification module. Path.Combine
        // gives the operations module a SatMetadata subfolder of the logs directory, which is
        // Storage\Logs\SatMetadata with the defaults.
        var cfdiWorkspace = new CfdiWorkspaceViewModel(
            new CfdiOperationsModuleViewModel(
                metadataDownloadService,
                xmlDownloadService,
                xmlProcessingService,
                reconciliationService,
                configurationService,
                sessionState,
                Path.Combine(appOptions.Storage.LogsDirectory, "SatMetadata"),
                appOptions.Storage.ZipDirectory,
                appOptions.Storage.XmlDirectory,
                appOptions.Sat.MaxMetadataRangeDays,
                appOptions.Sat.MaxXmlRangeDays),
            cfdiReclassificationModule);
        // The three dashboard modules share sessionState, so they start from the months chosen by
        // ResolveDashboardMonths.
        var dashboardModule = new DashboardModuleViewModel(dashboardService, sessionState);
        var dashboardAnalyticsModule = new DashboardAnalyticsModuleViewModel(dashboardAnalyticsService, sessionState);
        var dashboardTaxesModule = new DashboardTaxesModuleViewModel(dashboardTaxesService, sessionState);
        var dashboardWorkspace = new DashboardWorkspaceViewModel(dashboardModule, dashboardAnalyticsModule,
            dashboardTaxesModule);
        // Reports get the Excel directory that EnsureDirectories created at the start of Build.
        var reportsModule = new ReportsModuleViewModel(
            reportService,
            excelExportService,
            satProductCatalogService,
            configurationService,
            sessionState,
            appOptions.Storage.ExcelDirectory);
        // The log module reads only the shared process-log service and does not receive the
        // session state.
        var bitacoraModule = new BitacoraModuleViewModel(processLogService);

        // The startup error is pushed into the configuration module before the shell is created. A
        // null or blank message leaves the module untouched.
        if (!string.IsNullOrWhiteSpace(startupError))
        {
            configurationModule.SetStartupError(startupError);
        }

        // All module roots go to ShellViewModel through one initialization model, together with
        // the configuration path and a one-line storage summary.
        var shell = ShellViewModel.CreateDefault(new ShellInitializationModel
        {
            SessionState = sessionState,
            ConfigurationPath = configurationPath,
            StorageSummary = BuildStorageSummary(appOptions.Storage),
            LicenseModule = licenseModule,
            ConfigurationModule = configurationWorkspace,
            CiecModule = ciecModule,
            DeclarationsModule = declarationsModule,
            RetentionsModule = retentionsModule,
            CfdiModule = cfdiWorkspace,
            ReportsModule = reportsModule,
            BitacoraModule = bitacoraModule,
            DashboardModule = dashboardWorkspace
        });

        // Starts the first dashboard load without awaiting it. Build returns the shell while the
        // refresh may still be running, and any exception the discarded task raises is not
        // observed here.
        _ = dashboardModule.RefreshAsync();
        return shell;
    }

    /// <summary>
    /// Formats the four storage folders as one line. With the defaults this gives XML: Storage\Xml
    /// | ZIP: Storage\Zip | Excel: Storage\Excel | Logs: Storage\Logs.
    /// </summary>
    private static string BuildStorageSummary(StorageOptions storage)
    {
        return $"XML: {storage.XmlDirectory} | ZIP: {storage.ZipDirectory} | Excel: {storage.ExcelDirectory} | Logs: {storage.LogsDirectory}";
    }

    /// <summary>
    /// Directory.CreateDirectory creates any missing parent folders and does nothing for a folder
    /// that already exists, so this can run on every start. An invalid or inaccessible path throws,
    /// and the exception leaves Build.
    /// </summary>
    private static void EnsureDirectories(StorageOptions storage)
    {
        Directory.CreateDirectory(storage.XmlDirectory);
        Directory.CreateDirectory(storage.ZipDirectory);
        Directory.CreateDirectory(storage.ExcelDirectory);
        Directory.CreateDirectory(storage.LogsDirectory);
    }

    /// <summary>
    /// Produces a short description of the database target from the provider name and connection
    /// string. There are three outcomes: a fixed message when no connection string is set, a
    /// SQLite= form for non-SqlClient providers that carry a Data Source key, and otherwise
    /// selected key=value pairs joined by slashes.
    /// </summary>
    private static string ExtractDatabaseSummary(string providerName, string connectionString)
    {
        // Null, empty and whitespace-only connection strings are reported as not configured and
        // are never parsed.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return "Base de datos no configurada";
        }

        // Any provider other than Microsoft.Data.SqlClient that has a Data Source key is labelled
        // SQLite, whatever its actual name. A SqlClient string that contains Data Source falls
        // through to the fragment filter below instead.
        if (!string.Equals(providerName, "Microsoft.Data.SqlClient", StringComparison.OrdinalIgnoreCase)
            && connectionString.Contains("Data Source=", StringComparison.OrdinalIgnoreCase))
        {
            var dataSourceMarker = "Data Source=";
            // start points just past the marker. IndexOf uses the same case-insensitive comparison
            // as Contains above, so a lower-case data source= is found as well.
            var start = connectionString.IndexOf(dataSourceMarker, StringComparison.OrdinalIgnoreCase) +
                        dataSourceMarker.Length;
            // Tracing the default string Data
            // Source=Storage\ConciliacionCfdiSAT.db;Cache=Shared;Foreign Keys=True: start is 12,
            // the first semicolon after it ends the value, and the value is
            // Storage\ConciliacionCfdiSAT.db. When no semicolon follows, the value runs to the end
            // of the string.
            var end = connectionString.IndexOf(';', start);
            var dataSource =
                end >= 0 ? connectionString[start..end] : connectionString[start..];
            // Only the Data Source value is shown, so options such as Cache and Foreign Keys never
            // appear in the summary.
            return $"SQLite={dataSource}";
        }

        // The string is split on semicolons, with entries trimmed and empty ones removed. Only
        // fragments that start with Server=, Data Source=, Database= or Initial Catalog= are kept,
        // and every other key is dropped. For example,
        // Server=.;Database=Conta;Trusted_Connection=True yields Server=. / Database=Conta.
        var fragments = connectionString
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(fragment =>
                fragment.StartsWith("Server=", StringComparison.OrdinalIgnoreCase)
                || fragment.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
                || fragment.StartsWith("Database=", StringComparison.OrdinalIgnoreCase)
                || fragment.StartsWith("Initial Catalog=", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // When none of those four keys is present, a generic configured message is returned
        // instead of an empty string.
        return fragments.Length == 0
            ? "Base de datos configurada"
            : string.Join(" / ", fragments);
    }

    /// <summary>
    /// The fallback settings: a local SQLite file under Storage with shared cache and foreign-key
    /// enforcement, relative Storage subfolders for files, the Mock SAT environment with a metadata
    /// batch size of 500 and a 120-second request timeout, and licensing enabled with a seven-day
    /// offline grace fallback. The active period is 0/0, which ResolveDashboardMonths turns into
    /// all twelve months.
    /// </summary>
    private static ApplicationOptions CreateDefaultOptions()
    {
        return new ApplicationOptions
        {
            Company = new CompanyOptions
            {
                FiscalName = string.Empty,
                TradeName = string.Empty,
                Rfc = string.Empty
            },
            ActivePeriod = new ActivePeriodOptions
            {
                FiscalYear = 0,
                FiscalMonth = 0
            },
            Database = new DatabaseOptions
            {
                ProviderName = "Microsoft.Data.Sqlite",
                ConnectionString = @"Data Source=Storage\ConciliacionCfdiSAT.db;Cache=Shared;Foreign Keys=True"
            },
            Storage = new StorageOptions
            {
                XmlDirectory = @"Storage\Xml",
                ZipDirectory = @"Storage\Zip",
                ExcelDirectory = @"Storage\Excel",
                LogsDirectory = @"Storage\Logs"
            },
            Sat = new SatServiceOptions
            {
                Environment = "Mock",
                MetadataBatchSize = 500,
                RequestTimeoutSeconds = 120
            },
            License = new LicenseOptions
            {
                Enabled = true,
                ProductCode = "PRIDALIXAX",
                ApiBaseUrl = "https://licencias.example/api/v1",
                TrialActivationUrl = "https://producto.example/api/activar-prueba.php",
                PurchaseUrl = "https://producto.example/comprar.php",
                OfflineGraceDaysFallback = 7,
                TimeoutSeconds = 20
            }
        };
    }

    /// <summary>
    /// Maps a configured month to the months the dashboard starts with. 0 means the whole year, 1
    /// to 12 selects that one month, and any other value, such as 13 or -1, falls back to the
    /// current month of the local clock. For example, 0 gives 1..12, 5 gives [5], and 13 on a run
    /// during March gives [3].
    /// </summary>
    private static int[] ResolveDashboardMonths(int fiscalMonth)
    {
        if (fiscalMonth == 0)
        {
            return Enumerable.Range(1, 12).ToArray();
        }

        return fiscalMonth is >= 1 and <= 12
            ? [fiscalMonth]
            : [DateTime.Today.Month];
    }

    /// <summary>
    /// A minimal SQL Server connection source for the nested repositories. The null check runs
    /// while the primary-constructor parameter initializes the field, so a null connection string
    /// fails at construction rather than at the first query.
    /// </summary>
    private sealed class SqlConnectionFactory(string connectionString)
    {
        private readonly string _connectionString =
            connectionString ?? throw new ArgumentNullException(nameof(connectionString));

        /// <summary>
        /// Returns a new, unopened SqlConnection on every call, and each repository method disposes
        /// it with using. Dapper opens a closed connection for a single command and closes it
        /// afterwards, so none of the repositories calls Open, and SqlClient's connection pooling
        /// reuses the underlying physical connections.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            return new SqlConnection(_connectionString);
        }
    }

    /// <summary>
    /// Encrypts and decrypts credential text with Windows DPAPI in CurrentUser scope, and carries
    /// the ciphertext as Base64 so it can be stored as an ordinary string. Text protected under one
    /// Windows user profile can be unprotected only under that same profile.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static class CredentialProtector
    {
        /// <summary>
        /// Blank input maps to an empty string rather than to ciphertext, so an empty password
        /// stays empty. Otherwise, Protect of text T gives Base64 text B, and Unprotect(B) returns
        /// T for the same Windows user.
        /// </summary>
        public static string Protect(string plainText)
        {
            if (string.IsNullOrWhiteSpace(plainText))
            {
                return string.Empty;
            }

            // UTF-8 here must match the UTF-8 decoding in Unprotect. Changing either side alone
            // would garble every value that was already stored.
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // No additional entropy is passed (null), so only the user scope ties the ciphertext
            // to its owner.
            var protectedBytes =
                System.Security.Cryptography.ProtectedData.Protect(plainBytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// The inverse of Protect; blank input returns an empty string without decrypting. Text
        /// that is not Base64 makes Convert.FromBase64String throw FormatException. Ciphertext made
        /// under another user profile makes ProtectedData.Unprotect throw CryptographicException.
        /// Neither exception is caught here, so both reach the caller.
        /// </summary>
        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrWhiteSpace(protectedText))
            {
                return string.Empty;
            }

            // Decodes in the opposite order from Protect: Base64 first, then DPAPI, then UTF-8 in
            // the return line.
            var protectedBytes = Convert.FromBase64String(protectedText);
            var plainBytes =
                System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }

    /// <summary>
    /// The SQL Server repository for companies on dbo.EmpresasFiscales. Like every nested
    /// repository, it takes a short-lived connection from the factory for each method.
    /// </summary>
    private sealed class EmpresaFiscalRepository(SqlConnectionFactory connectionFactory) : IEmpresaFiscalRepository
    {
        public async Task<long> CreateAsync(EmpresaFiscal entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.EmpresasFiscales
                               (
                                   Rfc,
                                   RazonSocial,
                                   NombreCorto,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @Rfc,
                                   @RazonSocial,
                                   @NombreCorto,
                                   @Activa,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Updates every editable column of the row whose Id matches and leaves CreatedAt and
        /// CreatedBy unchanged. An Id that matches no row updates nothing and raises no error.
        /// </summary>
        public async Task UpdateAsync(EmpresaFiscal entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.EmpresasFiscales
                               SET
                                   Rfc = @Rfc,
                                   RazonSocial = @RazonSocial,
                                   NombreCorto = @NombreCorto,
                                   Activa = @Activa,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns null when no row has that Id. TOP (1) ensures that QuerySingleOrDefault never
        /// receives more than one row.
        /// </summary>
        public async Task<EmpresaFiscal?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   Rfc,
                                   RazonSocial,
                                   NombreCorto,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.EmpresasFiscales
                               WHERE Id = @Id;
                               """;

            return await connection.QuerySingleOrDefaultAsync<EmpresaFiscal>(
                new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// The RFC is trimmed and upper-cased before the comparison, so ' abc ' is looked up as
        /// ABC. Stored RFCs must be in that same upper-case form to be found, and rfc must not be
        /// null. When several rows share the RFC, ORDER BY Id DESC returns the newest.
        /// </summary>
        public async Task<EmpresaFiscal?> GetByRfcAsync(string rfc, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   Rfc,
                                   RazonSocial,
                                   NombreCorto,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.EmpresasFiscales
                               WHERE Rfc = @Rfc
                               ORDER BY Id DESC;
                               """;

            return await connection.QuerySingleOrDefaultAsync<EmpresaFiscal>(
                new CommandDefinition(sql, new { Rfc = rfc.Trim().ToUpperInvariant() },
                    cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns every company, active ones first, then ordered by short name and RFC. An empty
        /// table yields an empty array, and ToArray materializes the rows before the connection is
        /// disposed.
        /// </summary>
        public async Task<IReadOnlyCollection<EmpresaFiscal>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   Id,
                                   Rfc,
                                   RazonSocial,
                                   NombreCorto,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.EmpresasFiscales
                               ORDER BY Activa DESC, NombreCorto ASC, Rfc ASC;
                               """;

            var rows = await connection.QueryAsync<EmpresaFiscal>(
                new CommandDefinition(sql, cancellationToken: cancellationToken));
            return rows.ToArray();
        }

        /// <summary>
        /// Returns the row flagged Activa = 1, or null when no company is active. If several rows
        /// are flagged active, the highest Id wins.
        /// </summary>
        public async Task<EmpresaFiscal?> GetActiveAsync(CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   Rfc,
                                   RazonSocial,
                                   NombreCorto,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.EmpresasFiscales
                               WHERE Activa = 1
                               ORDER BY Id DESC;
                               """;

            return await connection.QuerySingleOrDefaultAsync<EmpresaFiscal>(
                new CommandDefinition(sql, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// The UPDATE has no WHERE clause, so it clears the active flag on every company row.
        /// Afterwards no company is active until some row is set back to Activa = 1.
        /// </summary>
        public async Task DeactivateAllAsync(CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "UPDATE dbo.EmpresasFiscales SET Activa = 0;";
            await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// The SQL Server repository for dbo.ConfiguracionSistema, which holds one company's storage
    /// paths, active period and SAT environment.
    /// </summary>
    private sealed class ConfiguracionSistemaRepository(SqlConnectionFactory connectionFactory)
        : IConfiguracionSistemaRepository
    {
        /// <summary>
        /// Inserts the paths, period and SAT environment for a company and returns the new identity
        /// through SCOPE_IDENTITY().
        /// </summary>
        public async Task<long> CreateAsync(ConfiguracionSistema entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.ConfiguracionSistema
                               (
                                   EmpresaFiscalId,
                                   RutaXml,
                                   RutaZip,
                                   RutaExcel,
                                   RutaLogs,
                                   EjercicioActivo,
                                   MesActivo,
                                   AmbienteSat,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @RutaXml,
                                   @RutaZip,
                                   @RutaExcel,
                                   @RutaLogs,
                                   @EjercicioActivo,
                                   @MesActivo,
                                   @AmbienteSat,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// EmpresaFiscalId is not in the SET list, so an update cannot move a configuration row to
        /// another company.
        /// </summary>
        public async Task UpdateAsync(ConfiguracionSistema entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.ConfiguracionSistema
                               SET
                                   RutaXml = @RutaXml,
                                   RutaZip = @RutaZip,
                                   RutaExcel = @RutaExcel,
                                   RutaLogs = @RutaLogs,
                                   EjercicioActivo = @EjercicioActivo,
                                   MesActivo = @MesActivo,
                                   AmbienteSat = @AmbienteSat,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns the company's configuration row with the highest Id, so older rows for the same
        /// company are ignored. Returns null when the company has none.
        /// </summary>
        public async Task<ConfiguracionSistema?> GetByEmpresaFiscalIdAsync(long empresaFiscalId,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   EmpresaFiscalId,
                                   RutaXml,
                                   RutaZip,
                                   RutaExcel,
                                   RutaLogs,
                                   EjercicioActivo,
                                   MesActivo,
                                   AmbienteSat,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.ConfiguracionSistema
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                               ORDER BY Id DESC;
                               """;

            return await connection.QuerySingleOrDefaultAsync<ConfiguracionSistema>(
                new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId },
                    cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// The SQL Server repository for SAT credentials. It reads and writes PasswordKey exactly as
    /// the entity holds it and does no encryption of its own.
    /// </summary>
    private sealed class CredencialSatRepository(SqlConnectionFactory connectionFactory) : ICredencialSatRepository
    {
        /// <summary>
        /// Stores the certificate and key paths, the key password column, the validity window and
        /// the local-validation flags, and returns the new Id.
        /// </summary>
        public async Task<long> CreateAsync(CredencialSat entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CredencialesSat
                               (
                                   EmpresaFiscalId,
                                   RutaCer,
                                   RutaKey,
                                   PasswordKey,
                                   VigenciaDesde,
                                   VigenciaHasta,
                                   ValidadoLocalmente,
                                   UltimaValidacion,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @RutaCer,
                                   @RutaKey,
                                   @PasswordKey,
                                   @VigenciaDesde,
                                   @VigenciaHasta,
                                   @ValidadoLocalmente,
                                   @UltimaValidacion,
                                   @Activa,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Every column except the owning company and the creation audit fields is rewritten from
        /// the entity, including Activa, so this method can also deactivate a credential.
        /// </summary>
        public async Task UpdateAsync(CredencialSat entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.CredencialesSat
                               SET
                                   RutaCer = @RutaCer,
                                   RutaKey = @RutaKey,
                                   PasswordKey = @PasswordKey,
                                   VigenciaDesde = @VigenciaDesde,
                                   VigenciaHasta = @VigenciaHasta,
                                   ValidadoLocalmente = @ValidadoLocalmente,
                                   UltimaValidacion = @UltimaValidacion,
                                   Activa = @Activa,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Considers only rows with Activa = 1 for the company, newest Id first. An inactive
        /// credential is never returned, and null means the company has no active credential.
        /// </summary>
        public async Task<CredencialSat?> GetActiveByEmpresaFiscalIdAsync(long empresaFiscalId,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   EmpresaFiscalId,
                                   RutaCer,
                                   RutaKey,
                                   PasswordKey,
                                   VigenciaDesde,
                                   VigenciaHasta,
                                   ValidadoLocalmente,
                                   UltimaValidacion,
                                   Activa,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.CredencialesSat
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND Activa = 1
                               ORDER BY Id DESC;
                               """;

            return await connection.QuerySingleOrDefaultAsync<CredencialSat>(
                new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId },
                    cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// The SQL Server repository for the incidence-type catalog in dbo.TiposIncidencia.
    /// </summary>
    private sealed class TipoIncidenciaRepository(SqlConnectionFactory connectionFactory) : ITipoIncidenciaRepository
    {
        public async Task<long> CreateAsync(TipoIncidencia entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.TiposIncidencia
                               (
                                   Clave,
                                   Nombre,
                                   Descripcion,
                                   Activo,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @Clave,
                                   @Nombre,
                                   @Descripcion,
                                   @Activo,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns only the active types, sorted by Nombre. An empty catalog yields an empty array.
        /// </summary>
        public async Task<IReadOnlyCollection<TipoIncidencia>> GetActiveAsync(
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   Id,
                                   Clave,
                                   Nombre,
                                   Descripcion,
                                   Activo,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.TiposIncidencia
                               WHERE Activo = 1
                               ORDER BY Nombre;
                               """;

            var rows = await connection.QueryAsync<TipoIncidencia>(
                new CommandDefinition(sql, cancellationToken: cancellationToken));
            return rows.ToArray();
        }

        /// <summary>
        /// Clave is compared exactly as given, with no trimming or case change applied in this
        /// method.
        /// </summary>
        public async Task<TipoIncidencia?> GetByClaveAsync(string clave, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   Clave,
                                   Nombre,
                                   Descripcion,
                                   Activo,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.TiposIncidencia
                               WHERE Clave = @Clave;
                               """;

            return await connection.QuerySingleOrDefaultAsync<TipoIncidencia>(
                new CommandDefinition(sql, new { Clave = clave }, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// The SQL Server repository for CFDI metadata rows, the per-document summaries that the
    /// period, range and reconciliation queries start from.
    /// </summary>
    private sealed class CfdiMetadataRepository(SqlConnectionFactory connectionFactory) : ICfdiMetadataRepository
    {
        /// <summary>
        /// The column list must stay in step with CreateManyAsync, which repeats the same INSERT
        /// without returning the identity.
        /// </summary>
        public async Task<long> CreateAsync(CfdiMetadata entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiMetadata
                               (
                                   EmpresaFiscalId,
                                   UUID,
                                   TipoConsulta,
                                   TipoDocumento,
                                   RFCEmisor,
                                   NombreEmisor,
                                   RFCReceptor,
                                   NombreReceptor,
                                   FechaEmision,
                                   FechaCertificacion,
                                   PacCertifico,
                                   Total,
                                   EfectoComprobante,
                                   EstatusComprobante,
                                   FechaCancelacion,
                                   Ejercicio,
                                   Mes,
                                   OrigenDescarga,
                                   FechaImportacion,
                                   ArchivoFuente,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @UUID,
                                   @TipoConsulta,
                                   @TipoDocumento,
                                   @RFCEmisor,
                                   @NombreEmisor,
                                   @RFCReceptor,
                                   @NombreReceptor,
                                   @FechaEmision,
                                   @FechaCertificacion,
                                   @PacCertifico,
                                   @Total,
                                   @EfectoComprobante,
                                   @EstatusComprobante,
                                   @FechaCancelacion,
                                   @Ejercicio,
                                   @Mes,
                                   @OrigenDescarga,
                                   @FechaImportacion,
                                   @ArchivoFuente,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// UUID, TipoConsulta and EmpresaFiscalId are not updated, so the fields that identify a
        /// metadata row stay as they were first inserted.
        /// </summary>
        public async Task UpdateAsync(CfdiMetadata entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.CfdiMetadata
                               SET
                                   TipoDocumento = @TipoDocumento,
                                   RFCEmisor = @RFCEmisor,
                                   NombreEmisor = @NombreEmisor,
                                   RFCReceptor = @RFCReceptor,
                                   NombreReceptor = @NombreReceptor,
                                   FechaEmision = @FechaEmision,
                                   FechaCertificacion = @FechaCertificacion,
                                   PacCertifico = @PacCertifico,
                                   Total = @Total,
                                   EfectoComprobante = @EfectoComprobante,
                                   EstatusComprobante = @EstatusComprobante,
                                   FechaCancelacion = @FechaCancelacion,
                                   Ejercicio = @Ejercicio,
                                   Mes = @Mes,
                                   OrigenDescarga = @OrigenDescarga,
                                   FechaImportacion = @FechaImportacion,
                                   ArchivoFuente = @ArchivoFuente,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Passing an IEnumerable as the parameter makes Dapper run the INSERT once per item and
        /// return the sum of affected rows, so 500 items give 500 when all succeed. No transaction
        /// is opened here, so when one insert fails the rows inserted before it remain. Generated
        /// Ids are not returned.
        /// </summary>
        public async Task<int> CreateManyAsync(IEnumerable<CfdiMetadata> items,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiMetadata
                               (
                                   EmpresaFiscalId,
                                   UUID,
                                   TipoConsulta,
                                   TipoDocumento,
                                   RFCEmisor,
                                   NombreEmisor,
                                   RFCReceptor,
                                   NombreReceptor,
                                   FechaEmision,
                                   FechaCertificacion,
                                   PacCertifico,
                                   Total,
                                   EfectoComprobante,
                                   EstatusComprobante,
                                   FechaCancelacion,
                                   Ejercicio,
                                   Mes,
                                   OrigenDescarga,
                                   FechaImportacion,
                                   ArchivoFuente,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @UUID,
                                   @TipoConsulta,
                                   @TipoDocumento,
                                   @RFCEmisor,
                                   @NombreEmisor,
                                   @RFCReceptor,
                                   @NombreReceptor,
                                   @FechaEmision,
                                   @FechaCertificacion,
                                   @PacCertifico,
                                   @Total,
                                   @EfectoComprobante,
                                   @EstatusComprobante,
                                   @FechaCancelacion,
                                   @Ejercicio,
                                   @Mes,
                                   @OrigenDescarga,
                                   @FechaImportacion,
                                   @ArchivoFuente,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );
                               """;

            return await connection.ExecuteAsync(new CommandDefinition(sql, items, cancellationToken: cancellationToken));
        }

        public async Task<CfdiMetadata?> GetByUuidAsync(long empresaFiscalId, string uuid,
            CfdiSourceType tipoConsulta, CancellationToken cancellationToken = default,
            CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   EmpresaFiscalId,
                                   UUID,
                                   TipoConsulta,
                                   TipoDocumento,
                                   RFCEmisor,
                                   NombreEmisor,
                                   RFCReceptor,
                                   NombreReceptor,
                                   FechaEmision,
                                   FechaCertificacion,
                                   PacCertifico,
                                   Total,
                                   EfectoComprobante,
                                   EstatusComprobante,
                                   FechaCancelacion,
                                   Ejercicio,
                                   Mes,
                                   OrigenDescarga,
                                   FechaImportacion,
                                   ArchivoFuente,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.CfdiMetadata
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND UUID = @UUID
                                 AND TipoConsulta = @TipoConsulta
                                 AND (@TipoDocumento IS NULL OR TipoDocumento = @TipoDocumento);
                               """;

            return await connection.QuerySingleOrDefaultAsync<CfdiMetadata>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        EmpresaFiscalId = empresaFiscalId,
                        UUID = uuid,
                        TipoConsulta = tipoConsulta,
                        TipoDocumento = tipoDocumento
                    },
                    cancellationToken: cancellationToken));
        }

        public async Task<IReadOnlyCollection<CfdiMetadata>> GetByUuidsAsync(long empresaFiscalId,
            IEnumerable<string> uuids, CfdiSourceType tipoConsulta, CancellationToken cancellationToken = default,
            CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
        {
            var uuidList = uuids
                .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                .Select(uuid => uuid.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // When no usable UUID remains, an empty collection is returned without creating a
            // connection.
            if (uuidList.Length == 0)
            {
                return [];
            }

            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   Id,
                                   EmpresaFiscalId,
                                   UUID,
                                   TipoConsulta,
                                   TipoDocumento,
                                   RFCEmisor,
                                   NombreEmisor,
                                   RFCReceptor,
                                   NombreReceptor,
                                   FechaEmision,
                                   FechaCertificacion,
                                   PacCertifico,
                                   Total,
                                   EfectoComprobante,
                                   EstatusComprobante,
                                   FechaCancelacion,
                                   Ejercicio,
                                   Mes,
                                   OrigenDescarga,
                                   FechaImportacion,
                                   ArchivoFuente,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.CfdiMetadata
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND UUID IN @Uuids
                                 AND TipoConsulta = @TipoConsulta
                                 AND (@TipoDocumento IS NULL OR TipoDocumento = @TipoDocumento);
                               """;

            var rows = await connection.QueryAsync<CfdiMetadata>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        EmpresaFiscalId = empresaFiscalId,
                        Uuids = uuidList,
                        TipoConsulta = tipoConsulta,
                        TipoDocumento = tipoDocumento
                    },
                    cancellationToken: cancellationToken));

            return rows.ToArray();
        }

        public async Task<CfdiMetadata?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1)
                                   Id,
                                   EmpresaFiscalId,
                                   UUID,
                                   TipoConsulta,
                                   TipoDocumento,
                                   RFCEmisor,
                                   NombreEmisor,
                                   RFCReceptor,
                                   NombreReceptor,
                                   FechaEmision,
                                   FechaCertificacion,
                                   PacCertifico,
                                   Total,
                                   EfectoComprobante,
                                   EstatusComprobante,
                                   FechaCancelacion,
                                   Ejercicio,
                                   Mes,
                                   OrigenDescarga,
                                   FechaImportacion,
                                   ArchivoFuente,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.CfdiMetadata
                               WHERE Id = @Id;
                               """;

            return await connection.QuerySingleOrDefaultAsync<CfdiMetadata>(
                new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Forwards to GetByPeriodAsync without a tipoDocumento argument, so it always applies the
        /// default Cfdi document-type filter.
        /// </summary>
        public Task<IReadOnlyCollection<CfdiMetadata>> GetByPeriod(long empresaFiscalId, int ejercicio, int mes,
            CfdiSourceType tipoConsulta, CancellationToken cancellationToken = default) =>
            GetByPeriodAsync(empresaFiscalId, ejercicio, mes, tipoConsulta, cancellationToken);

        /// <summary>
        /// The period filter honours reclassification. The LEFT JOIN supplies EjercicioAplicacion
        /// and MesAplicacion when a reclassification exists, and COALESCE falls back to the
        /// metadata's own Ejercicio and Mes otherwise. A row from month 12 of year Y that was
        /// reclassified to month 1 of year Y+1 appears only for Y+1, month 1. mes = 0 returns the
        /// whole year, and results are newest emission first.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiMetadata>> GetByPeriodAsync(long empresaFiscalId, int ejercicio,
            int mes, CfdiSourceType tipoConsulta, CancellationToken cancellationToken = default,
            CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   m.Id,
                                   m.EmpresaFiscalId,
                                   m.UUID,
                                   m.TipoConsulta,
                                   m.TipoDocumento,
                                   m.RFCEmisor,
                                   m.NombreEmisor,
                                   m.RFCReceptor,
                                   m.NombreReceptor,
                                   m.FechaEmision,
                                   m.FechaCertificacion,
                                   m.PacCertifico,
                                   m.Total,
                                   m.EfectoComprobante,
                                   m.EstatusComprobante,
                                   m.FechaCancelacion,
                                   m.Ejercicio,
                                   m.Mes,
                                   m.OrigenDescarga,
                                   m.FechaImportacion,
                                   m.ArchivoFuente,
                                   m.CreatedAt,
                                   m.CreatedBy,
                                   m.UpdatedAt,
                                   m.UpdatedBy
                               FROM dbo.CfdiMetadata m
                               LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                               WHERE m.EmpresaFiscalId = @EmpresaFiscalId
                                 AND COALESCE(rc.EjercicioAplicacion, m.Ejercicio) = @Ejercicio
                                 AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, m.Mes) = @Mes)
                                 AND m.TipoConsulta = @TipoConsulta
                                 AND (@TipoDocumento IS NULL OR m.TipoDocumento = @TipoDocumento)
                               ORDER BY m.FechaEmision DESC;
                               """;

            var rows = await connection.QueryAsync<CfdiMetadata>(
                new CommandDefinition(sql, new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Mes = mes,
                    TipoConsulta = tipoConsulta,
                    TipoDocumento = tipoDocumento
                }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }

        /// <summary>
        /// Both end days are included. FechaInicial is cut to midnight, and the upper bound is
        /// midnight of the day after fechaFinal, compared with &lt;. A final day D given as D at
        /// 15:30 becomes D+1 at 00:00, so documents issued late on D still match.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiMetadata>> GetByRangeAsync(long empresaFiscalId,
            DateTime fechaInicial, DateTime fechaFinal, CfdiSourceType tipoConsulta, string? rfcFiltro,
            CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   Id,
                                   EmpresaFiscalId,
                                   UUID,
                                   TipoConsulta,
                                   TipoDocumento,
                                   RFCEmisor,
                                   NombreEmisor,
                                   RFCReceptor,
                                   NombreReceptor,
                                   FechaEmision,
                                   FechaCertificacion,
                                   PacCertifico,
                                   Total,
                                   EfectoComprobante,
                                   EstatusComprobante,
                                   FechaCancelacion,
                                   Ejercicio,
                                   Mes,
                                   OrigenDescarga,
                                   FechaImportacion,
                                   ArchivoFuente,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               FROM dbo.CfdiMetadata
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND FechaEmision >= @FechaInicial
                                 AND FechaEmision < @FechaFinalExclusiva
                                 AND TipoConsulta = @TipoConsulta
                                 AND (@TipoDocumento IS NULL OR TipoDocumento = @TipoDocumento)
                                 AND (
                                        @RfcFiltro IS NULL
                                        OR RFCEmisor = @RfcFiltro
                                        OR RFCReceptor = @RfcFiltro
                                     )
                               ORDER BY FechaEmision DESC;
                               """;

            // A blank RFC filter becomes NULL, which switches the RFC condition off. Otherwise the
            // trimmed, upper-cased RFC must equal either the issuer or the receiver.
            var rows = await connection.QueryAsync<CfdiMetadata>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        EmpresaFiscalId = empresaFiscalId,
                        FechaInicial = fechaInicial.Date,
                        FechaFinalExclusiva = fechaFinal.Date.AddDays(1),
                        TipoConsulta = tipoConsulta,
                        TipoDocumento = tipoDocumento,
                        RfcFiltro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant()
                    },
                    cancellationToken: cancellationToken));
            return rows.ToArray();
        }
    }

    /// <summary>
    /// The SQL Server repository for dbo.CfdiReclasificacionContable. That table assigns a CFDI to
    /// an applied year and month that differ from the ones it was issued in.
    /// </summary>
    private sealed class CfdiReclasificacionContableRepository(SqlConnectionFactory connectionFactory)
        : ICfdiReclasificacionContableRepository
    {
        /// <summary>
        /// Lists candidates by their original Ejercicio and Mes, not by the applied ones. A row
        /// already moved elsewhere therefore still appears in its source period, with its current
        /// EjercicioAplicacion and MesAplicacion shown beside it. OUTER APPLY takes the description
        /// of the lowest-Id concept of the linked XML, or an empty string when there is no XML or
        /// concept. A null tipoConsulta includes every query type, and mes = 0 covers the whole
        /// year.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiReclasificacionItemDto>> GetCandidatesAsync(
            long empresaFiscalId,
            int ejercicio,
            int mes,
            CfdiSourceType? tipoConsulta,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   m.Id AS CfdiMetadataId,
                                   m.UUID,
                                   m.TipoConsulta,
                                   m.FechaEmision,
                                   m.RFCEmisor,
                                   m.NombreEmisor,
                                   m.RFCReceptor,
                                   m.NombreReceptor,
                                   ISNULL(concepto.Descripcion, '') AS DescripcionPrincipal,
                                   m.Total,
                                   m.Ejercicio AS EjercicioOriginal,
                                   m.Mes AS MesOriginal,
                                   rc.EjercicioAplicacion,
                                   rc.MesAplicacion,
                                   rc.Motivo AS MotivoReclasificacion
                               FROM dbo.CfdiMetadata m
                               LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                               OUTER APPLY
                               (
                                   SELECT TOP (1) c.Descripcion
                                   FROM dbo.CfdiXml x
                                   INNER JOIN dbo.CfdiConceptos c ON c.CfdiXmlId = x.Id
                                   WHERE x.CfdiMetadataId = m.Id
                                   ORDER BY c.Id
                               ) concepto
                               WHERE m.EmpresaFiscalId = @EmpresaFiscalId
                                 AND m.Ejercicio = @Ejercicio
                                 AND (@Mes = 0 OR m.Mes = @Mes)
                                 AND (@TipoConsulta IS NULL OR m.TipoConsulta = @TipoConsulta)
                               ORDER BY m.FechaEmision DESC, m.UUID;
                               """;

            var rows = await connection.QueryAsync<CfdiReclasificacionItemDto>(
                new CommandDefinition(sql, new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Mes = mes,
                    TipoConsulta = tipoConsulta
                }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }

        /// <summary>
        /// A MERGE keyed on CfdiMetadataId alone. An existing reclassification for that metadata
        /// row is overwritten, including EmpresaFiscalId and UUID, while CreatedAt and CreatedBy
        /// are kept; otherwise a new row is inserted. Two calls for the same CFDI therefore leave
        /// one row that holds the second call's values.
        /// </summary>
        public async Task UpsertAsync(CfdiReclasificacionContable entity,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               MERGE dbo.CfdiReclasificacionContable AS target
                               USING (SELECT @CfdiMetadataId AS CfdiMetadataId) AS source
                               ON target.CfdiMetadataId = source.CfdiMetadataId
                               WHEN MATCHED THEN
                                   UPDATE SET
                                       EmpresaFiscalId = @EmpresaFiscalId,
                                       UUID = @UUID,
                                       EjercicioAplicacion = @EjercicioAplicacion,
                                       MesAplicacion = @MesAplicacion,
                                       Motivo = @Motivo,
                                       UpdatedAt = @UpdatedAt,
                                       UpdatedBy = @UpdatedBy
                               WHEN NOT MATCHED THEN
                                   INSERT (EmpresaFiscalId, CfdiMetadataId, UUID, EjercicioAplicacion, MesAplicacion, Motivo, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
                                   VALUES (@EmpresaFiscalId, @CfdiMetadataId, @UUID, @EjercicioAplicacion, @MesAplicacion, @Motivo, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity,
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Removing the row returns the CFDI to its original period in every query that applies
        /// COALESCE over this table. Both the company and the metadata Id must match, and a
        /// mismatch deletes nothing without raising an error.
        /// </summary>
        public async Task DeleteAsync(long empresaFiscalId, long cfdiMetadataId,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               DELETE FROM dbo.CfdiReclasificacionContable
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND CfdiMetadataId = @CfdiMetadataId;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                CfdiMetadataId = cfdiMetadataId
            }, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// An insert-only repository for the SAT log, in which each entry may point to a download
    /// request through SolicitudDescargaId.
    /// </summary>
    private sealed class BitacoraSatRepository(SqlConnectionFactory connectionFactory) : IBitacoraSatRepository
    {
        /// <summary>
        /// Records the module, process, result, message and start and end times of one SAT
        /// operation, and returns the new Id.
        /// </summary>
        public async Task<long> CreateAsync(BitacoraSat entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.BitacoraSat
                               (
                                   SolicitudDescargaId,
                                   Modulo,
                                   Proceso,
                                   Resultado,
                                   Mensaje,
                                   FechaInicio,
                                   FechaFin,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @SolicitudDescargaId,
                                   @Modulo,
                                   @Proceso,
                                   @Resultado,
                                   @Mensaje,
                                   @FechaInicio,
                                   @FechaFin,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// The SQL Server repository for SAT download requests: the criteria sent, the identifier SAT
    /// returned and the request's current status.
    /// </summary>
    private sealed class SolicitudDescargaRepository(SqlConnectionFactory connectionFactory)
        : ISolicitudDescargaRepository
    {
        /// <summary>
        /// Stores the request criteria together with the initial status, and returns the local Id
        /// used later to attach packages and log entries.
        /// </summary>
        public async Task<long> CreateAsync(SolicitudDescarga entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.SolicitudesDescarga
                               (
                                   EmpresaFiscalId,
                                   TipoSolicitud,
                                   TipoConsulta,
                                   IncluyeRetenciones,
                                   FechaInicial,
                                   FechaFinal,
                                   RfcFiltro,
                                   SolicitudSatId,
                                   EstatusSolicitud,
                                   FechaSolicitud,
                                   FechaActualizacion,
                                   MensajeSat,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @TipoSolicitud,
                                   @TipoConsulta,
                                   @IncluyeRetenciones,
                                   @FechaInicial,
                                   @FechaFinal,
                                   @RfcFiltro,
                                   @SolicitudSatId,
                                   @EstatusSolicitud,
                                   @FechaSolicitud,
                                   @FechaActualizacion,
                                   @MensajeSat,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Changes only the SAT identifier, status, update time, SAT message and audit columns. The
        /// request's criteria stay exactly as created.
        /// </summary>
        public async Task UpdateAsync(SolicitudDescarga entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.SolicitudesDescarga
                               SET
                                   SolicitudSatId = @SolicitudSatId,
                                   EstatusSolicitud = @EstatusSolicitud,
                                   FechaActualizacion = @FechaActualizacion,
                                   MensajeSat = @MensajeSat,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// SELECT * is mapped to SolicitudDescarga by column name. Dapper ignores columns that have
        /// no matching property, and properties with no column keep their default values.
        /// </summary>
        public async Task<SolicitudDescarga?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "SELECT TOP (1) * FROM dbo.SolicitudesDescarga WHERE Id = @Id;";
            return await connection.QuerySingleOrDefaultAsync<SolicitudDescarga>(
                new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Finds the newest request with exactly the same criteria. Dates are cut to their date
        /// part and compared for equality, so the stored dates must also be at midnight to match.
        /// ISNULL on both sides makes a stored NULL filter equal to a blank or null rfcFiltro, and
        /// a non-blank filter is trimmed and upper-cased first.
        /// </summary>
        public async Task<SolicitudDescarga?> GetLatestByCriteriaAsync(long empresaFiscalId,
            SatRequestType tipoSolicitud,
            CfdiSourceType tipoConsulta, DateTime fechaInicial, DateTime fechaFinal, string? rfcFiltro,
            CancellationToken cancellationToken = default, bool incluyeRetenciones = false)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1) *
                               FROM dbo.SolicitudesDescarga
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND TipoSolicitud = @TipoSolicitud
                                 AND TipoConsulta = @TipoConsulta
                                 AND IncluyeRetenciones = @IncluyeRetenciones
                                 AND FechaInicial = @FechaInicial
                                 AND FechaFinal = @FechaFinal
                                 AND ISNULL(RfcFiltro, '') = ISNULL(@RfcFiltro, '')
                               ORDER BY Id DESC;
                               """;

            return await connection.QuerySingleOrDefaultAsync<SolicitudDescarga>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        EmpresaFiscalId = empresaFiscalId,
                        TipoSolicitud = tipoSolicitud,
                        TipoConsulta = tipoConsulta,
                        IncluyeRetenciones = incluyeRetenciones,
                        FechaInicial = fechaInicial.Date,
                        FechaFinal = fechaFinal.Date,
                        RfcFiltro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant()
                    },
                    cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns requests whose whole range lies inside the given window. A request covering days
        /// 5 to 10 matches a window of days 1 to 31, but one covering days 25 to 40 does not. The
        /// newest request comes first.
        /// </summary>
        public async Task<IReadOnlyCollection<SolicitudDescarga>> GetByPeriodAsync(long empresaFiscalId,
            DateTime fechaInicial, DateTime fechaFinal, SatRequestType tipoSolicitud,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT *
                               FROM dbo.SolicitudesDescarga
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND TipoSolicitud = @TipoSolicitud
                                 AND FechaInicial >= @FechaInicial
                                 AND FechaFinal <= @FechaFinal
                               ORDER BY FechaSolicitud DESC;
                               """;

            var rows = await connection.QueryAsync<SolicitudDescarga>(
                new CommandDefinition(sql, new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    FechaInicial = fechaInicial.Date,
                    FechaFinal = fechaFinal.Date,
                    TipoSolicitud = tipoSolicitud
                }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }
    }

    /// <summary>
    /// The SQL Server repository for the ZIP packages that belong to a download request.
    /// </summary>
    private sealed class PaqueteDescargaRepository(SqlConnectionFactory connectionFactory) : IPaqueteDescargaRepository
    {
        public async Task<long> CreateAsync(PaqueteDescarga entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.PaquetesDescarga
                               (
                                   SolicitudDescargaId,
                                   IdentificadorPaquete,
                                   EstatusPaquete,
                                   RutaZip,
                                   RutaDescompresion,
                                   TotalArchivosXml,
                                   FechaDescarga,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @SolicitudDescargaId,
                                   @IdentificadorPaquete,
                                   @EstatusPaquete,
                                   @RutaZip,
                                   @RutaDescompresion,
                                   @TotalArchivosXml,
                                   @FechaDescarga,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Updates the package status, file locations, XML count and download time as the package
        /// moves from listed to downloaded and unpacked.
        /// </summary>
        public async Task UpdateAsync(PaqueteDescarga entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.PaquetesDescarga
                               SET
                                   EstatusPaquete = @EstatusPaquete,
                                   RutaZip = @RutaZip,
                                   RutaDescompresion = @RutaDescompresion,
                                   TotalArchivosXml = @TotalArchivosXml,
                                   FechaDescarga = @FechaDescarga,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns all packages of one request, newest Id first. An unknown request yields an empty
        /// array.
        /// </summary>
        public async Task<IReadOnlyCollection<PaqueteDescarga>> GetBySolicitudIdAsync(long solicitudDescargaId,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql =
                "SELECT * FROM dbo.PaquetesDescarga WHERE SolicitudDescargaId = @SolicitudDescargaId ORDER BY Id DESC;";
            var rows = await connection.QueryAsync<PaqueteDescarga>(new CommandDefinition(sql,
                new { SolicitudDescargaId = solicitudDescargaId }, cancellationToken: cancellationToken));
            return rows.ToArray();
        }
    }

    /// <summary>
    /// The SQL Server repository for parsed XML headers in dbo.CfdiXml. Its child rows live in the
    /// concept, tax, related, complement and part tables.
    /// </summary>
    private sealed class CfdiXmlRepository(SqlConnectionFactory connectionFactory) : ICfdiXmlRepository
    {
        /// <summary>
        /// CfdiMetadataId links the XML to its metadata row, and the period, range and dashboard
        /// queries join on that link.
        /// </summary>
        public async Task<long> CreateAsync(CfdiXml entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiXml
                               (
                                   EmpresaFiscalId,
                                   CfdiMetadataId,
                                   UUID,
                                   RutaXml,
                                   VersionCfdi,
                                   Serie,
                                   Folio,
                                   FechaEmision,
                                   Subtotal,
                                   Descuento,
                                   Total,
                                   Moneda,
                                   TipoCambio,
                                   TipoComprobante,
                                   MetodoPago,
                                   FormaPago,
                                   LugarExpedicion,
                                   Exportacion,
                                   EstadoCfdi,
                                   XmlValido,
                                   Procesado,
                                   FechaProcesamiento,
                                   MensajeError,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @CfdiMetadataId,
                                   @UUID,
                                   @RutaXml,
                                   @VersionCfdi,
                                   @Serie,
                                   @Folio,
                                   @FechaEmision,
                                   @Subtotal,
                                   @Descuento,
                                   @Total,
                                   @Moneda,
                                   @TipoCambio,
                                   @TipoComprobante,
                                   @MetodoPago,
                                   @FormaPago,
                                   @LugarExpedicion,
                                   @Exportacion,
                                   @EstadoCfdi,
                                   @XmlValido,
                                   @Procesado,
                                   @FechaProcesamiento,
                                   @MensajeError,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// EmpresaFiscalId, CfdiMetadataId and UUID are not in the SET list. Processing can rewrite
        /// every parsed field and the Procesado flag, but not the identity of the row.
        /// </summary>
        public async Task UpdateAsync(CfdiXml entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.CfdiXml
                               SET
                                   RutaXml = @RutaXml,
                                   VersionCfdi = @VersionCfdi,
                                   Serie = @Serie,
                                   Folio = @Folio,
                                   FechaEmision = @FechaEmision,
                                   Subtotal = @Subtotal,
                                   Descuento = @Descuento,
                                   Total = @Total,
                                   Moneda = @Moneda,
                                   TipoCambio = @TipoCambio,
                                   TipoComprobante = @TipoComprobante,
                                   MetodoPago = @MetodoPago,
                                   FormaPago = @FormaPago,
                                   LugarExpedicion = @LugarExpedicion,
                                   Exportacion = @Exportacion,
                                   EstadoCfdi = @EstadoCfdi,
                                   XmlValido = @XmlValido,
                                   Procesado = @Procesado,
                                   FechaProcesamiento = @FechaProcesamiento,
                                   MensajeError = @MensajeError,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Matches on UUID alone across all companies, and TOP (1) limits the result to one row.
        /// The UUID is compared as passed.
        /// </summary>
        public async Task<CfdiXml?> GetByUuidAsync(string uuid, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "SELECT TOP (1) * FROM dbo.CfdiXml WHERE UUID = @UUID;";
            return await connection.QuerySingleOrDefaultAsync<CfdiXml>(
                new CommandDefinition(sql, new { UUID = uuid }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns unprocessed XML (Procesado = 0), oldest emission first. The LEFT JOIN keeps XML
        /// rows that have no metadata; those match only when tipoDocumento is null, or when
        /// Retencion is requested and the XML's TipoComprobante is R in any case. A null
        /// tipoDocumento returns every unprocessed row.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiXml>> GetPendingProcessingAsync(
            CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT x.*
                               FROM dbo.CfdiXml x
                               LEFT JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                               WHERE x.Procesado = 0
                                 AND (
                                       @TipoDocumento IS NULL
                                       OR m.TipoDocumento = @TipoDocumento
                                       OR (@TipoDocumento = @Retencion AND UPPER(ISNULL(x.TipoComprobante, '')) = 'R')
                                     )
                               ORDER BY x.FechaEmision;
                               """;

            var rows = await connection.QueryAsync<CfdiXml>(new CommandDefinition(
                sql,
                new
                {
                    TipoDocumento = tipoDocumento,
                    Retencion = CfdiDocumentType.Retencion
                },
                cancellationToken: cancellationToken));
            return rows.ToArray();
        }

        /// <summary>
        /// Here the fallback period comes from YEAR and MONTH of the XML's own FechaEmision, not
        /// from the metadata columns, and a reclassification still overrides it. The retention rule
        /// is the same as in GetPendingProcessingAsync, and mes = 0 returns the whole year.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiXml>> GetByPeriodAsync(long empresaFiscalId, int ejercicio, int mes,
            CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT x.*
                               FROM dbo.CfdiXml x
                               LEFT JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                               LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = x.CfdiMetadataId
                               WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                 AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                 AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) = @Mes)
                                 AND (
                                       @TipoDocumento IS NULL
                                       OR m.TipoDocumento = @TipoDocumento
                                       OR (@TipoDocumento = @Retencion AND UPPER(ISNULL(x.TipoComprobante, '')) = 'R')
                                     )
                               ORDER BY x.FechaEmision DESC;
                               """;

            var rows = await connection.QueryAsync<CfdiXml>(new CommandDefinition(
                sql,
                new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Mes = mes,
                    TipoDocumento = tipoDocumento,
                    Retencion = CfdiDocumentType.Retencion
                },
                cancellationToken: cancellationToken));
            return rows.ToArray();
        }

        /// <summary>
        /// The INNER JOIN excludes XML that has no metadata row. Dates, query type and RFC are
        /// checked on the metadata row, with the same inclusive last day as the metadata range
        /// query.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiXml>> GetByRangeAsync(long empresaFiscalId, DateTime fechaInicial,
            DateTime fechaFinal, CfdiSourceType tipoConsulta, string? rfcFiltro,
            CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT x.*
                               FROM dbo.CfdiXml x
                               INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                               WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                 AND m.FechaEmision >= @FechaInicial
                                 AND m.FechaEmision < @FechaFinalExclusiva
                                 AND m.TipoConsulta = @TipoConsulta
                                 AND (
                                       @RfcFiltro IS NULL
                                       OR m.RFCEmisor = @RfcFiltro
                                       OR m.RFCReceptor = @RfcFiltro
                                     )
                                 AND (@TipoDocumento IS NULL OR m.TipoDocumento = @TipoDocumento)
                               ORDER BY x.FechaEmision DESC;
                               """;

            var rows = await connection.QueryAsync<CfdiXml>(new CommandDefinition(
                sql,
                new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    FechaInicial = fechaInicial.Date,
                    FechaFinalExclusiva = fechaFinal.Date.AddDays(1),
                    TipoConsulta = tipoConsulta,
                    RfcFiltro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant(),
                    TipoDocumento = tipoDocumento
                },
                cancellationToken: cancellationToken));
            return rows.ToArray();
        }
    }

    /// <summary>
    /// The SQL Server repository for concept lines of an XML, plus the expense-grouping reports
    /// built from them.
    /// </summary>
    private sealed class CfdiConceptoRepository(SqlConnectionFactory connectionFactory) : ICfdiConceptoRepository
    {
        /// <summary>
        /// Each concept row belongs to one XML through CfdiXmlId. Tax rows may point back to the
        /// concept through the CfdiConceptoId it returns.
        /// </summary>
        public async Task<long> CreateAsync(CfdiConcepto entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiConceptos
                               (
                                   CfdiXmlId,
                                   ClaveProdServ,
                                   NoIdentificacion,
                                   Cantidad,
                                   ClaveUnidad,
                                   Unidad,
                                   Descripcion,
                                   ValorUnitario,
                                   Importe,
                                   Descuento,
                                   ObjetoImpuesto
                               )
                               VALUES
                               (
                                   @CfdiXmlId,
                                   @ClaveProdServ,
                                   @NoIdentificacion,
                                   @Cantidad,
                                   @ClaveUnidad,
                                   @Unidad,
                                   @Descripcion,
                                   @ValorUnitario,
                                   @Importe,
                                   @Descuento,
                                   @ObjetoImpuesto
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Deletes every concept of one XML. Together with the matching DeleteByCfdiXmlIdAsync
        /// methods of the tax, related, complement and part repositories, it clears an XML's child
        /// rows so they can be written again.
        /// </summary>
        public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "DELETE FROM dbo.CfdiConceptos WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId },
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Groups received concepts for a period by the first six characters of the trimmed
        /// ClaveProdServ, so 43211503 falls into group 432115; a null or shorter key falls into
        /// SIN-CLAVE. Each group's Total sums Importe minus Descuento with a null discount counted
        /// as zero, so 1000 with a 50 discount adds 950. Type N vouchers are excluded,
        /// reclassification decides the period, and the largest totals come first.
        /// </summary>
        public async Task<IReadOnlyCollection<ExpenseProductGroupDto>> GetExpenseGroupsByPeriodAsync(
            long empresaFiscalId,
            int ejercicio,
            int mes,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   CASE
                                       WHEN c.ClaveProdServ IS NULL OR LEN(LTRIM(RTRIM(c.ClaveProdServ))) < 6 THEN 'SIN-CLAVE'
                                       ELSE LEFT(LTRIM(RTRIM(c.ClaveProdServ)), 6)
                                   END AS AgrupadorCodigo,
                                   CASE
                                       WHEN c.ClaveProdServ IS NULL OR LEN(LTRIM(RTRIM(c.ClaveProdServ))) < 6 THEN 'Conceptos sin clave SAT'
                                       ELSE CONCAT('Agrupador SAT ', LEFT(LTRIM(RTRIM(c.ClaveProdServ)), 6))
                                   END AS AgrupadorDescripcion,
                                   SUM(c.Importe - ISNULL(c.Descuento, 0)) AS Total,
                                   COUNT(*) AS ConteoConceptos
                               FROM dbo.CfdiConceptos c
                               INNER JOIN dbo.CfdiXml x ON x.Id = c.CfdiXmlId
                               INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                               LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                               WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                 AND m.TipoConsulta = @TipoConsulta
                                 AND COALESCE(rc.EjercicioAplicacion, m.Ejercicio) = @Ejercicio
                                 AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, m.Mes) = @Mes)
                                 AND UPPER(ISNULL(x.TipoComprobante, '')) <> 'N'
                               GROUP BY
                                   CASE
                                       WHEN c.ClaveProdServ IS NULL OR LEN(LTRIM(RTRIM(c.ClaveProdServ))) < 6 THEN 'SIN-CLAVE'
                                       ELSE LEFT(LTRIM(RTRIM(c.ClaveProdServ)), 6)
                                   END
                               ORDER BY Total DESC, AgrupadorCodigo;
                               """;

            // TipoConsulta is fixed to Recibido, so only received CFDI are grouped, whatever the
            // caller passes.
            var rows = await connection.QueryAsync<ExpenseProductGroupDto>(
                new CommandDefinition(sql, new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Mes = mes,
                    TipoConsulta = CfdiSourceType.Recibido
                }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }

        /// <summary>
        /// Returns the concept lines behind one group from GetExpenseGroupsByPeriodAsync, using the
        /// same filters and grouping rule, newest emission first. SIN-CLAVE matches concepts whose
        /// key is null or shorter than six characters, and any other code matches by the
        /// six-character prefix of the trimmed key.
        /// </summary>
        public async Task<IReadOnlyCollection<ExpenseProductGroupDetailDto>> GetExpenseGroupDetailsByPeriodAsync(
            long empresaFiscalId,
            int ejercicio,
            int mes,
            string agrupadorCodigo,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   CASE
                                       WHEN c.ClaveProdServ IS NULL OR LEN(LTRIM(RTRIM(c.ClaveProdServ))) < 6 THEN 'SIN-CLAVE'
                                       ELSE LEFT(LTRIM(RTRIM(c.ClaveProdServ)), 6)
                                   END AS AgrupadorCodigo,
                                   ISNULL(c.ClaveProdServ, '') AS ClaveProdServ,
                                   ISNULL(c.Descripcion, '') AS DescripcionConcepto,
                                   ISNULL(m.UUID, '') AS UUID,
                                   m.FechaEmision AS FechaEmision,
                                   ISNULL(m.RFCEmisor, '') AS RFCEmisor,
                                   ISNULL(m.RFCReceptor, '') AS RFCReceptor,
                                   (c.Importe - ISNULL(c.Descuento, 0)) AS Importe
                               FROM dbo.CfdiConceptos c
                               INNER JOIN dbo.CfdiXml x ON x.Id = c.CfdiXmlId
                               INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                               LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                               WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                 AND m.TipoConsulta = @TipoConsulta
                                 AND COALESCE(rc.EjercicioAplicacion, m.Ejercicio) = @Ejercicio
                                 AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, m.Mes) = @Mes)
                                 AND UPPER(ISNULL(x.TipoComprobante, '')) <> 'N'
                                 AND (
                                        (@AgrupadorCodigo = 'SIN-CLAVE' AND (c.ClaveProdServ IS NULL OR LEN(LTRIM(RTRIM(c.ClaveProdServ))) < 6))
                                        OR LEFT(LTRIM(RTRIM(ISNULL(c.ClaveProdServ, ''))), 6) = @AgrupadorCodigo
                                      )
                               ORDER BY m.FechaEmision DESC, c.Descripcion;
                               """;

            // A blank code is sent as SIN-CLAVE, and any other code is trimmed and upper-cased, so
            // ' 432115 ' is sent as 432115.
            var rows = await connection.QueryAsync<ExpenseProductGroupDetailDto>(
                new CommandDefinition(sql, new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Mes = mes,
                    TipoConsulta = CfdiSourceType.Recibido,
                    AgrupadorCodigo = string.IsNullOrWhiteSpace(agrupadorCodigo) ? "SIN-CLAVE" : agrupadorCodigo.Trim().ToUpperInvariant()
                }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }
    }

    /// <summary>
    /// The SQL Server repository for tax lines. A row with a CfdiConceptoId belongs to one concept,
    /// and a row without one belongs to the whole document.
    /// </summary>
    private sealed class CfdiImpuestoRepository(SqlConnectionFactory connectionFactory) : ICfdiImpuestoRepository
    {
        /// <summary>
        /// CfdiConceptoId may be null. The breakdown and dashboard queries below count only the
        /// rows where it is null.
        /// </summary>
        public async Task<long> CreateAsync(CfdiImpuesto entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiImpuestos
                               (
                                   CfdiXmlId,
                                   CfdiConceptoId,
                                   TipoImpuesto,
                                   Impuesto,
                                   TipoFactor,
                                   TasaOCuota,
                                   Base,
                                   Importe
                               )
                               VALUES
                               (
                                   @CfdiXmlId,
                                   @CfdiConceptoId,
                                   @TipoImpuesto,
                                   @Impuesto,
                                   @TipoFactor,
                                   @TasaOCuota,
                                   @Base,
                                   @Importe
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Deletes every tax line of one XML, both document-level and concept-level.
        /// </summary>
        public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "DELETE FROM dbo.CfdiImpuestos WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId },
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns one row per XML with document-level taxes summed by kind, and only tax rows with
        /// no CfdiConceptoId count. The column aliases show the codes: 002 feeds the IVA columns,
        /// 001 the ISR columns and 003 the IEPS column. TipoImpuesto is lower-cased and compared
        /// with traslado or retencion. The LEFT JOIN keeps XML with no taxes, and ISNULL turns
        /// their sums into zeros.
        /// </summary>
        public async Task<IReadOnlyCollection<CfdiTaxBreakdownDto>> GetBreakdownByPeriodAsync(
            long empresaFiscalId,
            int ejercicio,
            int mes,
            CfdiSourceType tipoConsulta,
            CancellationToken cancellationToken = default,
            CfdiDocumentType? tipoDocumento = null)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   x.UUID,
                                   x.Subtotal,
                                   ISNULL(SUM(CASE
                                       WHEN i.CfdiConceptoId IS NULL
                                        AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'traslado'
                                        AND i.Impuesto = '002'
                                       THEN i.Importe ELSE 0 END), 0) AS IvaTrasladado,
                                   ISNULL(SUM(CASE
                                       WHEN i.CfdiConceptoId IS NULL
                                        AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'retencion'
                                        AND i.Impuesto = '002'
                                       THEN i.Importe ELSE 0 END), 0) AS IvaRetenido,
                                   ISNULL(SUM(CASE
                                       WHEN i.CfdiConceptoId IS NULL
                                        AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'traslado'
                                        AND i.Impuesto = '001'
                                       THEN i.Importe ELSE 0 END), 0) AS IsrTrasladado,
                                   ISNULL(SUM(CASE
                                       WHEN i.CfdiConceptoId IS NULL
                                        AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'retencion'
                                        AND i.Impuesto = '001'
                                       THEN i.Importe ELSE 0 END), 0) AS IsrRetenido,
                                   ISNULL(SUM(CASE
                                       WHEN i.CfdiConceptoId IS NULL
                                        AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'traslado'
                                        AND i.Impuesto = '003'
                                       THEN i.Importe ELSE 0 END), 0) AS IepsTrasladado
                               FROM dbo.CfdiXml x
                               INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                               LEFT JOIN dbo.CfdiImpuestos i ON i.CfdiXmlId = x.Id
                               LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                               WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                 AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                 AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) = @Mes)
                                 AND m.TipoConsulta = @TipoConsulta
                                 AND (
                                       @TipoDocumento IS NULL
                                       OR m.TipoDocumento = @TipoDocumento
                                       OR (@TipoDocumento = @Retencion AND UPPER(ISNULL(x.TipoComprobante, '')) = 'R')
                                     )
                               GROUP BY x.UUID, x.Subtotal, x.FechaEmision
                               ORDER BY x.FechaEmision DESC;
                               """;

            var rows = await connection.QueryAsync<CfdiTaxBreakdownDto>(new CommandDefinition(
                sql,
                new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Mes = mes,
                    TipoConsulta = tipoConsulta,
                    TipoDocumento = tipoDocumento,
                    Retencion = CfdiDocumentType.Retencion
                },
                cancellationToken: cancellationToken));
            return rows.ToArray();
        }

        /// <summary>
        /// Computes dashboard totals over a set of months. Each of the seven figures is its own
        /// scalar subquery with the same filters: company, reclassified year, reclassified month in
        /// the normalized list, query type, XmlValido = 1, EstadoCfdi not starting with Cancel, and
        /// TipoComprobante other than N. Because the outer SELECT has no FROM, it returns exactly
        /// one row, and an empty period yields zeros through ISNULL.
        /// </summary>
        public async Task<DashboardFiscalTotalsDto> GetDashboardTotalsAsync(
            long empresaFiscalId,
            int ejercicio,
            int[] meses,
            CfdiSourceType tipoConsulta,
            CancellationToken cancellationToken = default)
        {
            // Months are cleaned before the query, so IN @Meses never receives an empty or
            // out-of-range list.
            var normalizedMonths = NormalizeMonths(meses);
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT
                                   ISNULL((
                                       SELECT SUM(x.Subtotal)
                                       FROM dbo.CfdiXml x
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                   ), 0) AS Subtotal,
                                   ISNULL((
                                       SELECT SUM(i.Importe)
                                       FROM dbo.CfdiImpuestos i
                                       INNER JOIN dbo.CfdiXml x ON x.Id = i.CfdiXmlId
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                         AND i.CfdiConceptoId IS NULL
                                         AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'traslado'
                                         AND i.Impuesto = '002'
                                   ), 0) AS IvaTrasladado,
                                   ISNULL((
                                       SELECT SUM(i.Importe)
                                       FROM dbo.CfdiImpuestos i
                                       INNER JOIN dbo.CfdiXml x ON x.Id = i.CfdiXmlId
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                         AND i.CfdiConceptoId IS NULL
                                         AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'traslado'
                                         AND i.Impuesto = '001'
                                   ), 0) AS IsrTrasladado,
                                   ISNULL((
                                       SELECT SUM(i.Importe)
                                       FROM dbo.CfdiImpuestos i
                                       INNER JOIN dbo.CfdiXml x ON x.Id = i.CfdiXmlId
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                         AND i.CfdiConceptoId IS NULL
                                         AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'traslado'
                                         AND i.Impuesto = '003'
                                   ), 0) AS IepsTrasladado,
                                   ISNULL((
                                       SELECT SUM(i.Importe)
                                       FROM dbo.CfdiImpuestos i
                                       INNER JOIN dbo.CfdiXml x ON x.Id = i.CfdiXmlId
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                         AND i.CfdiConceptoId IS NULL
                                         AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'retencion'
                                         AND i.Impuesto = '001'
                                   ), 0) AS RetencionIsr,
                                   ISNULL((
                                       SELECT SUM(i.Importe)
                                       FROM dbo.CfdiImpuestos i
                                       INNER JOIN dbo.CfdiXml x ON x.Id = i.CfdiXmlId
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                         AND i.CfdiConceptoId IS NULL
                                         AND LOWER(ISNULL(i.TipoImpuesto, '')) = 'retencion'
                                         AND i.Impuesto = '002'
                                   ), 0) AS RetencionIva,
                                   ISNULL((
                                       SELECT SUM(x.Total)
                                       FROM dbo.CfdiXml x
                                       INNER JOIN dbo.CfdiMetadata m ON m.Id = x.CfdiMetadataId
                                       LEFT JOIN dbo.CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
                                       WHERE x.EmpresaFiscalId = @EmpresaFiscalId
                                         AND COALESCE(rc.EjercicioAplicacion, YEAR(x.FechaEmision)) = @Ejercicio
                                         AND COALESCE(rc.MesAplicacion, MONTH(x.FechaEmision)) IN @Meses
                                         AND m.TipoConsulta = @TipoConsulta
                                         AND x.XmlValido = 1
                                         AND ISNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
                                         AND ISNULL(x.TipoComprobante, '') <> 'N'
                                   ), 0) AS Total;
                               """;

            return await connection.QuerySingleAsync<DashboardFiscalTotalsDto>(
                new CommandDefinition(sql, new
                {
                    EmpresaFiscalId = empresaFiscalId,
                    Ejercicio = ejercicio,
                    Meses = normalizedMonths,
                    TipoConsulta = tipoConsulta
                }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Keeps months 1 to 12, removes duplicates and sorts. A null list, or one with no valid
        /// month, means the whole year. For example, [3, 3, 14, 1] gives [1, 3], and [0] or null
        /// gives 1..12.
        /// </summary>
        private static int[] NormalizeMonths(IEnumerable<int>? meses)
        {
            var normalized = (meses ?? [])
                .Where(month => month is >= 1 and <= 12)
                .Distinct()
                .OrderBy(month => month)
                .ToArray();

            return normalized.Length == 0
                ? Enumerable.Range(1, 12).ToArray()
                : normalized;
        }
    }

    /// <summary>
    /// Stores the related-CFDI references of one XML, each a relation type with the related UUID.
    /// </summary>
    private sealed class CfdiRelacionadoRepository(SqlConnectionFactory connectionFactory) : ICfdiRelacionadoRepository
    {
        public async Task<long> CreateAsync(CfdiRelacionado entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiRelacionados
                               (
                                   CfdiXmlId,
                                   TipoRelacion,
                                   UuidRelacionado
                               )
                               VALUES
                               (
                                   @CfdiXmlId,
                                   @TipoRelacion,
                                   @UuidRelacionado
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "DELETE FROM dbo.CfdiRelacionados WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId },
                cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Stores each complement's name, version, summary and raw complement XML text against its
    /// parent XML.
    /// </summary>
    private sealed class CfdiComplementoRepository(SqlConnectionFactory connectionFactory) : ICfdiComplementoRepository
    {
        public async Task<long> CreateAsync(CfdiComplemento entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiComplementos
                               (
                                   CfdiXmlId,
                                   NombreComplemento,
                                   VersionComplemento,
                                   Resumen,
                                   XmlComplemento
                               )
                               VALUES
                               (
                                   @CfdiXmlId,
                                   @NombreComplemento,
                                   @VersionComplemento,
                                   @Resumen,
                                   @XmlComplemento
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "DELETE FROM dbo.CfdiComplementos WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId },
                cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Stores part lines of an XML, which have their own product key, quantity, unit and amounts.
    /// </summary>
    private sealed class CfdiParteRepository(SqlConnectionFactory connectionFactory) : ICfdiParteRepository
    {
        public async Task<long> CreateAsync(CfdiParte entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.CfdiPartes
                               (
                                   CfdiXmlId,
                                   ClaveProdServ,
                                   NoIdentificacion,
                                   Cantidad,
                                   Unidad,
                                   Descripcion,
                                   ValorUnitario,
                                   Importe
                               )
                               VALUES
                               (
                                   @CfdiXmlId,
                                   @ClaveProdServ,
                                   @NoIdentificacion,
                                   @Cantidad,
                                   @Unidad,
                                   @Descripcion,
                                   @ValorUnitario,
                                   @Importe
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "DELETE FROM dbo.CfdiPartes WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId },
                cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// An insert-only repository for error records, each holding module, process, message, detail,
    /// stack trace and error time.
    /// </summary>
    private sealed class ErrorSistemaRepository(SqlConnectionFactory connectionFactory) : IErrorSistemaRepository
    {
        public async Task<long> CreateAsync(ErrorSistema entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.ErroresSistema
                               (
                                   Modulo,
                                   Proceso,
                                   Mensaje,
                                   Detalle,
                                   StackTrace,
                                   FechaError,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @Modulo,
                                   @Proceso,
                                   @Mensaje,
                                   @Detalle,
                                   @StackTrace,
                                   @FechaError,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// The SQL Server repository for the general process log shown by the log module.
    /// </summary>
    private sealed class BitacoraProcesoRepository(SqlConnectionFactory connectionFactory) : IBitacoraProcesoRepository
    {
        public async Task<long> CreateAsync(BitacoraProceso entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.BitacoraProcesos
                               (
                                   Modulo,
                                   Proceso,
                                   Resultado,
                                   Mensaje,
                                   FechaInicio,
                                   FechaFin,
                                   UsuarioLocal,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @Modulo,
                                   @Proceso,
                                   @Resultado,
                                   @Mensaje,
                                   @FechaInicio,
                                   @FechaFin,
                                   @UsuarioLocal,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        public async Task<IReadOnlyCollection<BitacoraProceso>> GetLatestAsync(int top,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "SELECT TOP (@Top) * FROM dbo.BitacoraProcesos ORDER BY FechaInicio DESC;";
            var rows = await connection.QueryAsync<BitacoraProceso>(new CommandDefinition(sql, new { Top = top },
                cancellationToken: cancellationToken));
            return rows.ToArray();
        }
    }

    /// <summary>
    /// The SQL Server repository for reconciliation headers per company, period and document type,
    /// together with their detail rows.
    /// </summary>
    private sealed class ConciliacionRepository(SqlConnectionFactory connectionFactory) : IConciliacionRepository
    {
        public async Task<long> CreateAsync(Conciliacion entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.Conciliaciones
                               (
                                   EmpresaFiscalId,
                                   Ejercicio,
                                   Mes,
                                   TipoDocumento,
                                   Estatus,
                                   TotalRegistros,
                                   TotalIncidencias,
                                   FechaGeneracion,
                                   Observaciones,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @Ejercicio,
                                   @Mes,
                                   @TipoDocumento,
                                   @Estatus,
                                   @TotalRegistros,
                                   @TotalIncidencias,
                                   @FechaGeneracion,
                                   @Observaciones,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Each detail row ties a reconciliation to the metadata row, XML row and incidence type it
        /// concerns, with the amount from each source and an attended flag.
        /// </summary>
        public async Task<long> CreateDetailAsync(ConciliacionDetalle entity,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.ConciliacionDetalle
                               (
                                   ConciliacionId,
                                   CfdiMetadataId,
                                   CfdiXmlId,
                                   TipoIncidenciaId,
                                   UUID,
                                   ImporteMetadata,
                                   ImporteXml,
                                   Observaciones,
                                   Atendida,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @ConciliacionId,
                                   @CfdiMetadataId,
                                   @CfdiXmlId,
                                   @TipoIncidenciaId,
                                   @UUID,
                                   @ImporteMetadata,
                                   @ImporteXml,
                                   @Observaciones,
                                   @Atendida,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Changes only status, totals, notes and audit columns. The company, period and document
        /// type of a reconciliation stay fixed.
        /// </summary>
        public async Task UpdateAsync(Conciliacion entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               UPDATE dbo.Conciliaciones
                               SET
                                   Estatus = @Estatus,
                                   TotalRegistros = @TotalRegistros,
                                   TotalIncidencias = @TotalIncidencias,
                                   Observaciones = @Observaciones,
                                   UpdatedAt = @UpdatedAt,
                                   UpdatedBy = @UpdatedBy
                               WHERE Id = @Id;
                               """;

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns the newest reconciliation for the exact month and document type. Here mes = 0 is
        /// not a wildcard; it matches only rows stored with month 0.
        /// </summary>
        public async Task<Conciliacion?> GetByPeriodAsync(long empresaFiscalId, int ejercicio, int mes,
            CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               SELECT TOP (1) *
                               FROM dbo.Conciliaciones
                               WHERE EmpresaFiscalId = @EmpresaFiscalId
                                 AND Ejercicio = @Ejercicio
                                 AND Mes = @Mes
                                 AND TipoDocumento = @TipoDocumento
                               ORDER BY Id DESC;
                               """;

            return await connection.QuerySingleOrDefaultAsync<Conciliacion>(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                Ejercicio = ejercicio,
                Mes = mes,
                TipoDocumento = tipoDocumento
            }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns the details of one reconciliation in Id order, which is the order in which they
        /// were inserted.
        /// </summary>
        public async Task<IReadOnlyCollection<ConciliacionDetalle>> GetDetailsAsync(long conciliacionId,
            CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = "SELECT * FROM dbo.ConciliacionDetalle WHERE ConciliacionId = @ConciliacionId ORDER BY Id;";
            var rows = await connection.QueryAsync<ConciliacionDetalle>(new CommandDefinition(sql,
                new { ConciliacionId = conciliacionId }, cancellationToken: cancellationToken));
            return rows.ToArray();
        }
    }

    /// <summary>
    /// Records each workbook export: report type, file path, export time and the parameters as JSON
    /// text.
    /// </summary>
    private sealed class ExportacionExcelRepository(SqlConnectionFactory connectionFactory) : IExportacionExcelRepository
    {
        public async Task<long> CreateAsync(ExportacionExcel entity, CancellationToken cancellationToken = default)
        {
            using var connection = connectionFactory.CreateConnection();
            const string sql = """
                               INSERT INTO dbo.ExportacionesExcel
                               (
                                   EmpresaFiscalId,
                                   TipoReporte,
                                   RutaArchivo,
                                   FechaExportacion,
                                   ParametrosJson,
                                   CreatedAt,
                                   CreatedBy,
                                   UpdatedAt,
                                   UpdatedBy
                               )
                               VALUES
                               (
                                   @EmpresaFiscalId,
                                   @TipoReporte,
                                   @RutaArchivo,
                                   @FechaExportacion,
                                   @ParametrosJson,
                                   @CreatedAt,
                                   @CreatedBy,
                                   @UpdatedAt,
                                   @UpdatedBy
                               );

                               SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
                               """;

            return await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
    }
}
