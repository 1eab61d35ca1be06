/*
 * Runs the reports screen. The user picks a report type, fiscal year and month; LoadAsync asks the
 * report service for that report and fills Rows from it, and ExportAsync sends the report to the
 * Excel export service. _currentReport is the state those two methods share. Changing the type,
 * year or month clears it, so an export after such a change regenerates the report for the new
 * selection. Each command sets IsBusy while it works and catches exceptions, reporting them
 * through SetFeedback and StatusLabel. Importing the SAT catalog is a separate path that needs
 * only a file path.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class ReportsModuleViewModel : ModuleViewModelBase
{
    private readonly IReportService _reportService;
    private readonly IExcelExportService _excelExportService;
    private readonly ISatProductCatalogService _satProductCatalogService;
    private readonly IConfigurationService _configurationService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Fallback folder for exports, used when the company settings have no RutaExcel.
    /// </summary>
    private readonly string _excelDirectory;
    private ReportTypeOptionViewModel _selectedReportType;
    private int _ejercicio;
    private int _mes;
    /// <summary>
    /// Null means no report exists for the current selection. LoadAsync and ExportAsync fill it,
    /// and the type, year and month setters clear it.
    /// </summary>
    private ReportResultDto? _currentReport;
    private string _lastFilePath = string.Empty;

    public ReportsModuleViewModel(
        IReportService reportService,
        IExcelExportService excelExportService,
        ISatProductCatalogService satProductCatalogService,
        IConfigurationService configurationService,
        ApplicationSessionState sessionState,
        string excelDirectory)
        : base("Reportes y Excel", "Consultas base y exportacion a Excel con ClosedXML.", "Listo")
    {
        _reportService = reportService;
        _excelExportService = excelExportService;
        _satProductCatalogService = satProductCatalogService;
        _configurationService = configurationService;
        _sessionState = sessionState;
        _excelDirectory = excelDirectory;
        // A session year of 0 or below falls back to the current year. A session month outside
        // 1..12, such as 0 or 13, falls back to the current month.
        _ejercicio = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        _mes = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;

        ReportTypes = new ObservableCollection<ReportTypeOptionViewModel>
        {
            new("Emitidos", "Emitidos por periodo"),
            new("Recibidos", "Recibidos por periodo"),
            new("Cancelados", "Cancelados"),
            new("Diferencias", "Diferencias"),
            new("Incidencias", "Incidencias"),
            new("ResumenMensual", "Resumen mensual"),
            new("GastosAgrupados", "Gastos por agrupador SAT"),
        };
        // Starts on the first option, Emitidos, so SelectedReportType is not null before any
        // binding sets it.
        _selectedReportType = ReportTypes[0];

        LoadReportCommand = new AsyncRelayCommand(_ => LoadAsync());
        ExportExcelCommand = new AsyncRelayCommand(_ => ExportAsync());
        // The command parameter is turned into a string. A null parameter reaches
        // ImportCatalogAsync as null and is stopped by its guard.
        ImportCatalogCommand = new AsyncRelayCommand(path => ImportCatalogAsync(path?.ToString()));
        // Must run after _ejercicio is set, because LoadPeriods adds that year when it falls
        // outside the default range.
        LoadPeriods();
    }

    public ObservableCollection<ReportRowItemViewModel> Rows { get; } = new();
    public ObservableCollection<int> AvailableYears { get; } = new();
    public ObservableCollection<PeriodOptionViewModel> AvailableMonths { get; } = new();
    public ObservableCollection<ReportTypeOptionViewModel> ReportTypes { get; }

    public ReportTypeOptionViewModel SelectedReportType
    {
        get => _selectedReportType;
        set
        {
            // Runs only when the value actually changes. The Is* flags are computed from the
            // selection, so they are raised here by hand.
            if (SetProperty(ref _selectedReportType, value))
            {
                _currentReport = null;
                OnPropertyChanged(nameof(IsExpenseGroupReport));
                OnPropertyChanged(nameof(IsMonthlySummaryReport));
                OnPropertyChanged(nameof(IsAggregateReport));
            }
        }
    }

    public int Ejercicio
    {
        get => _ejercicio;
        set
        {
            if (SetProperty(ref _ejercicio, value))
            {
                _currentReport = null;
            }
        }
    }

    public int Mes
    {
        get => _mes;
        set
        {
            if (SetProperty(ref _mes, value))
            {
                _currentReport = null;
            }
        }
    }
    /// <summary>Ruta del ultimo archivo Excel generado en la sesion.</summary>
    public string LastFilePath { get => _lastFilePath; private set => SetProperty(ref _lastFilePath, value); }

    /// <summary>
    /// The comparison ignores case. A null selection gives false through the null-conditional
    /// access.
    /// </summary>
    public bool IsExpenseGroupReport => string.Equals(SelectedReportType?.Value, "GastosAgrupados", StringComparison.OrdinalIgnoreCase);
    public bool IsMonthlySummaryReport => string.Equals(SelectedReportType?.Value, "ResumenMensual", StringComparison.OrdinalIgnoreCase);
    public bool IsAggregateReport => IsExpenseGroupReport || IsMonthlySummaryReport;

    public AsyncRelayCommand LoadReportCommand { get; }
    public AsyncRelayCommand ExportExcelCommand { get; }
    public AsyncRelayCommand ImportCatalogCommand { get; }

    /// <summary>
    /// Uses the current Ejercicio and Mes values, so the details follow the present selection
    /// rather than the loaded report's period.
    /// </summary>
    public async Task<IReadOnlyCollection<ExpenseGroupDetailItemViewModel>> GetExpenseGroupDetailsAsync(string agrupadorCodigo)
    {
        var details = await _reportService.GetExpenseGroupDetailsAsync(_sessionState.EmpresaFiscalId, Ejercicio, Mes, agrupadorCodigo);
        return details.Select(item => new ExpenseGroupDetailItemViewModel(item)).ToArray();
    }

    /// <summary>
    /// If today is in year Y, the list holds 2020 through Y+2. A session year outside that range,
    /// such as 2018, is appended at the end, so the list is then out of order.
    /// </summary>
    private void LoadPeriods()
    {
        AvailableYears.Clear();
        for (var year = 2020; year <= DateTime.Today.Year + 2; year++)
            AvailableYears.Add(year);
        if (!AvailableYears.Contains(Ejercicio))
            AvailableYears.Add(Ejercicio);

        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
        AvailableMonths.Clear();
        // Month value 0 stands for all periods and is passed to the services as Mes like any other
        // month.
        AvailableMonths.Add(new PeriodOptionViewModel(0, "Todos los periodos"));
        for (var month = 1; month <= 12; month++)
            AvailableMonths.Add(new PeriodOptionViewModel(month, $"{month:00} - {culture.DateTimeFormat.GetMonthName(month)}"));
    }

    private async Task LoadAsync()
    {
        // Cleared before the try, so a failed load leaves the grid empty. _currentReport is only
        // reassigned if GenerateAsync returns, so on failure it keeps its previous value.
        Rows.Clear();
        try
        {
            IsBusy = true;
            _currentReport = await _reportService.GenerateAsync(_sessionState.EmpresaFiscalId, Ejercicio, Mes, SelectedReportType.Value);
            foreach (var row in _currentReport.Rows)
            {
                Rows.Add(new ReportRowItemViewModel(row));
            }

            SetFeedback($"Reporte {_currentReport.Title} cargado con {_currentReport.Rows.Count} registros.", true);
            StatusLabel = "Reporte listo";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible generar el reporte: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ExportAsync()
    {
        try
        {
            IsBusy = true;
            // Reuses the report already loaded for this selection. It generates one only when
            // nothing is cached, for example right after the selection changed.
            if (_currentReport is null)
            {
                _currentReport = await _reportService.GenerateAsync(_sessionState.EmpresaFiscalId, Ejercicio, Mes, SelectedReportType.Value);
            }

            // An EmpresaFiscalId of 0 or below skips the settings lookup, so the export uses
            // _excelDirectory.
            var companySettings = _sessionState.EmpresaFiscalId > 0
                ? await _configurationService.GetByEmpresaFiscalIdAsync(_sessionState.EmpresaFiscalId)
                : null;
            // A null, empty or whitespace RutaExcel falls back to _excelDirectory. A non-empty
            // path is trimmed before use.
            var baseDirectory = string.IsNullOrWhiteSpace(companySettings?.RutaExcel)
                ? _excelDirectory
                : companySettings.RutaExcel.Trim();

            // The report type value and the Windows user name are passed along with the report for
            // the exporter to use.
            var result = await _excelExportService.ExportAsync(_sessionState.EmpresaFiscalId, baseDirectory, SelectedReportType.Value, _currentReport, Environment.UserName);
            LastFilePath = result.FilePath;
            SetFeedback(result.Message, true);
            StatusLabel = "Exportado";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible exportar a Excel: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ImportCatalogAsync(string? filePath)
    {
        // A blank path returns early with review feedback, without setting IsBusy or calling the
        // catalog service.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            SetFeedback("Selecciona el archivo XLSX del catalogo SAT para importarlo.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Importando catalogo";
            var result = await _satProductCatalogService.ImportFromExcelAsync(filePath, Environment.UserName);
            SetFeedback(result.Message, true);
            StatusLabel = "Catalogo listo";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible importar el catalogo SAT: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Value is the key sent to the report and export services and matched by the Is* flags. Label is
/// the text shown for the option.
/// </summary>
public sealed class ReportTypeOptionViewModel
{
    public ReportTypeOptionViewModel(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }
}
