/*
 * Drives the XML download screen, where the user picks a source, a date range and an optional RFC
 * filter. Each command checks the session's operational license first, and all but the local
 * import also run the shared field validation. A command then resolves the storage folders, calls
 * the download, import or PDF service, and copies the returned counts into bindable totals. The
 * download flow ends by reloading the stored requests, so the totals shown afterwards come from
 * that reload rather than from the download result alone. Each operation sets busy, status,
 * progress and feedback, and resets busy and progress in its finally block.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class XmlDownloadModuleViewModel : ModuleViewModelBase
{
    private readonly IXmlDownloadService _xmlDownloadService;
    private readonly IConfigurationService _configurationService;
    private readonly ICfdiXmlImportService _cfdiXmlImportService;
    private readonly ICfdiPdfGenerationService _cfdiPdfGenerationService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// This is the default ZIP folder, used whenever the company configuration has no ZIP path (see
    /// ResolveStorageDirectoriesAsync).
    /// </summary>
    private readonly string _zipDirectory;
    private readonly string _xmlDirectory;
    /// <summary>
    /// Sets the largest allowed gap between the start and end dates, enforced in ValidateFields.
    /// </summary>
    private readonly int _maxRangeDays;
    private DateTime _fechaInicial;
    private DateTime _fechaFinal;
    private bool _includeRetenciones;
    private MetadataSourceOptionViewModel _selectedSource;
    private int _totalSolicitudes;
    private int _totalPaquetes;
    private int _totalXmlRegistrados;
    private int _totalPdfsGenerados;
    private string _rfcFiltro = string.Empty;
    private string _ultimaSolicitudSatId = string.Empty;

    public XmlDownloadModuleViewModel(
        IXmlDownloadService xmlDownloadService,
        IConfigurationService configurationService,
        ICfdiXmlImportService cfdiXmlImportService,
        ICfdiPdfGenerationService cfdiPdfGenerationService,
        ApplicationSessionState sessionState,
        string zipDirectory,
        string xmlDirectory,
        int maxRangeDays)
        : base(
            "Descarga de XML",
            "Solicita XML SAT, consulta estatus, descarga paquetes ZIP, descomprime y registra XML localmente.",
            "Listo para descargar")
    {
        _xmlDownloadService = xmlDownloadService;
        _configurationService = configurationService;
        _cfdiXmlImportService = cfdiXmlImportService;
        _cfdiPdfGenerationService = cfdiPdfGenerationService;
        _sessionState = sessionState;
        _zipDirectory = zipDirectory;
        _xmlDirectory = xmlDirectory;
        // Clamped to at least 1 so the range check always has a positive limit. With a limit of 1,
        // only a single-day range (start equal to end) passes.
        _maxRangeDays = Math.Max(1, maxRangeDays);

        SourceOptions = new ObservableCollection<MetadataSourceOptionViewModel>
        {
            new(CfdiSourceType.Emitido, "Emitidos"),
            new(CfdiSourceType.Recibido, "Recibidos")
        };

        _selectedSource = SourceOptions[0];
        // The default range is the session's fiscal month. It falls back to the current month or
        // year when the session values are out of range or unset. For example, month 2 of a leap
        // year gives day 1 through day 29. If that last day is after today, the end is cut back to
        // today.
        var month = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;
        var year = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        _fechaInicial = new DateTime(year, month, 1);
        var ultimoDiaFecha = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        _fechaFinal = ultimoDiaFecha > DateTime.Today ? DateTime.Today : ultimoDiaFecha;

        // The commands ignore their parameter. Each AsyncRelayCommand only blocks its own
        // re-entry, so the three commands do not share a running guard.
        DownloadCommand = new AsyncRelayCommand(_ => DownloadAsync());
        RefreshStatusCommand = new AsyncRelayCommand(_ => RefreshAsync());
        GeneratePdfCommand = new AsyncRelayCommand(_ => GeneratePdfAsync());

        SummaryLines.Add("Se apoya en metadata previamente almacenada para generar el flujo principal de descarga XML por e.firma.");
        SummaryLines.Add("El mock crea paquetes ZIP reales con XML locales y deja la traza completa en la base local.");
        SummaryLines.Add("La interfaz SAT real podra reemplazar este mock sin cambiar la pantalla.");
        SummaryLines.Add("Tambien permite generar representaciones PDF masivas a partir de los XML ya descargados.");
    }

    public ObservableCollection<XmlDownloadRequestItemViewModel> Requests { get; } = new();
    public ObservableCollection<MetadataSourceOptionViewModel> SourceOptions { get; }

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

    public bool IncludeRetenciones
    {
        get => _includeRetenciones;
        set => SetProperty(ref _includeRetenciones, value);
    }

    public MetadataSourceOptionViewModel SelectedSource
    {
        get => _selectedSource;
        set => SetProperty(ref _selectedSource, value);
    }

    /// <summary>
    /// The totals can only be set inside this view model. Each operation either replaces them or,
    /// for local import, adds to them.
    /// </summary>
    public int TotalSolicitudes
    {
        get => _totalSolicitudes;
        private set => SetProperty(ref _totalSolicitudes, value);
    }

    public int TotalPaquetes
    {
        get => _totalPaquetes;
        private set => SetProperty(ref _totalPaquetes, value);
    }

    public int TotalXmlRegistrados
    {
        get => _totalXmlRegistrados;
        private set => SetProperty(ref _totalXmlRegistrados, value);
    }

    public int TotalPdfsGenerados
    {
        get => _totalPdfsGenerados;
        private set => SetProperty(ref _totalPdfsGenerados, value);
    }

    public string UltimaSolicitudSatId
    {
        get => _ultimaSolicitudSatId;
        private set => SetProperty(ref _ultimaSolicitudSatId, value);
    }

    public AsyncRelayCommand DownloadCommand { get; }
    public AsyncRelayCommand RefreshStatusCommand { get; }
    public AsyncRelayCommand GeneratePdfCommand { get; }

    /// <summary>
    /// Imports XML files from a caller-chosen folder into the resolved XML storage folder, tagged
    /// with the selected source. Unlike the command-driven operations, it skips ValidateFields, so
    /// no company, date or RFC checks run beyond the license gate.
    /// </summary>
    public async Task ImportLocalXmlAsync(string sourceDirectory)
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Importando XML";
            SetProgress("Importando XML locales...", 0, true);

            // Only the XML folder is needed here, so the ZIP folder from the same lookup is
            // discarded.
            var (_, xmlDirectory) = await ResolveStorageDirectoriesAsync();
            var result = await _cfdiXmlImportService.ImportDirectoryAsync(
                _sessionState.EmpresaFiscalId,
                sourceDirectory,
                xmlDirectory,
                SelectedSource.Value,
                Environment.UserName);

            // Adds to the running count instead of replacing it, so importing twice shows the sum.
            // A later refresh or download overwrites it with its own figures.
            TotalXmlRegistrados += result.TotalImportados;
            SetFeedback(result.Message, true);
            StatusLabel = "XML importado";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible importar XML locales: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Runs the full download path: license gate, validation, folder lookup, the service call, then
    /// a reload of stored requests so the grid includes the new request.
    /// </summary>
    private async Task DownloadAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        // All validation problems are joined, one per line, into a single feedback message, and no
        // service is called.
        var errors = ValidateFields();
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Descargando";
            SetProgress("Resolviendo carpetas de trabajo...", 20, false);

            var (zipDirectory, xmlDirectory) = await ResolveStorageDirectoriesAsync();

            // Progress is shown as indeterminate because the service call reports no intermediate
            // progress back.
            SetProgress(
                "Solicitando XML SAT. Esto puede tardar varios minutos...",
                isIndeterminate: true);

            // BuildQuery takes a snapshot of the inputs as they stand at the moment of the call.
            var result = await _xmlDownloadService.ExecuteAsync(
                BuildQuery(),
                zipDirectory,
                xmlDirectory,
                Environment.UserName,
                true);

            SetProgress("Integrando paquetes y XML descargados...", 85, false);

            // These values from the result are shown only until RefreshAsync below recomputes
            // TotalPaquetes and TotalXmlRegistrados. The recomputed values are sums over every
            // stored request in the range, which can exceed this run's counts.
            UltimaSolicitudSatId = result.SolicitudSatId;
            TotalPaquetes = result.TotalPaquetes;
            TotalXmlRegistrados = result.TotalXmlRegistrados;

            SetProgress("Actualizando lista de solicitudes...", 95, false);
            // RefreshAsync writes its own feedback and status and clears busy and progress in its
            // own finally block. The feedback and status set below run after it and replace its
            // message.
            await RefreshAsync();

            // A Rechazada or Error status is reported as a failure in the feedback even though no
            // exception was thrown.
            var isSatDownloadError =
                result.EstatusSolicitud == SatRequestStatus.Rechazada ||
                result.EstatusSolicitud == SatRequestStatus.Error;
            SetFeedback(
                BuildDownloadFeedback(result),
                !isSatDownloadError);
            StatusLabel = result.IsMock ? "Mock funcional" : "Descarga SAT";
        }
        catch (Exception ex)
        {
            // The raw exception text is not shown to the user; it is reduced to one of two fixed
            // messages.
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
    /// Per-company configuration wins over the constructor defaults. Each path is taken, trimmed,
    /// from the stored configuration when it is non-blank, and otherwise from _zipDirectory or
    /// _xmlDirectory. With no saved company (id 0 or less), the configuration is not queried and
    /// both defaults are returned.
    /// </summary>
    private async Task<(string ZipDirectory, string XmlDirectory)> ResolveStorageDirectoriesAsync()
    {
        var configuration = _sessionState.EmpresaFiscalId > 0
            ? await _configurationService.GetByEmpresaFiscalIdAsync(_sessionState.EmpresaFiscalId)
            : null;

        var zipDirectory = string.IsNullOrWhiteSpace(configuration?.RutaZip)
            ? _zipDirectory
            : configuration.RutaZip.Trim();

        var xmlDirectory = string.IsNullOrWhiteSpace(configuration?.RutaXml)
            ? _xmlDirectory
            : configuration.RutaXml.Trim();

        return (zipDirectory, xmlDirectory);
    }

    /// <summary>
    /// Loads the stored requests for the company, date range and source, then rebuilds the grid and
    /// all totals from them.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateFields();
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Consultando";
            SetProgress("Consultando solicitudes almacenadas...", isIndeterminate: true);

            var items = await _xmlDownloadService.GetRequestsAsync(
                _sessionState.EmpresaFiscalId,
                FechaInicial,
                FechaFinal,
                SelectedSource.Value);

            // The collection is cleared and refilled in place rather than replaced, so bindings to
            // Requests stay attached.
            Requests.Clear();
            foreach (var item in items)
            {
                Requests.Add(new XmlDownloadRequestItemViewModel(item));
            }

            // All three totals are recomputed from the loaded list. For example, two requests with
            // 3 and 1 packages give a TotalPaquetes of 4.
            TotalSolicitudes = items.Count;
            TotalPaquetes = items.Sum(item => item.TotalPaquetes);
            TotalXmlRegistrados = items.Sum(item => item.TotalXml);
            // Takes the SAT id of the first item in the order the service returns them. An empty
            // result keeps the id that was shown before.
            UltimaSolicitudSatId = items.FirstOrDefault()?.SolicitudSatId ?? UltimaSolicitudSatId;
            SetFeedback($"Se cargaron {items.Count} solicitudes XML almacenadas para el rango indicado.", true);
            StatusLabel = "Consulta local";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible consultar el estado de solicitudes XML: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Generates PDF representations from stored XML for the company, date range and source,
    /// optionally narrowed to one RFC.
    /// </summary>
    private async Task GeneratePdfAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateFields();
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Generando PDF";
            SetProgress("Generando representaciones PDF...", isIndeterminate: true);

            // The RFC filter is normalized the same way as in BuildQuery: blank becomes null,
            // otherwise it is trimmed and uppercased.
            var result = await _cfdiPdfGenerationService.GenerateAsync(
                _sessionState.EmpresaFiscalId,
                _sessionState.Rfc,
                FechaInicial,
                FechaFinal,
                SelectedSource.Value,
                string.IsNullOrWhiteSpace(RfcFiltro) ? null : RfcFiltro.Trim().ToUpperInvariant(),
                Environment.UserName);

            // Replaces the count with this run's total. The service message is shown as success
            // whatever that count is.
            TotalPdfsGenerados = result.TotalGenerados;
            SetFeedback(result.Message, true);
            StatusLabel = "PDF listo";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible generar los PDF: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// The document type is always Cfdi here. Dates are cut to midnight with .Date, so any time
    /// part from the date pickers is dropped. A lowercase filter with surrounding spaces is sent
    /// uppercased and trimmed.
    /// </summary>
    private XmlDownloadQueryDto BuildQuery()
    {
        return new XmlDownloadQueryDto
        {
            EmpresaFiscalId = _sessionState.EmpresaFiscalId,
            RfcEmpresa = _sessionState.Rfc,
            NombreEmpresa = _sessionState.FiscalName,
            TipoConsulta = SelectedSource.Value,
            TipoDocumento = CfdiDocumentType.Cfdi,
            FechaInicial = FechaInicial.Date,
            FechaFinal = FechaFinal.Date,
            RfcFiltro = string.IsNullOrWhiteSpace(RfcFiltro) ? null : RfcFiltro.Trim().ToUpperInvariant(),
            IncludeRetenciones = IncludeRetenciones
        };
    }

    /// <summary>
    /// Checks run in priority order. A Rechazada or Error status wins even when counts exist;
    /// otherwise any package or XML count means success; otherwise Aceptada or EnProceso means SAT
    /// has not produced packages yet. For example, Aceptada with 0 packages and 0 XML gives the "no
    /// packages yet" message, while Aceptada with 2 packages gives "completed".
    /// </summary>
    private static string BuildDownloadFeedback(XmlDownloadExecutionResultDto result)
    {
        if (result.EstatusSolicitud == SatRequestStatus.Rechazada ||
            result.EstatusSolicitud == SatRequestStatus.Error)
        {
            return "No fue posible completar la descarga XML porque SAT no esta respondiendo correctamente en este momento.";
        }

        if (result.TotalPaquetes > 0 || result.TotalXmlRegistrados > 0)
        {
            return "Descarga XML completada correctamente.";
        }

        if (result.EstatusSolicitud == SatRequestStatus.Aceptada ||
            result.EstatusSolicitud == SatRequestStatus.EnProceso)
        {
            return "La solicitud XML se envio correctamente. SAT aun no devuelve paquetes para ese rango.";
        }

        return "La descarga XML se ejecuto, pero SAT no devolvio archivos para el rango solicitado.";
    }

    /// <summary>
    /// Picks one of two messages by a case-insensitive substring search of the exception text. Any
    /// mention of SAT, socket, timed out or HTTP counts as SAT not responding, so text containing
    /// "http" also matches. Anything else gets the generic message.
    /// </summary>
    private static string BuildFriendlyDownloadErrorMessage(Exception ex)
    {
        // The fallback to an empty string keeps the Contains calls below from running on null.
        var message = ex.Message ?? string.Empty;

        if (message.Contains("SAT", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("socket", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("HTTP", StringComparison.OrdinalIgnoreCase))
        {
            return "No fue posible completar la descarga XML porque SAT no esta respondiendo correctamente en este momento.";
        }

        return "No fue posible completar la descarga XML.";
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so the user sees all of them at
    /// once. An empty list means the inputs passed.
    /// </summary>
    private List<string> ValidateFields()
    {
        var errors = new List<string>();

        if (_sessionState.EmpresaFiscalId <= 0)
        {
            errors.Add("Primero guarda la empresa fiscal en Configuracion.");
        }

        // Compares by .Date so time-of-day parts cannot affect the result.
        if (FechaFinal.Date < FechaInicial.Date)
        {
            errors.Add("La fecha final no puede ser menor que la fecha inicial.");
        }

        if (FechaInicial.Date > DateTime.Today)
        {
            errors.Add("La fecha inicial no puede ser futura para una consulta SAT.");
        }

        if (FechaFinal.Date > DateTime.Today)
        {
            errors.Add($"La fecha final no puede ser futura. Hoy es {DateTime.Today:dd/MM/yyyy}.");
        }

        // Uses the difference in days, not the inclusive count. With a limit of 30, start on day 1
        // and end on day 30 gives 29 and passes, while end on day 31 gives 30 and is rejected. At
        // most _maxRangeDays calendar days are therefore covered.
        if ((FechaFinal.Date - FechaInicial.Date).TotalDays >= _maxRangeDays)
        {
            errors.Add($"Para descarga XML, el rango maximo configurado es de {_maxRangeDays} dias.");
        }

        // The length is checked on the trimmed text. A blank filter is allowed and means no RFC
        // filter.
        if (!string.IsNullOrWhiteSpace(RfcFiltro) && (RfcFiltro.Trim().Length is < 12 or > 13))
        {
            errors.Add("RFC filtro: captura un RFC valido de 12 o 13 caracteres.");
        }

        return errors;
    }

    /// <summary>
    /// Gate for every operation. When the session license does not allow work, it shows the
    /// session's lock message and sets the status to "Licencia requerida"; the caller then returns
    /// without doing anything else.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
        {
            return true;
        }

        SetFeedback(_sessionState.BuildOperationalLockMessage("el flujo de XML CFDI"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }
}

/// <summary>
/// Read-only grid row copied once from the service DTO, with enum values turned into their names
/// for display. It does not reflect later changes to the stored request.
/// </summary>
public sealed class XmlDownloadRequestItemViewModel
{
    public XmlDownloadRequestItemViewModel(XmlDownloadRequestStatusDto dto)
    {
        SolicitudDescargaId = dto.SolicitudDescargaId;
        SolicitudSatId = dto.SolicitudSatId;
        TipoConsulta = dto.TipoConsulta.ToString();
        FechaInicial = dto.FechaInicial;
        FechaFinal = dto.FechaFinal;
        EstatusSolicitud = dto.EstatusSolicitud.ToString();
        MensajeSat = dto.MensajeSat;
        FechaSolicitud = dto.FechaSolicitud;
        TotalPaquetes = dto.TotalPaquetes;
        TotalXml = dto.TotalXml;
    }

    public long SolicitudDescargaId { get; }
    public string SolicitudSatId { get; }
    public string TipoConsulta { get; }
    public DateTime FechaInicial { get; }
    public DateTime FechaFinal { get; }
    public string EstatusSolicitud { get; }
    public string MensajeSat { get; }
    public DateTime FechaSolicitud { get; }
    public int TotalPaquetes { get; }
    public int TotalXml { get; }
}
