/*
 * Runs a retention workflow (every query uses the Retencion document type) in four stages: SAT
 * metadata download, XML package download, processing of pending XML, and reconciliation. The
 * stages can run one at a time through the separate commands or in order through
 * ExecuteDownloadCommand. Each command checks the session license and, except processing,
 * validates the shared date range and RFC filter. It then sets IsBusy and progress, calls the
 * injected service, refills one result collection and switches the visible workspace to it. The
 * date range, selected source and RFC filter are bound properties that every query reads. Storage
 * paths come from the company configuration, with the constructor directories as fallbacks.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class RetentionModuleViewModel : ModuleViewModelBase
{
    private readonly IMetadataDownloadService _metadataDownloadService;
    private readonly IXmlDownloadService _xmlDownloadService;
    private readonly IXmlProcessingService _xmlProcessingService;
    private readonly IRetentionReconciliationService _retentionReconciliationService;
    private readonly IConfigurationService _configurationService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Fallback directories, used whenever the company configuration is missing or leaves the
    /// matching path blank; see ResolveAllDirectoriesAsync.
    /// </summary>
    private readonly string _logsDirectory;
    private readonly string _zipDirectory;
    private readonly string _xmlDirectory;
    /// <summary>
    /// Day limits passed to ValidateCommonRange; the constructor clamps both to at least 1.
    /// </summary>
    private readonly int _maxMetadataRangeDays;
    private readonly int _maxXmlRangeDays;

    /// <summary>
    /// Date range shared by the metadata query, the XML query and reconciliation; only the Date
    /// part is sent.
    /// </summary>
    private DateTime _fechaInicial;
    private DateTime _fechaFinal;
    private MetadataSourceOptionViewModel _selectedSource;
    private int _totalMetadata;
    private int _totalMetadataNuevos;
    private int _totalXmlRegistrados;
    private int _totalProcesados;
    private int _totalConError;
    private int _totalIncidencias;
    private bool _isAdvancedModeEnabled;
    /// <summary>
    /// Never assigned in the constructor, so it starts at the enum's zero value, Metadata, and the
    /// metadata workspace is the one visible at first.
    /// </summary>
    private WorkspaceMode _workspaceMode;
    /// <summary>
    /// Raw user text; queries send it trimmed and upper-cased, or null when blank.
    /// </summary>
    private string _rfcFiltro = string.Empty;
    private string _ultimaSolicitudSatId = string.Empty;
    private string _workspaceTitle = "Metadata de retenciones";

    public RetentionModuleViewModel(
        IMetadataDownloadService metadataDownloadService,
        IXmlDownloadService xmlDownloadService,
        IXmlProcessingService xmlProcessingService,
        IRetentionReconciliationService retentionReconciliationService,
        IConfigurationService configurationService,
        ApplicationSessionState sessionState,
        string logsDirectory,
        string zipDirectory,
        string xmlDirectory,
        int maxMetadataRangeDays,
        int maxXmlRangeDays)
        : base(
            "Retenciones",
            "Flujo dedicado para metadata, XML, procesamiento y conciliacion de retenciones SAT.",
            "Listo para operar")
    {
        _metadataDownloadService = metadataDownloadService;
        _xmlDownloadService = xmlDownloadService;
        _xmlProcessingService = xmlProcessingService;
        _retentionReconciliationService = retentionReconciliationService;
        _configurationService = configurationService;
        _sessionState = sessionState;
        _logsDirectory = logsDirectory;
        _zipDirectory = zipDirectory;
        _xmlDirectory = xmlDirectory;
        // A configured 0 or negative limit would make every range fail, because the day difference
        // is never below 0 and the check rejects difference >= limit. With the clamp to 1, a limit
        // of 1 still allows a same-day range.
        _maxMetadataRangeDays = Math.Max(1, maxMetadataRangeDays);
        _maxXmlRangeDays = Math.Max(1, maxXmlRangeDays);

        SourceOptions = new ObservableCollection<MetadataSourceOptionViewModel>
        {
            new(CfdiSourceType.Emitido, "Emitidos"),
            new(CfdiSourceType.Recibido, "Recibidos")
        };

        // Index 1 is the Recibido option, so received documents are the default source.
        _selectedSource = SourceOptions[1];
        // Month and year fall back to today independently: fiscal month 0 with fiscal year 2023
        // gives today's month in 2023.
        var defaultMonth = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;
        var defaultYear = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;

        // Default range is the whole fiscal month, from its first day to its last.
        _fechaInicial = new DateTime(defaultYear, defaultMonth, 1);
        var monthEnd = new DateTime(defaultYear, defaultMonth, DateTime.DaysInMonth(defaultYear, defaultMonth));
        // Caps the end at today, so for the current month the range ends today instead of at month
        // end; a later month-end would fail the future-date check.
        _fechaFinal = monthEnd > DateTime.Today ? DateTime.Today : monthEnd;

        // Each command ignores its parameter and wraps one of the private async methods below.
        DownloadMetadataCommand = new AsyncRelayCommand(_ => DownloadMetadataAsync());
        DownloadXmlCommand = new AsyncRelayCommand(_ => DownloadXmlAsync());
        ProcessPendingCommand = new AsyncRelayCommand(_ => ProcessPendingAsync());
        ReconcileCommand = new AsyncRelayCommand(_ => ReconcileAsync());
        ExecuteDownloadCommand = new AsyncRelayCommand(_ => ExecuteDownloadAsync());

        SummaryLines.Add("Usa los web services dedicados de retenciones sin tocar el flujo CFDI principal.");
        SummaryLines.Add("Trabaja siempre con TipoDocumento = Retencion para metadata, XML y procesamiento.");
        SummaryLines.Add("La conciliacion se ejecuta por rango para mantener esta pantalla compacta.");
    }

    /// <summary>
    /// Each collection is cleared and refilled only through its Replace method, so it holds the
    /// latest run of that stage alone.
    /// </summary>
    public ObservableCollection<MetadataSourceOptionViewModel> SourceOptions { get; }
    public ObservableCollection<MetadataItemViewModel> MetadataResults { get; } = new();
    public ObservableCollection<RetentionXmlPackageItemViewModel> XmlResults { get; } = new();
    public ObservableCollection<XmlPendingItemViewModel> ProcessingResults { get; } = new();
    public ObservableCollection<ReconciliationDetailItemViewModel> ReconciliationResults { get; } = new();

    public DateTime FechaInicial
    {
        get => _fechaInicial;
        set => SetProperty(ref _fechaInicial, value);
    }

    public DateTime FechaFinal
    {
        get => _fechaFinal;
        set => SetProperty(ref _fechaFinal, value);
    }

    public string RfcFiltro
    {
        get => _rfcFiltro;
        set => SetProperty(ref _rfcFiltro, value);
    }

    public MetadataSourceOptionViewModel SelectedSource
    {
        get => _selectedSource;
        set => SetProperty(ref _selectedSource, value);
    }

    public int TotalMetadata
    {
        get => _totalMetadata;
        private set => SetProperty(ref _totalMetadata, value);
    }

    public int TotalMetadataNuevos
    {
        get => _totalMetadataNuevos;
        private set => SetProperty(ref _totalMetadataNuevos, value);
    }

    public int TotalXmlRegistrados
    {
        get => _totalXmlRegistrados;
        private set => SetProperty(ref _totalXmlRegistrados, value);
    }

    public int TotalProcesados
    {
        get => _totalProcesados;
        private set => SetProperty(ref _totalProcesados, value);
    }

    public int TotalConError
    {
        get => _totalConError;
        private set => SetProperty(ref _totalConError, value);
    }

    public int TotalIncidencias
    {
        get => _totalIncidencias;
        private set => SetProperty(ref _totalIncidencias, value);
    }

    public string UltimaSolicitudSatId
    {
        get => _ultimaSolicitudSatId;
        private set => SetProperty(ref _ultimaSolicitudSatId, value);
    }

    public bool IsAdvancedModeEnabled
    {
        get => _isAdvancedModeEnabled;
        set
        {
            // SetProperty returns false when the value did not change; returning early avoids a
            // redundant notification for the derived IsAdvancedActionsVisible.
            if (!SetProperty(ref _isAdvancedModeEnabled, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsAdvancedActionsVisible));
        }
    }

    /// <summary>
    /// Mirrors IsAdvancedModeEnabled; the setter above raises its change notification.
    /// </summary>
    public bool IsAdvancedActionsVisible => IsAdvancedModeEnabled;

    public string WorkspaceTitle
    {
        get => _workspaceTitle;
        private set => SetProperty(ref _workspaceTitle, value);
    }

    /// <summary>
    /// Exactly one of these four is true at any time; SetWorkspaceMode raises all four whenever the
    /// mode changes.
    /// </summary>
    public bool IsMetadataWorkspaceVisible => _workspaceMode == WorkspaceMode.Metadata;
    public bool IsXmlWorkspaceVisible => _workspaceMode == WorkspaceMode.Xml;
    public bool IsProcessingWorkspaceVisible => _workspaceMode == WorkspaceMode.Processing;
    public bool IsReconciliationWorkspaceVisible => _workspaceMode == WorkspaceMode.Reconciliation;

    public AsyncRelayCommand DownloadMetadataCommand { get; }
    public AsyncRelayCommand DownloadXmlCommand { get; }
    public AsyncRelayCommand ProcessPendingCommand { get; }
    public AsyncRelayCommand ReconcileCommand { get; }
    public AsyncRelayCommand ExecuteDownloadCommand { get; }

    /// <summary>
    /// Full flow: metadata, XML, processing and reconciliation in sequence over one validated
    /// range. It stops early, without an exception, when SAT reports a failed XML request or has
    /// not yet delivered any XML.
    /// </summary>
    private async Task ExecuteDownloadAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        // The same range feeds both downloads, so the stricter limit applies: limits of 30 and 7
        // days validate against 7.
        var downloadRangeLimit = Math.Min(_maxMetadataRangeDays, _maxXmlRangeDays);
        var rangeErrors = ValidateCommonRange(downloadRangeLimit, "la descarga de retenciones");
        if (rangeErrors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, rangeErrors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Ejecutando descarga";

            // Directories are resolved once and reused by both download steps.
            var (logsDirectory, zipDirectory, xmlDirectory) = await ResolveAllDirectoriesAsync();

            SetProgress("1/4 Descargando metadata de retenciones...", 10d, true);
            var metadataResult = await _metadataDownloadService.ExecuteAsync(BuildMetadataQuery(), logsDirectory, Environment.UserName);
            // Showing the metadata here sets the workspace to Metadata; each later stage switches
            // it again, so the grid ends on the last stage reached.
            ReplaceMetadataResults(metadataResult.Records);
            TotalMetadata = metadataResult.TotalReceived;
            TotalMetadataNuevos = metadataResult.TotalInserted;

            SetProgress("2/4 Descargando XML de retenciones...", 35d, true);
            // Passes false as the last argument, where the single-step DownloadXmlAsync passes
            // true.
            var xmlResult = await _xmlDownloadService.ExecuteAsync(BuildXmlQuery(), zipDirectory, xmlDirectory, Environment.UserName, false);
            UltimaSolicitudSatId = xmlResult.SolicitudSatId;
            TotalXmlRegistrados = xmlResult.TotalXmlRegistrados;
            ReplaceXmlResults(xmlResult.Packages);

            // Metadata is already stored and displayed at this point; the flow stops before
            // processing so the XML step can be repeated alone from advanced mode.
            if (xmlResult.EstatusSolicitud is SatRequestStatus.Error or SatRequestStatus.Rechazada)
            {
                SetFeedback(BuildFullFlowStoppedAtXmlMessage(metadataResult), false);
                StatusLabel = "Con incidencias";
                return;
            }

            // Both counts zero means SAT returned nothing yet, so processing and reconciliation
            // would have no new input. The status becomes "Pendiente SAT" rather than an error.
            if (xmlResult.TotalPaquetes <= 0 && xmlResult.TotalXmlRegistrados <= 0)
            {
                SetFeedback(BuildFullFlowPendingXmlMessage(metadataResult), false);
                StatusLabel = "Pendiente SAT";
                return;
            }

            SetProgress("3/4 Procesando XML de retenciones...", 65d, true);
            // Snapshot taken before processing, shown as a fallback when processing leaves nothing
            // pending, so the grid lists what was just handled instead of going empty.
            var pendingBefore = await _xmlProcessingService.GetPendingAsync(default, CfdiDocumentType.Retencion);
            // Progress<T> captures the current synchronization context when created, so service
            // messages reach SetProgress on that context; the percentage stays fixed at 70.
            var progress = new Progress<string>(message => SetProgress(message, 70d, true));
            var processingResult = await _xmlProcessingService.ProcessPendingAsync(Environment.UserName, progress, default, CfdiDocumentType.Retencion);
            var pendingAfter = await _xmlProcessingService.GetPendingAsync(default, CfdiDocumentType.Retencion);
            TotalProcesados = processingResult.TotalProcesados;
            TotalConError = processingResult.TotalConError;
            // Shows the items still pending when any remain; otherwise the pre-processing list.
            ReplaceProcessingResults(pendingAfter.Count > 0 ? pendingAfter : pendingBefore);

            SetProgress("4/4 Conciliando retenciones...", 88d, true);
            // Reconciliation receives the range, source and RFC filter, not the downloaded
            // records, so it works from whatever the services have stored for that range.
            var reconciliationResult = await _retentionReconciliationService.ReconcileAsync(
                _sessionState.EmpresaFiscalId,
                FechaInicial.Date,
                FechaFinal.Date,
                SelectedSource.Value,
                string.IsNullOrWhiteSpace(RfcFiltro) ? null : RfcFiltro.Trim().ToUpperInvariant(),
                Environment.UserName);
            TotalIncidencias = reconciliationResult.TotalIncidencias;
            ReplaceReconciliationResults(reconciliationResult.Detalles);

            SetProgress("Flujo completo terminado.", 100d, false);
            // Reported as success only when reconciliation found no incidents and processing had
            // no errors; the status label uses the same test.
            SetFeedback(
                BuildFullFlowCompletedMessage(metadataResult, xmlResult, processingResult, reconciliationResult),
                reconciliationResult.TotalIncidencias == 0 && processingResult.TotalConError == 0);
            StatusLabel = reconciliationResult.TotalIncidencias == 0 && processingResult.TotalConError == 0
                ? "Descarga completa"
                : "Con incidencias";
        }
        catch (Exception ex)
        {
            // Any stage's exception lands here; results from stages that already finished stay in
            // their collections and totals.
            SetFeedback("No fue posible ejecutar la descarga de retenciones: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            // Runs on every exit from the try, including the early returns after the XML step, so
            // the busy flag and progress are always reset.
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Single-step metadata download, validated against the metadata day limit.
    /// </summary>
    private async Task DownloadMetadataAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateCommonRange(_maxMetadataRangeDays, "retenciones");
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Descargando metadata";
            SetProgress("Preparando consulta de retenciones...", 20d, false);

            // Only the logs directory is needed here; the service receives it with the
            // "SatMetadata" subfolder already appended.
            var logsDirectory = await ResolveLogsDirectoryAsync();
            SetProgress("Consultando metadata de retenciones SAT...", 0d, true);
            var result = await _metadataDownloadService.ExecuteAsync(BuildMetadataQuery(), logsDirectory, Environment.UserName);

            ReplaceMetadataResults(result.Records);
            TotalMetadata = result.TotalReceived;
            TotalMetadataNuevos = result.TotalInserted;

            SetProgress("Metadata integrada.", 100d, false);
            SetFeedback(
                $"Metadata de retenciones descargada. Registros: {result.TotalReceived}. Nuevos: {result.TotalInserted}. Sin cambios: {result.TotalSkipped}.",
                true);
            // The status label shows when the service returned mock data.
            StatusLabel = result.IsMock ? "Mock funcional" : "Metadata retenciones";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible descargar metadata de retenciones: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Single-step XML download, validated against the XML day limit and passing true as the
    /// service's last argument.
    /// </summary>
    private async Task DownloadXmlAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateCommonRange(_maxXmlRangeDays, "XML de retenciones");
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Descargando XML";
            SetProgress("Resolviendo carpetas de retenciones...", 20d, false);

            var (zipDirectory, xmlDirectory) = await ResolveStorageDirectoriesAsync();

            SetProgress("Solicitando XML de retenciones SAT...", 0d, true);
            var result = await _xmlDownloadService.ExecuteAsync(BuildXmlQuery(), zipDirectory, xmlDirectory, Environment.UserName, true);

            UltimaSolicitudSatId = result.SolicitudSatId;
            TotalXmlRegistrados = result.TotalXmlRegistrados;
            ReplaceXmlResults(result.Packages);

            SetProgress("XML integrados.", 100d, false);
            // Only Error and Rechazada count as failure; an accepted request with no packages is
            // still reported as success, with BuildDownloadFeedback explaining the empty result.
            SetFeedback(BuildDownloadFeedback(result), result.EstatusSolicitud is not SatRequestStatus.Error and not SatRequestStatus.Rechazada);
            StatusLabel = result.IsMock ? "Mock funcional" : "XML retenciones";
        }
        catch (Exception ex)
        {
            // Service exceptions are shown through the same trimmed "Detalle" format that failed
            // SAT statuses use.
            SetFeedback(BuildFriendlyDownloadErrorMessage(ex), false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Processes pending retention XML with no range or RFC argument, so there is no range
    /// validation here; the date fields on screen do not limit what is processed.
    /// </summary>
    private async Task ProcessPendingAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Procesando XML";
            SetProgress("Procesando XML pendientes de retenciones...", 0d, true);

            var pendingBefore = await _xmlProcessingService.GetPendingAsync(default, CfdiDocumentType.Retencion);
            var progress = new Progress<string>(message => SetProgress(message, 0d, true));
            var result = await _xmlProcessingService.ProcessPendingAsync(Environment.UserName, progress, default, CfdiDocumentType.Retencion);
            var pending = await _xmlProcessingService.GetPendingAsync(default, CfdiDocumentType.Retencion);

            TotalProcesados = result.TotalProcesados;
            TotalConError = result.TotalConError;
            // Same fallback as in the full flow: remaining pending items, or the pre-processing
            // snapshot when none remain.
            ReplaceProcessingResults(pending.Count > 0 ? pending : pendingBefore);

            SetProgress("Procesamiento concluido.", 100d, false);
            SetFeedback(result.Message, result.TotalConError == 0);
            StatusLabel = result.TotalConError == 0 ? "Procesado" : "Con incidencias";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible procesar XML de retenciones: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Reconciliation is validated against the metadata day limit, not the XML limit.
    /// </summary>
    private async Task ReconcileAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateCommonRange(_maxMetadataRangeDays, "la conciliacion de retenciones");
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Conciliando";
            SetProgress("Comparando metadata y XML de retenciones...", 0d, true);

            var result = await _retentionReconciliationService.ReconcileAsync(
                _sessionState.EmpresaFiscalId,
                FechaInicial.Date,
                FechaFinal.Date,
                SelectedSource.Value,
                string.IsNullOrWhiteSpace(RfcFiltro) ? null : RfcFiltro.Trim().ToUpperInvariant(),
                Environment.UserName);

            TotalIncidencias = result.TotalIncidencias;
            ReplaceReconciliationResults(result.Detalles);

            SetProgress("Conciliacion concluida.", 100d, false);
            // The service's own message is shown; success depends only on the incident count.
            SetFeedback(result.Message, result.TotalIncidencias == 0);
            StatusLabel = result.TotalIncidencias == 0 ? "Conciliado" : "Con incidencias";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible conciliar retenciones: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Each of these wrappers calls ResolveAllDirectoriesAsync, so the configuration is fetched
    /// again on every call.
    /// </summary>
    private async Task<string> ResolveLogsDirectoryAsync()
    {
        var (logsDirectory, _, _) = await ResolveAllDirectoriesAsync();
        return logsDirectory;
    }

    private async Task<(string ZipDirectory, string XmlDirectory)> ResolveStorageDirectoriesAsync()
    {
        var (_, zipDirectory, xmlDirectory) = await ResolveAllDirectoriesAsync();
        return (zipDirectory, xmlDirectory);
    }

    /// <summary>
    /// Looks up the configuration only for a positive company id; otherwise every path uses the
    /// constructor fallback. Configured paths are trimmed before use. Only the logs path gets the
    /// "SatMetadata" subfolder: a RutaLogs of " C:\Logs " yields C:\Logs\SatMetadata, while zip and
    /// XML paths are returned as given.
    /// </summary>
    private async Task<(string LogsDirectory, string ZipDirectory, string XmlDirectory)> ResolveAllDirectoriesAsync()
    {
        var configuration = _sessionState.EmpresaFiscalId > 0
            ? await _configurationService.GetByEmpresaFiscalIdAsync(_sessionState.EmpresaFiscalId)
            : null;

        var logsDirectory = string.IsNullOrWhiteSpace(configuration?.RutaLogs) ? _logsDirectory : configuration.RutaLogs.Trim();
        var zipDirectory = string.IsNullOrWhiteSpace(configuration?.RutaZip) ? _zipDirectory : configuration.RutaZip.Trim();
        var xmlDirectory = string.IsNullOrWhiteSpace(configuration?.RutaXml) ? _xmlDirectory : configuration.RutaXml.Trim();

        return (Path.Combine(logsDirectory, "SatMetadata"), zipDirectory, xmlDirectory);
    }

    /// <summary>
    /// Built fresh on every call from the current bound values. The RFC filter " abc010101xy1 "
    /// becomes "ABC010101XY1"; blank text becomes null.
    /// </summary>
    private MetadataQueryDto BuildMetadataQuery()
    {
        return new MetadataQueryDto
        {
            EmpresaFiscalId = _sessionState.EmpresaFiscalId,
            RfcEmpresa = _sessionState.Rfc,
            NombreEmpresa = _sessionState.FiscalName,
            TipoConsulta = SelectedSource.Value,
            FechaInicial = FechaInicial.Date,
            FechaFinal = FechaFinal.Date,
            RfcFiltro = string.IsNullOrWhiteSpace(RfcFiltro) ? null : RfcFiltro.Trim().ToUpperInvariant(),
            TipoDocumento = CfdiDocumentType.Retencion,
            IncludeRetenciones = true
        };
    }

    /// <summary>
    /// Carries the same fields and normalization as BuildMetadataQuery, so both downloads ask SAT
    /// for the same range, source and filter.
    /// </summary>
    private XmlDownloadQueryDto BuildXmlQuery()
    {
        return new XmlDownloadQueryDto
        {
            EmpresaFiscalId = _sessionState.EmpresaFiscalId,
            RfcEmpresa = _sessionState.Rfc,
            NombreEmpresa = _sessionState.FiscalName,
            TipoConsulta = SelectedSource.Value,
            FechaInicial = FechaInicial.Date,
            FechaFinal = FechaFinal.Date,
            RfcFiltro = string.IsNullOrWhiteSpace(RfcFiltro) ? null : RfcFiltro.Trim().ToUpperInvariant(),
            TipoDocumento = CfdiDocumentType.Retencion,
            IncludeRetenciones = true
        };
    }

    /// <summary>
    /// Each Replace method clears, refills, retitles and switches the workspace, so whichever stage
    /// ran last decides what the screen shows.
    /// </summary>
    private void ReplaceMetadataResults(IEnumerable<SatMetadataRecordDto> records)
    {
        MetadataResults.Clear();
        foreach (var record in records)
        {
            MetadataResults.Add(new MetadataItemViewModel(record));
        }

        WorkspaceTitle = "Metadata de retenciones";
        SetWorkspaceMode(WorkspaceMode.Metadata);
    }

    private void ReplaceXmlResults(IEnumerable<SatXmlPackageDto> packages)
    {
        XmlResults.Clear();
        foreach (var package in packages)
        {
            XmlResults.Add(new RetentionXmlPackageItemViewModel(package));
        }

        WorkspaceTitle = "Paquetes XML descargados";
        SetWorkspaceMode(WorkspaceMode.Xml);
    }

    private void ReplaceProcessingResults(IEnumerable<XmlPendingItemDto> items)
    {
        ProcessingResults.Clear();
        foreach (var item in items)
        {
            ProcessingResults.Add(new XmlPendingItemViewModel(item));
        }

        WorkspaceTitle = "XML atendidos o pendientes";
        SetWorkspaceMode(WorkspaceMode.Processing);
    }

    private void ReplaceReconciliationResults(IEnumerable<ConciliacionDetalleDto> details)
    {
        ReconciliationResults.Clear();
        foreach (var detail in details)
        {
            ReconciliationResults.Add(new ReconciliationDetailItemViewModel(detail));
        }

        WorkspaceTitle = "Incidencias de conciliacion";
        SetWorkspaceMode(WorkspaceMode.Reconciliation);
    }

    /// <summary>
    /// Returns early when the mode is unchanged. Otherwise it raises all four visibility
    /// properties, because one turns off and another turns on.
    /// </summary>
    private void SetWorkspaceMode(WorkspaceMode mode)
    {
        if (_workspaceMode == mode)
        {
            return;
        }

        _workspaceMode = mode;
        OnPropertyChanged(nameof(IsMetadataWorkspaceVisible));
        OnPropertyChanged(nameof(IsXmlWorkspaceVisible));
        OnPropertyChanged(nameof(IsProcessingWorkspaceVisible));
        OnPropertyChanged(nameof(IsReconciliationWorkspaceVisible));
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so the user sees all of them
    /// together; area is used only in the future start-date message.
    /// </summary>
    private List<string> ValidateCommonRange(int maxRangeDays, string area)
    {
        var errors = new List<string>();

        if (_sessionState.EmpresaFiscalId <= 0)
        {
            errors.Add("Primero guarda la empresa fiscal en Configuracion.");
        }

        if (FechaFinal.Date < FechaInicial.Date)
        {
            errors.Add("La fecha final no puede ser menor que la fecha inicial.");
        }

        if (FechaInicial.Date > DateTime.Today)
        {
            errors.Add($"La fecha inicial no puede ser futura para {area}.");
        }

        if (FechaFinal.Date > DateTime.Today)
        {
            errors.Add($"La fecha final no puede ser futura. Hoy es {DateTime.Today:dd/MM/yyyy}.");
        }

        // The check is on the day difference, so a limit of 30 accepts Jan 1 to Jan 30 (29 days)
        // and rejects Jan 1 to Jan 31 (30 days). The range therefore covers at most the limit in
        // calendar days, both ends included.
        if ((FechaFinal.Date - FechaInicial.Date).TotalDays >= maxRangeDays)
        {
            errors.Add($"El rango maximo permitido es de {maxRangeDays} dias.");
        }

        // Only the trimmed length is checked, and only when a filter was typed; 12 or 13
        // characters pass whatever their content.
        if (!string.IsNullOrWhiteSpace(RfcFiltro) && RfcFiltro.Trim().Length is < 12 or > 13)
        {
            errors.Add("RFC filtro: captura un RFC valido de 12 o 13 caracteres.");
        }

        return errors;
    }

    /// <summary>
    /// Called first by every command. When the session disallows the license, the user gets the
    /// session's lock message and the command does nothing else.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
        {
            return true;
        }

        SetFeedback(_sessionState.BuildOperationalLockMessage("el flujo de retenciones"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }

    /// <summary>
    /// Order matters: a failed status wins even if packages arrived. Next, any packages or
    /// registered XML count as success. After that, an Aceptada or EnProceso status with nothing
    /// returned reads as "still pending", and anything else reads as an empty result.
    /// </summary>
    private static string BuildDownloadFeedback(XmlDownloadExecutionResultDto result)
    {
        if (result.EstatusSolicitud is SatRequestStatus.Error or SatRequestStatus.Rechazada)
        {
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                // The service message is flattened and trimmed before display; without one, a
                // generic "SAT not responding" text is used.
                return "No fue posible completar la descarga XML de retenciones. Detalle: " + TrimDiagnosticMessage(result.Message);
            }

            return "No fue posible completar la descarga XML de retenciones porque SAT no esta respondiendo correctamente en este momento.";
        }

        if (result.TotalPaquetes > 0 || result.TotalXmlRegistrados > 0)
        {
            return "Descarga XML de retenciones completada correctamente.";
        }

        if (result.EstatusSolicitud is SatRequestStatus.Aceptada or SatRequestStatus.EnProceso)
        {
            return "La solicitud XML de retenciones se envio correctamente. SAT aun no devuelve paquetes para ese rango.";
        }

        return "La descarga XML de retenciones se ejecuto, pero SAT no devolvio archivos para el rango solicitado.";
    }

    private static string BuildFriendlyDownloadErrorMessage(Exception ex)
    {
        // Falls back to an empty string so the blank check below sends a message-less exception to
        // the generic text.
        var message = ex.Message ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(message))
        {
            return "No fue posible completar la descarga XML de retenciones. Detalle: " + TrimDiagnosticMessage(message);
        }

        return "No fue posible completar la descarga XML de retenciones.";
    }

    private static string TrimDiagnosticMessage(string message)
    {
        // Replaces only the platform's Environment.NewLine sequence with a space, then trims. Text
        // over 280 characters is cut to 280 plus "...", so the result is at most 283 characters
        // long.
        var normalized = message.Replace(Environment.NewLine, " ").Trim();
        return normalized.Length <= 280 ? normalized : normalized[..280] + "...";
    }

    /// <summary>
    /// Used when the full flow stops on a failed XML request: it reports the metadata counts and
    /// points to advanced mode for repeating the XML step.
    /// </summary>
    private static string BuildFullFlowStoppedAtXmlMessage(MetadataDownloadResultDto metadataResult)
    {
        return
            $"Metadata de retenciones descargada. Registros: {metadataResult.TotalReceived}. Nuevos: {metadataResult.TotalInserted}. " +
            "La descarga XML no pudo completarse correctamente; usa Modo avanzado si necesitas repetir solo ese paso.";
    }

    /// <summary>
    /// Used when the full flow stops because SAT returned no packages and no XML yet; it suggests
    /// retrying later.
    /// </summary>
    private static string BuildFullFlowPendingXmlMessage(MetadataDownloadResultDto metadataResult)
    {
        return
            $"Metadata de retenciones descargada. Registros: {metadataResult.TotalReceived}. Nuevos: {metadataResult.TotalInserted}. " +
            "SAT aun no entrega los XML para este rango. Vuelve a ejecutar la descarga en unos minutos o usa Modo avanzado.";
    }

    /// <summary>
    /// Summary after all four stages, built from each stage's main count.
    /// </summary>
    private static string BuildFullFlowCompletedMessage(
        MetadataDownloadResultDto metadataResult,
        XmlDownloadExecutionResultDto xmlResult,
        XmlProcessingResultDto processingResult,
        RetentionReconciliationResultDto reconciliationResult)
    {
        return
            $"Descarga completada. Metadata: {metadataResult.TotalReceived}. XML registrados: {xmlResult.TotalXmlRegistrados}. " +
            $"Procesados: {processingResult.TotalProcesados}. Incidencias: {reconciliationResult.TotalIncidencias}.";
    }

    /// <summary>
    /// Selects which of the four result grids is visible. Metadata has the value 0, so it is the
    /// initial mode.
    /// </summary>
    private enum WorkspaceMode
    {
        Metadata = 0,
        Xml = 1,
        Processing = 2,
        Reconciliation = 3
    }
}
