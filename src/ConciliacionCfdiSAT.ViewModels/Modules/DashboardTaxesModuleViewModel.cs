/*
 * Drives the tax simulator tab. The user picks a tax regime, an ISR table and optionally a flat
 * rate, and each such change reruns CalculateAsync, which passes the session's company, year and
 * months to IDashboardTaxesService and shows the result. The regime decides which inputs are
 * enabled, and leaving flat-rate mode clears the rate. Setters and session events start
 * calculations without awaiting them, so _calculationVersion lets only the newest run publish its
 * result and clear IsBusy. ISR and IVA amounts are shown unsigned, with a caption and brush that
 * depend on the sign.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Models;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class DashboardTaxesModuleViewModel : ModuleViewModelBase
{
    // ── Dependencies ─────────────────────────────────────────────────────
    private readonly IDashboardTaxesService _taxesService;
    private readonly ApplicationSessionState _sessionState;

    // ── State ────────────────────────────────────────────────────────────
    private TaxRegime? _selectedRegime;
    private IsrTableDef? _selectedIsrTable;
    private string? _tasaFijaPlataformas;
    private bool _isTasaFijaEnabled;
    private DashboardTaxesResultDto _result = new();
    private bool _isTablaIsrEnabled = true;
    /// <summary>
    /// Incremented by each calculation that passes its input check. A run whose number is no longer
    /// current drops its result.
    /// </summary>
    private int _calculationVersion;

    // ── Constructor ──────────────────────────────────────────────────────

    public DashboardTaxesModuleViewModel(IDashboardTaxesService taxesService, ApplicationSessionState sessionState)
        : base("Impuestos", "Simulador y estimacion de calculo de impuestos para la empresa actual.", "Listo")
    {
        _taxesService = taxesService;
        _sessionState = sessionState;

        AvailableRegimes = new ObservableCollection<TaxRegime>(_taxesService.GetAvailableRegimes());
        // This runs the setter before CalculateCommand exists, hence the null-conditional call
        // there. Its calculation returns at once because no ISR table is chosen yet.
        SelectedRegime = AvailableRegimes.FirstOrDefault();

        AvailableIsrTables = new ObservableCollection<IsrTableDef>(_taxesService.GetAvailableIsrTables());
        // This assignment triggers the first calculation that actually reaches the service.
        SelectedIsrTable = AvailableIsrTables.FirstOrDefault();

        // Can execute only when both a regime and an ISR table are chosen.
        CalculateCommand = new AsyncRelayCommand(_ => CalculateAsync(), _ => SelectedRegime is not null && SelectedIsrTable is not null);

        _sessionState.PropertyChanged += SessionStateOnPropertyChanged;
    }

    // ── Public tax properties ──────────────────────────────────────────
    public ObservableCollection<TaxRegime> AvailableRegimes { get; }
    public TaxRegime? SelectedRegime
    {
        get => _selectedRegime;
        set
        {
            if (SetProperty(ref _selectedRegime, value))
            {
                UpdateInputStates();
                CalculateCommand?.RaiseCanExecuteChanged();
                _ = CalculateAsync(); // Auto-recalculate
            }
        }
    }

    public ObservableCollection<IsrTableDef> AvailableIsrTables { get; }
    public IsrTableDef? SelectedIsrTable
    {
        get => _selectedIsrTable;
        set
        {
            if (SetProperty(ref _selectedIsrTable, value))
            {
                _ = CalculateAsync(); // Auto-recalculate
            }
        }
    }

    public string? TasaFijaPlataformas
    {
        get => _tasaFijaPlataformas;
        set
        {
            if (SetProperty(ref _tasaFijaPlataformas, value))
            {
                _ = CalculateAsync(); // Auto-recalculate
            }
        }
    }

    public bool IsTasaFijaEnabled { get => _isTasaFijaEnabled; private set => SetProperty(ref _isTasaFijaEnabled, value); }
    public bool IsTablaIsrEnabled { get => _isTablaIsrEnabled; private set => SetProperty(ref _isTablaIsrEnabled, value); }

    public DashboardTaxesResultDto Result
    {
        get => _result;
        private set
        {
            if (SetProperty(ref _result, value))
            {
                OnPropertyChanged(nameof(IsrDisplay));
                OnPropertyChanged(nameof(IsrCaption));
                OnPropertyChanged(nameof(IsrBrush));
                OnPropertyChanged(nameof(IvaDisplay));
                OnPropertyChanged(nameof(IvaCaption));
                OnPropertyChanged(nameof(IvaBrush));
            }
        }
    }

    /// <summary>
    /// The sign is carried by the caption and brush, so the amount drops it. For example, an
    /// IsrAPagar of -1500 shows as 1,500.00 in es-MX currency under "A Favor".
    /// </summary>
    public string IsrDisplay => Math.Abs(_result.IsrAPagar).ToString("C2", new CultureInfo("es-MX"));
    public string IsrCaption => _result.IsrAPagar < 0 ? "A Favor" : "Por Pagar";
    public string IsrBrush => _result.IsrAPagar < 0 ? "#FF059669" : "#FFB45309";

    public string IvaDisplay => Math.Abs(_result.IvaAPagar).ToString("C2", new CultureInfo("es-MX"));
    public string IvaCaption => _result.IvaAPagar < 0 ? "A Favor" : "Por Pagar";
    public string IvaBrush => _result.IvaAPagar < 0 ? "#FF059669" : "#FF1E3A8A";

    public AsyncRelayCommand CalculateCommand { get; }

    /// <summary>
    /// Regime keys "625" and "OTRO" switch to flat-rate mode, which enables the rate input and
    /// disables the ISR table input; any other regime does the reverse.
    /// </summary>
    private void UpdateInputStates()
    {
        if (SelectedRegime is null)
        {
            return;
        }

        bool isFlatRateMode = SelectedRegime.Clave == "625" || SelectedRegime.Clave == "OTRO";
        IsTasaFijaEnabled = isFlatRateMode;
        IsTablaIsrEnabled = !isFlatRateMode;

        if (!isFlatRateMode)
        {
            // Clearing a non-null rate goes through its setter and starts another calculation; the
            // version counter keeps only the newest result.
            TasaFijaPlataformas = null;
        }
    }

    /// <summary>
    /// A company change only clears the shown result, without recalculating. A year or
    /// selected-months change recalculates, including when the summary tab writes its months to
    /// this same session during a refresh.
    /// </summary>
    private async void SessionStateOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ApplicationSessionState.EmpresaFiscalId))
        {
            Result = new DashboardTaxesResultDto();
        }
        else if (e.PropertyName == nameof(ApplicationSessionState.FiscalYear) ||
                 e.PropertyName == nameof(ApplicationSessionState.DashboardSelectedMonths))
        {
            _ = CalculateAsync();
        }
    }

    private async Task CalculateAsync()
    {
        if (SelectedRegime is null || SelectedIsrTable is null)
        {
            return;
        }

        // Captured before the await so the checks below can tell whether a newer run started
        // meanwhile.
        var version = ++_calculationVersion;
        try
        {
            IsBusy = true;
            StatusLabel = "Calculando impuestos...";

            var rows = _taxesService.GetIsrTable(SelectedIsrTable.Id);

            decimal? fixedRate = null;
            // A comma is read as the decimal separator, so "1,5" parses as 1.5. Blank or
            // unparseable text leaves fixedRate null.
            if (!string.IsNullOrWhiteSpace(TasaFijaPlataformas) &&
                decimal.TryParse(TasaFijaPlataformas.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsedRate))
            {
                fixedRate = parsedRate;
            }

            var calcResult = await _taxesService.CalculateTaxesAsync(
                _sessionState.EmpresaFiscalId,
                _sessionState.FiscalYear > 0 ? _sessionState.FiscalYear : DateTime.Today.Year,
                GetSelectedMonths(),
                SelectedRegime,
                rows,
                fixedRate);

            // A newer calculation started while this one awaited, and its result takes precedence.
            if (version != _calculationVersion)
            {
                return;
            }

            Result = calcResult;
            SetFeedback("Calculo finalizado exitosamente.", true);
            StatusLabel = "Calculado";
        }
        catch (Exception ex)
        {
            SetFeedback($"Fallo en simulador de impuestos: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            // Only the newest run clears IsBusy, so an older run finishing first does not hide a
            // calculation still in progress.
            if (version == _calculationVersion)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Uses the same normalization as the summary tab: session months are filtered to 1–12,
    /// deduplicated and sorted. If none remain, FiscalMonth 0 gives all twelve months, a valid
    /// FiscalMonth gives that month, and anything else gives today's month.
    /// </summary>
    private int[] GetSelectedMonths()
    {
        var months = (_sessionState.DashboardSelectedMonths ?? Array.Empty<int>())
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .OrderBy(month => month)
            .ToArray();

        if (months.Length > 0)
        {
            return months;
        }

        if (_sessionState.FiscalMonth == 0)
        {
            return Enumerable.Range(1, 12).ToArray();
        }

        int currentMonth = DateTime.Today.Month;
        return _sessionState.FiscalMonth is >= 1 and <= 12
            ? new[] { _sessionState.FiscalMonth }
            : new[] { currentMonth };
    }
}
