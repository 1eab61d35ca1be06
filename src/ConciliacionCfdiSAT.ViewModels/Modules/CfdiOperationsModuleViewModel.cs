/*
 * Drives one screen for the CFDI workflow: downloading metadata, requesting XML packages,
 * processing pending XML and reconciling. These can run step by step through four commands, or in
 * one run through ExecuteDownloadCommand. Each command first checks the session's operational
 * license, then validates the date range and RFC filter, then calls the matching service with
 * directories taken from company settings or from constructor defaults. Each result set replaces
 * one of four observable collections and switches a private workspace mode, whose four visibility
 * flags tell the view which set to show. The full run chains the stages in order and stops early
 * if the XML request fails or returns nothing yet, and stops before reconciliation if the range
 * crosses a month boundary.
 */
namespace ConciliacionCfdiSAT.ViewModels.Modules;

using System.Collections.ObjectModel;
using System.IO;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

/// <summary>
/// Counters, the last SAT request id and the workspace title have private setters, so only the
/// command methods and the result loaders below change them; every change goes through SetProperty
/// so bound views are notified.
/// </summary>
public sealed class CfdiOperationsModuleViewModel : ModuleViewModelBase
{
    /// <summary>
    /// Selects which result collection the view shows. Only SetWorkspaceMode assigns it, so the
    /// four visibility flags are always notified together.
    /// </summary>
    private enum WorkspaceMode
    {
        Metadata,
        Xml,
        Processing,
        Reconciliation
    }

    private readonly IMetadataDownloadService _metadataDownloadService;
    private readonly IXmlDownloadService _xmlDownloadService;
    private readonly IXmlProcessingService _xmlProcessingService;
    private readonly IReconciliationService _reconciliationService;
    private readonly IConfigurationService _configurationService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Fallback directories, used whenever the company's stored configuration leaves the matching
    /// path blank or when no company is selected.
    /// </summary>
    private readonly string _logsDirectory;
    private readonly string _zipDirectory;
    private readonly string _xmlDirectory;
    /// <summary>
    /// Both limits are clamped to at least 1 in the constructor. A range passes only when its day
    /// difference is strictly below the limit.
    /// </summary>
    private readonly int _maxMetadataRangeDays;
    private readonly int _maxXmlRangeDays;

    private DateTime _fechaInicial;
    private DateTime _fechaFinal;
    private MetadataSourceOptionViewModel _selectedSource;
    private int _totalMetadata;
    private int _totalMetadataNuevos;
    private int _totalSolicitudesXml;
    private int _totalXmlRegistrados;
    private int _totalProcesados;
    private int _totalConError;
    private int _totalIncidencias;
    private bool _isAdvancedModeEnabled;
    /// <summary>
    /// Starts on Metadata, to match the initial WorkspaceTitle.
    /// </summary>
    private WorkspaceMode _workspaceMode = WorkspaceMode.Metadata;
    private string _rfcFiltro = string.Empty;
    private string _ultimaSolicitudSatId = string.Empty;
    private string _workspaceTitle = "Metadata CFDI";

