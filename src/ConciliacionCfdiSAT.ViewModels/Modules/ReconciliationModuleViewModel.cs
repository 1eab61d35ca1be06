using System.Collections.ObjectModel;
using System.Globalization;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

/// <summary>
/// Selectable period entry. A blank or null short label falls back to the full label, and
/// IsSelected raises change notifications through SetProperty.
/// </summary>
public sealed class PeriodOptionViewModel : ObservableObject
{
    private bool _isSelected;

    public PeriodOptionViewModel(int value, string label, string? shortLabel = null, bool isSelected = false)
    {
        Value = value;
        Label = label;
        ShortLabel = string.IsNullOrWhiteSpace(shortLabel) ? label : shortLabel;
        _isSelected = isSelected;
    }

    public int Value { get; }

    public string Label { get; }

    public string ShortLabel { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// Label and source type for a selector. Value is nullable, so an option may carry no source type.
/// </summary>
public sealed class ReclassificationSourceOptionViewModel
{
    public ReclassificationSourceOptionViewModel(CfdiSourceType? value, string label)
    {
        Value = value;
        Label = label;
    }

    public CfdiSourceType? Value { get; }

    public string Label { get; }
}

/// <summary>
/// Read-only grid row copied field by field from a reconciliation detail.
/// </summary>
public sealed class ReconciliationDetailItemViewModel
{
    public ReconciliationDetailItemViewModel(ConciliacionDetalleDto dto)
    {
        UUID = dto.UUID;
        TipoIncidencia = dto.TipoIncidencia;
        ImporteMetadata = dto.ImporteMetadata;
        ImporteXml = dto.ImporteXml;
        Observaciones = dto.Observaciones;
        Atendida = dto.Atendida;
    }

    public string UUID { get; }
    public string TipoIncidencia { get; }
    public decimal ImporteMetadata { get; }
    public decimal ImporteXml { get; }
    public string Observaciones { get; }
    public bool Atendida { get; }
}

public sealed class ReconciliationModuleViewModel : ModuleViewModelBase
{
    private readonly IReconciliationService _reconciliationService;
    private readonly ApplicationSessionState _sessionState;
    private int _ejercicio;
    private int _mes;
    private int _totalRegistros;
    private int _totalIncidencias;
    private string _observaciones = string.Empty;
    private string _estatusConciliacion = string.Empty;

    public ObservableCollection<ReconciliationDetailItemViewModel> Details { get; } = new();

    public ObservableCollection<int> AvailableYears { get; } = new();

    public ObservableCollection<PeriodOptionViewModel> AvailableMonths { get; } = new();

    public ReconciliationModuleViewModel(
        IReconciliationService reconciliationService,
        ApplicationSessionState sessionState)
        : base(
            "Conciliacion",
            "Genera conciliacion basica por periodo y lista incidencias detectadas.",
            "Listo para conciliar")
    {
        _reconciliationService = reconciliationService;
        _sessionState = sessionState;
        // Same seeding rule as the metadata module: a positive session year and a session month
        // between 1 and 12 are kept; otherwise today's values are used.
        _ejercicio = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        _mes = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;
        GenerateCommand = new AsyncRelayCommand(_ => GenerateAsync());
        LoadCommand = new AsyncRelayCommand(_ => LoadAsync());
        // Must run after Ejercicio is seeded, because LoadPeriods adds that year to the list when
        // it falls outside the default range.
        LoadPeriods();

        SummaryLines.Add("Compara metadata emitida del periodo contra XML descargado y procesado.");
        SummaryLines.Add("Detecta sin conciliar, duplicados operativos, cancelados y diferencias de importe.");
        SummaryLines.Add("Persiste el encabezado y detalle de conciliacion en la base local.");
    }

    public int Ejercicio
    {
        get => _ejercicio;
        set => SetProperty(ref _ejercicio, value);
    }

    public int Mes
    {
        get => _mes;
        set => SetProperty(ref _mes, value);
    }

    public string Observaciones
    {
        get => _observaciones;
        set => SetProperty(ref _observaciones, value);
    }

    public int TotalRegistros
    {
        get => _totalRegistros;
        private set => SetProperty(ref _totalRegistros, value);
    }

    public int TotalIncidencias
    {
        get => _totalIncidencias;
        private set => SetProperty(ref _totalIncidencias, value);
    }

    public string EstatusConciliacion
    {
        get => _estatusConciliacion;
        private set => SetProperty(ref _estatusConciliacion, value);
    }

    public AsyncRelayCommand GenerateCommand { get; }

    public AsyncRelayCommand LoadCommand { get; }

    /// <summary>
    /// Years run from 2020 through two years past today's year. A seeded year outside that span is
    /// appended at the end, so the list is then out of order. Months are option 0 followed by
    /// entries labelled with a two-digit number and the es-MX month name, such as "03 - " plus the
    /// name.
    /// </summary>
    private void LoadPeriods()
    {
        AvailableYears.Clear();
        for (var year = 2020; year <= DateTime.Today.Year + 2; year++)
        {
            AvailableYears.Add(year);
        }

        if (!AvailableYears.Contains(Ejercicio))
        {
            AvailableYears.Add(Ejercicio);
        }

        AvailableMonths.Clear();
        AvailableMonths.Add(new PeriodOptionViewModel(0, "Todos los periodos"));
        var cultura = CultureInfo.GetCultureInfo("es-MX");
        for (var month = 1; month <= 12; month++)
        {
            AvailableMonths.Add(new PeriodOptionViewModel(
                month,
                $"{month:00} - {cultura.DateTimeFormat.GetMonthName(month)}"));
        }
    }

    /// <summary>
    /// Unlike the metadata module, no progress is reported here, only IsBusy and the status label.
    /// </summary>
    private async Task GenerateAsync()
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
            StatusLabel = "Generando";
            // Observaciones is trimmed before it is sent. The document type is fixed to Cfdi, and
            // the sixth argument is passed as default.
            var result = await _reconciliationService.GenerateAsync(_sessionState.EmpresaFiscalId, Ejercicio, Mes, Observaciones.Trim(), Environment.UserName, default, CfdiDocumentType.Cfdi);
            ApplyResult(result);
            // Feedback counts as success only when no incidences were found, yet the status
            // becomes "Conciliado" in either case.
            SetFeedback($"Conciliacion generada. Incidencias detectadas: {result.TotalIncidencias}.", result.TotalIncidencias == 0);
            StatusLabel = "Conciliado";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible generar la conciliacion: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAsync()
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
            // A null result means no reconciliation is stored for that company and period.
            var result = await _reconciliationService.GetLatestAsync(_sessionState.EmpresaFiscalId, Ejercicio, Mes, default, CfdiDocumentType.Cfdi);

            if (result is null)
            {
                // The grid and totals are reset, but Observaciones keeps whatever the user typed.
                Details.Clear();
                TotalRegistros = 0;
                TotalIncidencias = 0;
                EstatusConciliacion = "Sin conciliacion";
                SetFeedback("No existe una conciliacion generada para el periodo solicitado.", false);
                StatusLabel = "Sin datos";
            }
            else
            {
                ApplyResult(result);
                SetFeedback($"Se cargaron {result.Detalles.Count} incidencias de la conciliacion almacenada.", true);
                StatusLabel = "Consulta local";
            }
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible consultar la conciliacion: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the rows and totals, and also overwrites Observaciones with the stored value,
    /// discarding any text the user had typed.
    /// </summary>
    private void ApplyResult(ConciliacionResultDto result)
    {
        Details.Clear();
        foreach (var item in result.Detalles)
        {
            Details.Add(new ReconciliationDetailItemViewModel(item));
        }

        TotalRegistros = result.TotalRegistros;
        TotalIncidencias = result.TotalIncidencias;
        EstatusConciliacion = result.Estatus;
        Observaciones = result.Observaciones;
    }

    /// <summary>
    /// Collects all errors. The year must lie between 2020 and 2100 inclusive, and the month
    /// between 0 and 12, where 0 is the all-periods option.
    /// </summary>
    private List<string> ValidateFields()
    {
        var errors = new List<string>();

        if (_sessionState.EmpresaFiscalId <= 0)
        {
            errors.Add("Primero guarda la empresa fiscal en Configuracion.");
        }

        if (Ejercicio < 2020 || Ejercicio > 2100)
        {
            errors.Add("Ejercicio: captura un valor entre 2020 y 2100.");
        }

        if (Mes is < 0 or > 12)
        {
            errors.Add("Mes: selecciona un valor entre 0 y 12.");
        }

        return errors;
    }

    /// <summary>
    /// Same gate as the metadata module, with its own lock message. Callers stop before validation
    /// when it returns false.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
        {
            return true;
        }

        SetFeedback(_sessionState.BuildOperationalLockMessage("la conciliacion CFDI"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }
}
