/*
 * Lets the user bring CFDI metadata for a date range and an issued or received side into the
 * module in one of three ways: a service query, an import of paths the caller supplies, or a load
 * of records already stored locally. Every entry point first checks the license, then runs
 * ValidateQuery, and only then builds a MetadataQueryDto from the date, source and RFC fields plus
 * the session company. Each successful run replaces Results and the counters from the returned
 * data. Query and import also resolve a storage folder before calling the service. Session state
 * is read on every call rather than copied, while the default date range is seeded once, in the
 * constructor.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class MetadataDownloadModuleViewModel : ModuleViewModelBase
{
    private readonly IMetadataDownloadService _metadataDownloadService;
    private readonly IConfigurationService _configurationService;
    private readonly ApplicationSessionState _sessionState;
    private readonly string _storageDirectory;
    /// <summary>
    /// Clamped to at least 1 in the constructor. ValidateQuery treats it as an exclusive limit on
    /// the day span between the two dates.
    /// </summary>
    private readonly int _maxRangeDays;
    private DateTime _fechaInicial;
    private DateTime _fechaFinal;
    private bool _includeRetenciones;
    private MetadataSourceOptionViewModel _selectedSource;
    private int _totalRegistros;
    private int _totalNuevos;
    private int _totalDuplicados;
    private string _rfcFiltro = string.Empty;
    private string _sourceFilePath = string.Empty;

    public ObservableCollection<MetadataSourceOptionViewModel> SourceOptions { get; }

    public ObservableCollection<MetadataItemViewModel> Results { get; } = new();

    public MetadataDownloadModuleViewModel(
        IMetadataDownloadService metadataDownloadService,
        IConfigurationService configurationService,
        ApplicationSessionState sessionState,
        string storageDirectory,
        int maxRangeDays)
        : base(
            "Descarga de Metadata",
            "Consulta CFDI emitidos o recibidos por periodo, con almacenamiento local y persistencia SQL.",
            "Listo para consultar")
    {
        _metadataDownloadService = metadataDownloadService;
        _configurationService = configurationService;
        _sessionState = sessionState;
        _storageDirectory = storageDirectory;
        // A zero or negative setting becomes 1, so a single-day range (span 0) still passes
        // ValidateQuery.
        _maxRangeDays = Math.Max(1, maxRangeDays);

        SourceOptions =
        [
            new MetadataSourceOptionViewModel(CfdiSourceType.Emitido, "Emitidos"),
            new MetadataSourceOptionViewModel(CfdiSourceType.Recibido, "Recibidos")
        ];

        // Emitidos is the default side because it is the first option added.
        _selectedSource = SourceOptions[0];
        // Uses the session month only when it is between 1 and 12, and the session year only when
        // it is positive; otherwise today's month or year is used.
        var seedMonth = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;
        var seedYear = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        // The range starts on the first day of the seeded month.
        _fechaInicial = new DateTime(seedYear, seedMonth, 1);
        // DaysInMonth accounts for leap years, so month 2 of a leap year ends on the 29th.
        var monthEnd = new DateTime(seedYear, seedMonth, DateTime.DaysInMonth(seedYear, seedMonth));
        // The end is capped at today. If the seeded month is the current one, the range runs from
        // the 1st to today. If the seeded month lies in the future, the end falls before the start
        // and ValidateQuery reports the range as invalid.
        _fechaFinal = monthEnd > DateTime.Today ? DateTime.Today : monthEnd;

        // Both commands discard their parameter and call the private flows. Import is instead
        // exposed as a public method because the caller must supply the paths.
        QueryCommand = new AsyncRelayCommand(_ => QueryAsync());
        LoadStoredCommand = new AsyncRelayCommand(_ => LoadStoredAsync());

        SummaryLines.Add("Usa el flujo principal SAT por e.firma para no mezclar integracion experimental con el proceso estable.");
        SummaryLines.Add("Guarda metadata nueva en la base local y registra bitacora SAT por ejecucion.");
        SummaryLines.Add("Si el servicio SAT real no esta disponible, el mock sigue funcionando de forma explicita.");
    }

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

    public int TotalRegistros
    {
        get => _totalRegistros;
        private set => SetProperty(ref _totalRegistros, value);
    }

    public int TotalNuevos
    {
        get => _totalNuevos;
        private set => SetProperty(ref _totalNuevos, value);
    }

    public int TotalDuplicados
    {
        get => _totalDuplicados;
        private set => SetProperty(ref _totalDuplicados, value);
    }

    public string SourceFilePath
    {
        get => _sourceFilePath;
        private set => SetProperty(ref _sourceFilePath, value);
    }

    public AsyncRelayCommand QueryCommand { get; }

    public AsyncRelayCommand LoadStoredCommand { get; }

    /// <summary>
    /// Runs the same license and validation gates as the other flows, then rejects an empty path
    /// list. With bad dates and no paths, the user therefore sees the date errors first. Progress
    /// stays indeterminate for the whole import, and the service's own message is shown as
    /// feedback.
    /// </summary>
    public async Task ImportMetadataAsync(IReadOnlyCollection<string> selectedPaths)
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateQuery();
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        if (selectedPaths.Count == 0)
        {
            SetFeedback("No se selecciono ninguna carpeta o archivo de metadata para importar.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            // IsBusy is raised inside the try, so the finally block clears it and the progress bar
            // even when the service throws.
            IsBusy = true;
            StatusLabel = "Importando";
            SetProgress("Leyendo archivos de metadata descargados desde portal SAT...", 0, isIndeterminate: true);
            var query = BuildQuery();
            var metadataStorageDirectory = await ResolveMetadataStorageDirectoryAsync();
            // The Windows user name is passed to the service as the user for this run.
            var result = await _metadataDownloadService.ImportFromFilesAsync(query, selectedPaths, metadataStorageDirectory, Environment.UserName);

            ReplaceResults(result.Records);
            TotalRegistros = result.TotalReceived;
            TotalNuevos = result.TotalInserted;
            TotalDuplicados = result.TotalSkipped;
            // A null source path is shown as an empty string.
            SourceFilePath = result.SourceFilePath ?? string.Empty;
            SetProgress("Importacion terminada.", 100, isIndeterminate: false);
            SetFeedback(result.Message, true);
            StatusLabel = "Importacion local";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible importar metadata SAT: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Reports fixed progress steps (15, 30, 85, 100) around a service call that shows
    /// indeterminate progress, because its duration is unknown. Any exception is turned into error
    /// feedback and status.
    /// </summary>
    private async Task QueryAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateQuery();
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
            SetProgress("Preparando consulta SAT...", 15, false);
            var query = BuildQuery();
            SetProgress("Resolviendo carpeta de trabajo...", 30, false);
            var metadataStorageDirectory = await ResolveMetadataStorageDirectoryAsync();
            SetProgress("Consultando SAT. Esto puede tardar varios minutos...", 0, isIndeterminate: true);
            var result = await _metadataDownloadService.ExecuteAsync(query, metadataStorageDirectory, Environment.UserName);

            SetProgress("Integrando metadata en la base local...", 85, false);
            ReplaceResults(result.Records);
            TotalRegistros = result.TotalReceived;
            TotalNuevos = result.TotalInserted;
            TotalDuplicados = result.TotalSkipped;
            SourceFilePath = result.SourceFilePath ?? string.Empty;
            SetProgress("Consulta terminada.", 100, false);
            // The run is reported as successful even when the service message mentions an error;
            // BuildFriendlyMetadataFeedback only appends a hint in that case.
            SetFeedback(BuildFriendlyMetadataFeedback(result), true);
            // The status tells the user whether the result came from the mock service or from a
            // real query.
            StatusLabel = result.IsMock ? "Mock funcional" : "Consulta SAT";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible consultar metadata: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Configuration is looked up only for a positive company id. A non-blank RutaLogs is trimmed
    /// and used as the base folder; otherwise the constructor's directory is used. Either way,
    /// SatMetadata is appended, so a RutaLogs of "  X  " yields X\SatMetadata.
    /// </summary>
    private async Task<string> ResolveMetadataStorageDirectoryAsync()
    {
        var settings = _sessionState.EmpresaFiscalId > 0
            ? await _configurationService.GetByEmpresaFiscalIdAsync(_sessionState.EmpresaFiscalId)
            : null;

        var baseDirectory = string.IsNullOrWhiteSpace(settings?.RutaLogs)
            ? _storageDirectory
            : settings!.RutaLogs!.Trim();

        return Path.Combine(baseDirectory, "SatMetadata");
    }

    /// <summary>
    /// Reads previously stored records without contacting the SAT service, so no storage folder is
    /// resolved.
    /// </summary>
    private async Task LoadStoredAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        var errors = ValidateQuery();
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Cargando";
            SetProgress("Cargando metadata almacenada...", 0, isIndeterminate: true);
            var query = BuildQuery();
            // The query's fields are passed one by one. The document type is fixed to Cfdi, and
            // the sixth argument is passed as default.
            var items = await _metadataDownloadService.GetStoredAsync(
                query.EmpresaFiscalId,
                query.FechaInicial,
                query.FechaFinal,
                query.TipoConsulta,
                query.RfcFiltro,
                default,
                CfdiDocumentType.Cfdi);
            ReplaceResults(items);
            // Nothing is inserted by a load, so the new and duplicate counters are zeroed and the
            // total equals the number of rows returned.
            TotalRegistros = items.Count;
            TotalNuevos = 0;
            TotalDuplicados = 0;
            SourceFilePath = string.Empty;
            SetFeedback($"Se cargaron {items.Count} registros almacenados en la base local para el rango solicitado.", true);
            StatusLabel = "Consulta local";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible cargar metadata almacenada: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
            ClearProgress();
        }
    }

    /// <summary>
    /// Drops the time part of both dates. A blank RFC filter becomes null; any other value is
    /// trimmed and upper-cased with the invariant culture, so " aaa010101aaa " becomes
    /// "AAA010101AAA".
    /// </summary>
    private MetadataQueryDto BuildQuery()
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
    /// Clears and refills the same collection instance rather than replacing it, so bound views
    /// follow along through collection change notifications.
    /// </summary>
    private void ReplaceResults(IEnumerable<SatMetadataRecordDto> records)
    {
        Results.Clear();
        foreach (var item in records)
        {
            Results.Add(new MetadataItemViewModel(item));
        }
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so the user sees all messages
    /// joined by new lines. Dates are compared without their time part.
    /// </summary>
    private List<string> ValidateQuery()
    {
        var errors = new List<string>();

        if (_sessionState.EmpresaFiscalId <= 0)
        {
            errors.Add("Primero guarda la empresa fiscal en Configuracion para asociar la consulta.");
        }

        if (FechaFinal.Date < FechaInicial.Date)
        {
            errors.Add("El rango es invalido: la fecha final no puede ser menor que la inicial.");
        }

        if (FechaInicial.Date > DateTime.Today)
        {
            errors.Add("La fecha inicial no puede ser futura para una consulta SAT.");
        }

        if (FechaFinal.Date > DateTime.Today)
        {
            errors.Add($"La fecha final no puede ser futura. Hoy es {DateTime.Today:dd/MM/yyyy}.");
        }

        // The limit is exclusive on the span. With 31 days allowed, day 1 to day 31 of a month
        // (span 30) passes, while day 1 to the 1st of the next 31-day month (span 31) fails.
        if ((FechaFinal.Date - FechaInicial.Date).TotalDays >= _maxRangeDays)
        {
            errors.Add($"El rango maximo permitido en este bloque es de {_maxRangeDays} dias.");
        }

        // Only the trimmed length is checked; 12 or 13 characters pass regardless of content.
        if (!string.IsNullOrWhiteSpace(RfcFiltro) && (RfcFiltro.Trim().Length < 12 || RfcFiltro.Trim().Length > 13))
        {
            errors.Add("RFC filtro: captura un RFC valido de 12 o 13 caracteres.");
        }

        return errors;
    }

    /// <summary>
    /// Returns false after setting lock feedback and status. Each caller then returns at once,
    /// before validation.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
        {
            return true;
        }

        SetFeedback(_sessionState.BuildOperationalLockMessage("el flujo de metadata CFDI"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }

    /// <summary>
    /// The counts always come from the result's totals. The service message itself is only
    /// searched, case-insensitively, for "No fue posible" or "error"; a match adds a pointer to the
    /// log or the source file.
    /// </summary>
    private static string BuildFriendlyMetadataFeedback(MetadataDownloadResultDto result)
    {
        var message = $"Consulta metadata completada. Registros: {result.TotalReceived}. Nuevos: {result.TotalInserted}. Sin cambios: {result.TotalSkipped}.";
        if (result.Message.Contains("No fue posible", StringComparison.OrdinalIgnoreCase) ||
            result.Message.Contains("error", StringComparison.OrdinalIgnoreCase))
        {
            message += " Revisa la bitacora SAT o el archivo fuente para el detalle tecnico.";
        }

        return message;
    }
}

/// <summary>
/// Read-only row for the results grid, built once from a record. Null optional texts become empty
/// strings. The document type is shown as "Retencion" only for Retencion and as "CFDI" for every
/// other value.
/// </summary>
public sealed class MetadataItemViewModel
{
    public MetadataItemViewModel(SatMetadataRecordDto dto)
    {
        UUID = dto.UUID;
        TipoDocumento = dto.TipoDocumento == CfdiDocumentType.Retencion ? "Retencion" : "CFDI";
        RFCEmisor = dto.RFCEmisor;
        NombreEmisor = dto.NombreEmisor ?? string.Empty;
        RFCReceptor = dto.RFCReceptor;
        NombreReceptor = dto.NombreReceptor ?? string.Empty;
        FechaEmision = dto.FechaEmision;
        FechaCertificacion = dto.FechaCertificacion;
        Total = dto.Total;
        EstatusComprobante = dto.EstatusComprobante ?? string.Empty;
        EfectoComprobante = dto.EfectoComprobante ?? string.Empty;
        PacCertifico = dto.PacCertifico ?? string.Empty;
    }

    public string UUID { get; }
    public string TipoDocumento { get; }
    public string RFCEmisor { get; }
    public string NombreEmisor { get; }
    public string RFCReceptor { get; }
    public string NombreReceptor { get; }
    public DateTime FechaEmision { get; }
    public DateTime? FechaCertificacion { get; }
    public decimal Total { get; }
    public string EstatusComprobante { get; }
    public string EfectoComprobante { get; }
    public string PacCertifico { get; }
}

/// <summary>
/// Pairs a source type with its display label for the issued or received selector; the query uses
/// Value.
/// </summary>
public sealed class MetadataSourceOptionViewModel
{
    public MetadataSourceOptionViewModel(CfdiSourceType value, string label)
    {
        Value = value;
        Label = label;
    }

    public CfdiSourceType Value { get; }

    public string Label { get; }
}