    public CfdiOperationsModuleViewModel(
        IMetadataDownloadService metadataDownloadService,
        IXmlDownloadService xmlDownloadService,
        IXmlProcessingService xmlProcessingService,
        IReconciliationService reconciliationService,
        IConfigurationService configurationService,
        ApplicationSessionState sessionState,
        string logsDirectory,
        string zipDirectory,
        string xmlDirectory,
        int maxMetadataRangeDays,
        int maxXmlRangeDays)
        : base(
            "Operacion CFDI",
            "Pantalla unificada para metadata, XML, procesamiento y conciliacion del flujo CFDI principal.",
            "Listo para operar")
    {
        _metadataDownloadService = metadataDownloadService;
        _xmlDownloadService = xmlDownloadService;
        _xmlProcessingService = xmlProcessingService;
        _reconciliationService = reconciliationService;
        _configurationService = configurationService;
        _sessionState = sessionState;
        _logsDirectory = logsDirectory;
        _zipDirectory = zipDirectory;
        _xmlDirectory = xmlDirectory;
        // A zero or negative limit becomes 1. With the ">=" check in ValidateCommonRange, that
        // allows only ranges whose start and end fall on the same day.
        _maxMetadataRangeDays = Math.Max(1, maxMetadataRangeDays);
        _maxXmlRangeDays = Math.Max(1, maxXmlRangeDays);

        SourceOptions = new ObservableCollection<MetadataSourceOptionViewModel>
        {
            new(CfdiSourceType.Emitido, "Emitidos"),
            new(CfdiSourceType.Recibido, "Recibidos")
        };
        // Defaults to the first option, Emitido.
        _selectedSource = SourceOptions[0];

        // Falls back to today's month and year when the session holds no valid fiscal period, so
        // the screen always opens on a whole calendar month.
        var month = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;
        var year = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        _fechaInicial = new DateTime(year, month, 1);
        var monthEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        // The end is capped at today. For the current month, the range runs from day 1 to today.
        // If the session month lies in the future, the end lands before the start, and
        // ValidateCommonRange then reports it instead of querying.
        _fechaFinal = monthEnd > DateTime.Today ? DateTime.Today : monthEnd;

        // Each command ignores its parameter and wraps one parameterless method.
        DownloadMetadataCommand = new AsyncRelayCommand(_ => DownloadMetadataAsync());
        DownloadXmlCommand = new AsyncRelayCommand(_ => DownloadXmlAsync());
        ProcessPendingCommand = new AsyncRelayCommand(_ => ProcessPendingAsync());
        ReconcileCommand = new AsyncRelayCommand(_ => ReconcileAsync());
        ExecuteDownloadCommand = new AsyncRelayCommand(_ => ExecuteDownloadAsync());

        SummaryLines.Add("Concentra el flujo operativo CFDI principal en una sola vista de trabajo.");
        SummaryLines.Add("Mantiene la descarga estable por e.firma sin mezclar automatizaciones aisladas.");
        SummaryLines.Add("La reclasificacion queda separada para no contaminar la operacion diaria.");
    }

    public ObservableCollection<MetadataSourceOptionViewModel> SourceOptions { get; }

    public ObservableCollection<MetadataItemViewModel> MetadataResults { get; } = [];

    public ObservableCollection<XmlDownloadRequestItemViewModel> XmlResults { get; } = [];

    public ObservableCollection<XmlPendingItemViewModel> ProcessingResults { get; } = [];

    public ObservableCollection<ReconciliationDetailItemViewModel> ReconciliationResults { get; } = [];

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

    public int TotalSolicitudesXml
    {
        get => _totalSolicitudesXml;
        private set => SetProperty(ref _totalSolicitudesXml, value);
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
            // Notifies the derived IsAdvancedActionsVisible only when the value really changed.
            if (!SetProperty(ref _isAdvancedModeEnabled, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsAdvancedActionsVisible));
        }
    }

    /// <summary>
    /// Derived from IsAdvancedModeEnabled and raised by its setter, since it has no backing field
    /// of its own.
    /// </summary>
    public bool IsAdvancedActionsVisible => IsAdvancedModeEnabled;

    public string WorkspaceTitle
    {
        get => _workspaceTitle;
        private set => SetProperty(ref _workspaceTitle, value);
    }

    /// <summary>
    /// These four flags are computed from _workspaceMode, so exactly one is true at any time.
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
    /// Runs metadata, XML, processing and reconciliation in sequence for the same range, source and
    /// RFC filter. Each stage's result replaces its collection and switches the workspace, so the
    /// view ends on the last stage reached.
    /// </summary>
    private async Task ExecuteDownloadAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        // Uses the smaller limit so that both download stages accept the range. For example, a
        // metadata limit of 30 and an XML limit of 7 gives 7.
        var validationErrors = ValidateCommonRange(Math.Min(_maxMetadataRangeDays, _maxXmlRangeDays), "la descarga CFDI");
        if (validationErrors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, validationErrors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        // The early returns inside this block still reach the finally, so IsBusy and progress are
        // reset on every exit after this point.
        try
        {
            IsBusy = true;
            StatusLabel = "Ejecutando descarga";
            // Directories are resolved once and shared by both download stages.
            var directories = await ResolveAllDirectoriesAsync();

            SetProgress("1/4 Descargando metadata CFDI...", 10, true);
            var metadataResult = await _metadataDownloadService.ExecuteAsync(
                BuildMetadataQuery(),
                directories.LogsDirectory,
                Environment.UserName);

            ReplaceMetadataResults(metadataResult.Records);
            TotalMetadata = metadataResult.TotalReceived;
            TotalMetadataNuevos = metadataResult.TotalInserted;

            SetProgress("2/4 Descargando XML CFDI...", 35, true);
            // The last argument is false here and true in DownloadXmlAsync; everything else
            // matches the standalone XML call.
            var xmlResult = await _xmlDownloadService.ExecuteAsync(
                BuildXmlQuery(),
                directories.ZipDirectory,
                directories.XmlDirectory,
                Environment.UserName,
                false);

            UltimaSolicitudSatId = xmlResult.SolicitudSatId;
            TotalXmlRegistrados = xmlResult.TotalXmlRegistrados;
            // Reloading overwrites TotalXmlRegistrados with the sum over all stored requests in
            // the range and may replace UltimaSolicitudSatId, so those values end up reflecting
            // the request list, not just this download.
            await LoadXmlRequestsAsync();

            // A failed or rejected request ends the run after metadata; processing and
            // reconciliation are not attempted.
            if (xmlResult.EstatusSolicitud is SatRequestStatus.Error or SatRequestStatus.Rechazada)
            {
                SetFeedback(BuildFullFlowStoppedAtXmlMessage(metadataResult, xmlResult), false);
                StatusLabel = "Con incidencias";
                return;
            }

            // With no packages and no registered XML, there is nothing new to process yet, so the
            // run stops with a pending status rather than an error.
            if (xmlResult.TotalPaquetes <= 0 && xmlResult.TotalXmlRegistrados <= 0)
            {
                SetFeedback(BuildFullFlowPendingXmlMessage(metadataResult, xmlResult), false);
                StatusLabel = "Pendiente SAT";
                return;
            }

            SetProgress("3/4 Procesando XML CFDI...", 65, true);
            // The pending list is captured before processing, because processing may clear it and
            // the view should still list what was handled.
            var pendingBefore = await _xmlProcessingService.GetPendingAsync(CancellationToken.None, CfdiDocumentType.Cfdi);
            // Every progress report is shown at a fixed 70 percent. Progress<T> raises its handler
            // through the synchronization context captured here, on the caller's thread.
            var progress = new Progress<string>(message => SetProgress(message, 70));
            var processingResult = await _xmlProcessingService.ProcessPendingAsync(Environment.UserName, progress, CancellationToken.None, CfdiDocumentType.Cfdi);
            var pending = await _xmlProcessingService.GetPendingAsync(CancellationToken.None, CfdiDocumentType.Cfdi);
            TotalProcesados = processingResult.TotalProcesados;
            TotalConError = processingResult.TotalConError;
            // If nothing remains pending afterwards, the view shows the snapshot from before
            // processing instead of an empty list.
            ReplaceProcessingResults(pending.Count > 0 ? pending : pendingBefore);

            // The common checks already passed with a tighter limit, so in practice this fails on
            // the same-month rule. Processing results are kept and reported as a partial run.
            var reconciliationErrors = ValidateReconciliationRange();
            if (reconciliationErrors.Count > 0)
            {
                SetProgress("Flujo parcial completado.", 100, false);
                SetFeedback(BuildFullFlowPartialMessage(metadataResult, xmlResult, processingResult), false);
                StatusLabel = "Conciliacion pendiente";
                return;
            }

            SetProgress("4/4 Conciliando CFDI...", 88, true);
            // Only FechaInicial's year and month are sent; the validation above guarantees that
            // FechaFinal lies in the same month.
            var reconciliationResult = await _reconciliationService.GenerateAsync(
                _sessionState.EmpresaFiscalId,
                FechaInicial.Year,
                FechaInicial.Month,
                $"Conciliacion CFDI unificada {FechaInicial:MM/yyyy}",
                Environment.UserName,
                CancellationToken.None,
                CfdiDocumentType.Cfdi);

            TotalIncidencias = reconciliationResult.TotalIncidencias;
            ReplaceReconciliationResults(reconciliationResult.Detalles);

            SetProgress("Flujo completo terminado.", 100, false);
            // Success is reported only when reconciliation found no incidents and processing had
            // no errors; the status label follows the same test.
            SetFeedback(
                BuildFullFlowCompletedMessage(metadataResult, xmlResult, processingResult, reconciliationResult),
                reconciliationResult.TotalIncidencias == 0 && processingResult.TotalConError == 0);
            StatusLabel = reconciliationResult.TotalIncidencias == 0 && processingResult.TotalConError == 0
                ? "Descarga completa"
                : "Con incidencias";
        }
        catch (Exception ex)
        {
            // Any exception from any stage lands here with the raw message. Counters and
            // collections already updated by earlier stages are left as they are.
            SetFeedback($"No fue posible ejecutar la descarga CFDI: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            // Runs on every path through the try, including the early returns.
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Uses only the metadata range limit. Validation and license failures return before IsBusy is
    /// set, so the finally does not run for them.
    /// </summary>
    private async Task DownloadMetadataAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var validationErrors = ValidateCommonRange(_maxMetadataRangeDays, "metadata CFDI");
        if (validationErrors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, validationErrors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Descargando metadata";
            SetProgress("Preparando consulta CFDI...", 20, false);
            // The logs directory carries the SatMetadata subfolder appended by
            // ResolveAllDirectoriesAsync.
            var logsDirectory = await ResolveLogsDirectoryAsync();
            SetProgress("Consultando metadata SAT...");
            var result = await _metadataDownloadService.ExecuteAsync(BuildMetadataQuery(), logsDirectory, Environment.UserName);
            ReplaceMetadataResults(result.Records);
            TotalMetadata = result.TotalReceived;
            TotalMetadataNuevos = result.TotalInserted;
            SetProgress("Metadata integrada.", 100, false);
            // Feedback is always flagged true here; BuildFriendlyMetadataFeedback only adds a hint
            // to the text when the service message mentions a failure.
            SetFeedback(BuildFriendlyMetadataFeedback(result), true);
            StatusLabel = result.IsMock ? "Mock funcional" : "Metadata CFDI";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible consultar metadata CFDI: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Uses only the XML range limit. After the download, the request list for the whole range is
    /// reloaded, which switches the workspace to Xml.
    /// </summary>
    private async Task DownloadXmlAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var validationErrors = ValidateCommonRange(_maxXmlRangeDays, "XML CFDI");
        if (validationErrors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, validationErrors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Descargando XML";
            SetProgress("Resolviendo carpetas CFDI...", 20, false);
            var (zipDirectory, xmlDirectory) = await ResolveStorageDirectoriesAsync();
            SetProgress("Solicitando XML SAT...");
            var result = await _xmlDownloadService.ExecuteAsync(BuildXmlQuery(), zipDirectory, xmlDirectory, Environment.UserName, true);
            UltimaSolicitudSatId = result.SolicitudSatId;
            TotalXmlRegistrados = result.TotalXmlRegistrados;
            await LoadXmlRequestsAsync();
            SetProgress("XML integrados.", 100, false);
            // Flagged true for every status except Error and Rechazada, so a request still waiting
            // on SAT counts as successful.
            SetFeedback(
                BuildDownloadFeedback(result),
                result.EstatusSolicitud is not (SatRequestStatus.Error or SatRequestStatus.Rechazada));
            StatusLabel = result.IsMock ? "Mock funcional" : "XML CFDI";
        }
        catch (Exception ex)
        {
            // The user sees a generic message instead of the exception text; see
            // BuildFriendlyDownloadErrorMessage.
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
    /// The processing calls receive only the document type, with no dates, RFC or source, so no
    /// range validation is done before them.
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
            SetProgress("Procesando XML pendientes...");
            var pendingBefore = await _xmlProcessingService.GetPendingAsync(CancellationToken.None, CfdiDocumentType.Cfdi);
            // Progress messages here carry no percentage, unlike the full run, which pins them at
            // 70.
            var progress = new Progress<string>(message => SetProgress(message));
            var result = await _xmlProcessingService.ProcessPendingAsync(Environment.UserName, progress, CancellationToken.None, CfdiDocumentType.Cfdi);
            var pending = await _xmlProcessingService.GetPendingAsync(CancellationToken.None, CfdiDocumentType.Cfdi);
            TotalProcesados = result.TotalProcesados;
            TotalConError = result.TotalConError;
            // Same fallback as the full run: show the pre-processing snapshot when nothing is left
            // pending.
            ReplaceProcessingResults(pending.Count > 0 ? pending : pendingBefore);
            SetProgress("Procesamiento concluido.", 100, false);
            SetFeedback(result.Message, result.TotalConError == 0);
            StatusLabel = result.TotalConError == 0 ? "Procesado" : "Con incidencias";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible procesar XML CFDI: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Reconciles the month of FechaInicial. ValidateReconciliationRange requires the range to sit
    /// inside one calendar month under the metadata limit.
    /// </summary>
    private async Task ReconcileAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var validationErrors = ValidateReconciliationRange();
        if (validationErrors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, validationErrors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Conciliando";
            SetProgress("Comparando metadata y XML CFDI...");
            // The description embeds the month as MM/yyyy. For example, a FechaInicial in March
            // gives "Conciliacion CFDI unificada 03/" followed by the four-digit year.
            var result = await _reconciliationService.GenerateAsync(
                _sessionState.EmpresaFiscalId,
                FechaInicial.Year,
                FechaInicial.Month,
                $"Conciliacion CFDI unificada {FechaInicial:MM/yyyy}",
                Environment.UserName,
                CancellationToken.None,
                CfdiDocumentType.Cfdi);

            TotalIncidencias = result.TotalIncidencias;
            // Clearing and refilling, then switching to the Reconciliation workspace, is done by
            // ReplaceReconciliationResults.
            ReplaceReconciliationResults(result.Detalles);
            SetProgress("Conciliacion concluida.", 100, false);
            SetFeedback(
                $"Conciliacion CFDI completada. Registros: {result.TotalRegistros}. Incidencias: {result.TotalIncidencias}.",
                result.TotalIncidencias == 0);
            StatusLabel = result.TotalIncidencias == 0 ? "Conciliado" : "Con incidencias";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible conciliar CFDI: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// A thin wrapper; each call queries the configuration service again, with no caching between
    /// commands.
    /// </summary>
    private async Task<string> ResolveLogsDirectoryAsync()
    {
        var directories = await ResolveAllDirectoriesAsync();
        return directories.LogsDirectory;
    }

    private async Task<(string ZipDirectory, string XmlDirectory)> ResolveStorageDirectoriesAsync()
    {
        var directories = await ResolveAllDirectoriesAsync();
        return (directories.ZipDirectory, directories.XmlDirectory);
    }

    /// <summary>
    /// Per-company settings override each constructor default independently, and only when the
    /// stored value is not blank.
    /// </summary>
    private async Task<(string LogsDirectory, string ZipDirectory, string XmlDirectory)> ResolveAllDirectoriesAsync()
    {
        // With no saved company (id zero or less), the lookup is skipped and settings stays null,
        // so every path falls back to the defaults.
        var settings = _sessionState.EmpresaFiscalId > 0
            ? await _configurationService.GetByEmpresaFiscalIdAsync(_sessionState.EmpresaFiscalId)
            : null;

        // A stored value such as "  Logs  " is trimmed to "Logs" before use. A whitespace-only
        // value counts as blank and uses the default.
        var logsDirectory = string.IsNullOrWhiteSpace(settings?.RutaLogs)
            ? _logsDirectory
            : settings.RutaLogs.Trim();
        var zipDirectory = string.IsNullOrWhiteSpace(settings?.RutaZip)
            ? _zipDirectory
            : settings.RutaZip.Trim();
        var xmlDirectory = string.IsNullOrWhiteSpace(settings?.RutaXml)
            ? _xmlDirectory
            : settings.RutaXml.Trim();
        // Only the logs path gets a subfolder: "Logs" becomes Logs/SatMetadata under Path.Combine,
        // while the zip and XML paths are returned as resolved.
        return (Path.Combine(logsDirectory, "SatMetadata"), zipDirectory, xmlDirectory);
    }

    /// <summary>
    /// Dates are stripped to midnight. A blank RfcFiltro becomes null, and any other value is
    /// trimmed and upper-cased, so " abc " is sent as "ABC".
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
            TipoDocumento = CfdiDocumentType.Cfdi,
            IncludeRetenciones = false
        };
    }

    /// <summary>
    /// Built from the same fields and the same RFC normalization as the metadata query, so both
    /// download stages of the full run ask for the same range and source.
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
            TipoDocumento = CfdiDocumentType.Cfdi,
            IncludeRetenciones = false
        };
    }

    /// <summary>
    /// Lists the stored requests for the current company, range and source, and derives the
    /// counters from that list rather than from a single download.
    /// </summary>
    private async Task LoadXmlRequestsAsync()
    {
        var requests = await _xmlDownloadService.GetRequestsAsync(_sessionState.EmpresaFiscalId, FechaInicial, FechaFinal, SelectedSource.Value, CancellationToken.None, CfdiDocumentType.Cfdi);
        XmlResults.Clear();
        foreach (var request in requests)
        {
            XmlResults.Add(new XmlDownloadRequestItemViewModel(request));
        }

        TotalSolicitudesXml = requests.Count;
        // Overwrites whatever the download result set, with the sum of TotalXml across all listed
        // requests; an empty list gives 0.
        TotalXmlRegistrados = requests.Sum(item => item.TotalXml);
        // Takes the first listed request's id, and keeps the current value when the list is empty
        // or that id is null.
        UltimaSolicitudSatId = requests.FirstOrDefault()?.SolicitudSatId ?? UltimaSolicitudSatId;
        WorkspaceTitle = "Solicitudes y paquetes XML";
        SetWorkspaceMode(WorkspaceMode.Xml);
    }

    /// <summary>
    /// Clearing first means the collection reflects only the latest call. The workspace then
    /// switches so the view shows these rows.
    /// </summary>
    private void ReplaceMetadataResults(IEnumerable<SatMetadataRecordDto> records)
    {
        MetadataResults.Clear();
        foreach (var record in records)
        {
            MetadataResults.Add(new MetadataItemViewModel(record));
        }

        WorkspaceTitle = "Metadata CFDI";
        SetWorkspaceMode(WorkspaceMode.Metadata);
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
    /// Returns early when the mode is unchanged, so no notifications are raised. Otherwise all four
    /// flags are notified, because each reads the same field.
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
    /// Collects every failed rule instead of stopping at the first, so callers can show them all
    /// joined by newlines. An empty list means the range is valid.
    /// </summary>
    private List<string> ValidateCommonRange(int maxRangeDays, string area)
    {
        var errors = new List<string>();
        // A missing company is reported alongside the date errors rather than on its own.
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

        // Compares whole days. With a limit of 30, day 1 to day 30 is a difference of 29 and
        // passes, while day 1 to day 31 is 30 and fails. Note that a reversed range gives a
        // negative difference and never trips this check.
        if ((FechaFinal.Date - FechaInicial.Date).TotalDays >= maxRangeDays)
        {
            errors.Add($"El rango maximo permitido es de {maxRangeDays} dias.");
        }

        // Only the trimmed length is checked, and only when a filter is given: 12 or 13 characters
        // pass, and the content is not inspected.
        if (!string.IsNullOrWhiteSpace(RfcFiltro) && (RfcFiltro.Trim().Length is < 12 or > 13))
        {
            errors.Add("RFC filtro: captura un RFC valido de 12 o 13 caracteres.");
        }

        return errors;
    }

    /// <summary>
    /// Adds the same-month rule on top of the common checks, which run with the metadata limit.
    /// </summary>
    private List<string> ValidateReconciliationRange()
    {
        var errors = ValidateCommonRange(_maxMetadataRangeDays, "la conciliacion CFDI");
        // Compares year and month, not distance: the last day of one month to the first of the
        // next fails even though only one day apart.
        if (FechaInicial.Year != FechaFinal.Year || FechaInicial.Month != FechaFinal.Month)
        {
            errors.Add("Para conciliar CFDI desde esta vista, el rango debe quedar dentro de un mismo mes.");
        }

        return errors;
    }

    /// <summary>
    /// Called first by every command, before any validation; on failure it sets feedback and status
    /// and the command returns without touching IsBusy.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
        {
            return true;
        }

        SetFeedback(_sessionState.BuildOperationalLockMessage("el flujo CFDI"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }

    /// <summary>
    /// The order matters. Error or Rechazada wins first. Then any packages or registered XML count
    /// as success whatever the status. Then Aceptada or EnProceso means waiting on SAT. Anything
    /// else means SAT returned no files.
    /// </summary>
    private static string BuildDownloadFeedback(XmlDownloadExecutionResultDto result)
    {
        if (result.EstatusSolicitud is SatRequestStatus.Error or SatRequestStatus.Rechazada)
        {
            return "No fue posible completar la descarga XML porque SAT no esta respondiendo correctamente en este momento.";
        }

        if (result.TotalPaquetes > 0 || result.TotalXmlRegistrados > 0)
        {
            return "Descarga XML completada correctamente.";
        }

        if (result.EstatusSolicitud is SatRequestStatus.Aceptada or SatRequestStatus.EnProceso)
        {
            return "La solicitud XML se envio correctamente. SAT aun no devuelve paquetes para ese rango.";
        }

        return "La descarga XML se ejecuto, pero SAT no devolvio archivos para el rango solicitado.";
    }

    private static string BuildFriendlyDownloadErrorMessage(Exception ex)
    {
        var message = ex.Message ?? string.Empty;
        // Case-insensitive substring checks on the exception message choose between the two texts;
        // the original message is never shown.
        if (message.Contains("SAT", StringComparison.OrdinalIgnoreCase)
            || message.Contains("socket", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("HTTP", StringComparison.OrdinalIgnoreCase))
        {
            return "No fue posible completar la descarga XML porque SAT no esta respondiendo correctamente en este momento.";
        }

        return "No fue posible completar la descarga XML.";
    }

    /// <summary>
    /// The summary always lists received, inserted and skipped counts. The hint is appended when
    /// the service message contains "No fue posible" or "error" in any case.
    /// </summary>
    private static string BuildFriendlyMetadataFeedback(MetadataDownloadResultDto result)
    {
        var summary = $"Consulta metadata completada. Registros: {result.TotalReceived}. Nuevos: {result.TotalInserted}. Sin cambios: {result.TotalSkipped}.";
        if (result.Message.Contains("No fue posible", StringComparison.OrdinalIgnoreCase)
            || result.Message.Contains("error", StringComparison.OrdinalIgnoreCase))
        {
            summary += " Revisa la bitacora SAT o el archivo fuente para el detalle tecnico.";
        }

        return summary;
    }

    /// <summary>
    /// Used when the full run stops at a failed XML request. Only metadata counts are reported, and
    /// the user is pointed to Modo avanzado to repeat the XML step alone.
    /// </summary>
    private static string BuildFullFlowStoppedAtXmlMessage(MetadataDownloadResultDto metadataResult, XmlDownloadExecutionResultDto xmlResult)
    {
        return $"Metadata descargada. Registros: {metadataResult.TotalReceived}. Nuevos: {metadataResult.TotalInserted}. " +
               "La descarga XML no pudo completarse correctamente; usa Modo avanzado si necesitas repetir solo ese paso.";
    }

    /// <summary>
    /// Used when SAT has accepted the request but delivered no packages or XML yet; it advises
    /// retrying later.
    /// </summary>
    private static string BuildFullFlowPendingXmlMessage(MetadataDownloadResultDto metadataResult, XmlDownloadExecutionResultDto xmlResult)
    {
        return $"Metadata descargada. Registros: {metadataResult.TotalReceived}. Nuevos: {metadataResult.TotalInserted}. " +
               "SAT aun no entrega los XML para este rango. Vuelve a ejecutar la descarga en unos minutos o usa Modo avanzado.";
    }

    /// <summary>
    /// Used when processing finished but reconciliation was skipped because the range spans more
    /// than one month.
    /// </summary>
    private static string BuildFullFlowPartialMessage(
        MetadataDownloadResultDto metadataResult,
        XmlDownloadExecutionResultDto xmlResult,
        XmlProcessingResultDto processingResult)
    {
        return $"Descarga completada hasta procesamiento. Metadata: {metadataResult.TotalReceived}. XML registrados: {xmlResult.TotalXmlRegistrados}. " +
               $"Procesados: {processingResult.TotalProcesados}. La conciliacion desde esta vista requiere un rango dentro de un mismo mes.";
    }

    /// <summary>
    /// Summarizes all four stages. The success or failure flag is decided by the caller, not here.
    /// </summary>
    private static string BuildFullFlowCompletedMessage(
        MetadataDownloadResultDto metadataResult,
        XmlDownloadExecutionResultDto xmlResult,
        XmlProcessingResultDto processingResult,
        ConciliacionResultDto reconciliationResult)
    {
        return $"Descarga completada. Metadata: {metadataResult.TotalReceived}. XML registrados: {xmlResult.TotalXmlRegistrados}. " +
               $"Procesados: {processingResult.TotalProcesados}. Incidencias: {reconciliationResult.TotalIncidencias}.";
    }
}
