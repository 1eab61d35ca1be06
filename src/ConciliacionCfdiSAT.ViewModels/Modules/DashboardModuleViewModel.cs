/*
 * Backs the dashboard summary tab. It keeps a year and a multi-month selection in step with the
 * shared ApplicationSessionState, and on refresh asks IDashboardService for a summary and copies
 * its figures into bindable properties. The month list holds twelve real months plus an "all"
 * option with value 0. OnMonthOptionPropertyChanged, ApplySelectedMonthsToOptions and
 * SynchronizeAllMonthsOption keep that option checked exactly when all twelve are, and
 * _isSynchronizingMonthSelection stops changes made in code from re-entering the handler.
 * RefreshAsync writes the chosen year and months back to the session while IsBusy is set, which
 * makes SessionStateOnPropertyChanged ignore those echoes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

/// <summary>
/// ViewModel that backs the Dashboard module.
/// Loads summary statistics scoped to the active company session.
/// </summary>
public sealed class DashboardModuleViewModel : ModuleViewModelBase
{
    /// <summary>
    /// Sentinel value for the whole-year option. It is not a real month, so every query over real
    /// months filters it out.
    /// </summary>
    private const int AllMonthsValue = 0;
    private readonly IDashboardService _dashboardService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Set while code itself changes IsSelected on month options, so OnMonthOptionPropertyChanged
    /// ignores those changes instead of treating them as user clicks.
    /// </summary>
    private bool _isSynchronizingMonthSelection;

    public DashboardModuleViewModel(IDashboardService dashboardService, ApplicationSessionState sessionState)
        : base("Dashboard", "Resumen operativo del sistema con indicadores del periodo activo.", "Listo")
    {
        _dashboardService = dashboardService;
        _sessionState = sessionState;

        // Falls back to today's year when the session has no positive fiscal year.
        _selectedYear = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        AvailableMonths = BuildMonths();
        foreach (var month in AvailableMonths)
        {
            // Every option, including the whole-year one, is watched, so user checks and unchecks
            // go through OnMonthOptionPropertyChanged.
            month.PropertyChanged += OnMonthOptionPropertyChanged;
        }
        // Restores the months last stored in the session, cleaned up and defaulting to
        // FiscalMonth. This call also fills SelectedMonthsDescription.
        ApplySelectedMonthsToOptions(NormalizeSelectedMonths(_sessionState.DashboardSelectedMonths, _sessionState.FiscalMonth));
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());

        // Subscribed last, once the selection state exists, so later session changes can refresh
        // this view.
        _sessionState.PropertyChanged += SessionStateOnPropertyChanged;
    }

    /// <summary>
    /// Eight years around today: a current year C gives C-5 through C+2.
    /// </summary>
    public IReadOnlyCollection<int> AvailableYears { get; } = BuildYears();
    public ObservableCollection<PeriodOptionViewModel> AvailableMonths { get; }

    // ── Selectors ───────────────────────────────────────────────────────
    private int _selectedYear;

    public int SelectedYear
    {
        get => _selectedYear;
        // Changing the year does not reload data by itself; RefreshAsync reads it and writes it to
        // the session.
        set => SetProperty(ref _selectedYear, value);
    }

    // ── Summary properties ──────────────────────────────────────────────
    private string _empresaActiva = string.Empty;
    public string EmpresaActiva { get => _empresaActiva; private set => SetProperty(ref _empresaActiva, value); }

    private string _rfc = string.Empty;
    public string Rfc { get => _rfc; private set => SetProperty(ref _rfc, value); }

    private string _estatusConfiguracion = string.Empty;
    public string EstatusConfiguracion { get => _estatusConfiguracion; private set => SetProperty(ref _estatusConfiguracion, value); }

    private int _totalEmitidos;
    public int TotalEmitidos { get => _totalEmitidos; private set => SetProperty(ref _totalEmitidos, value); }

    private int _totalRecibidos;
    public int TotalRecibidos { get => _totalRecibidos; private set => SetProperty(ref _totalRecibidos, value); }

    private int _totalXmlDescargados;
    public int TotalXmlDescargados { get => _totalXmlDescargados; private set => SetProperty(ref _totalXmlDescargados, value); }

    private int _incidenciasPendientes;
    public int IncidenciasPendientes { get => _incidenciasPendientes; private set => SetProperty(ref _incidenciasPendientes, value); }

    private string _ultimoProceso = string.Empty;
    public string UltimoProceso { get => _ultimoProceso; private set => SetProperty(ref _ultimoProceso, value); }

    private DashboardFiscalTotalsDto _ingresos = new();
    public DashboardFiscalTotalsDto Ingresos { get => _ingresos; private set => SetProperty(ref _ingresos, value); }

    private DashboardFiscalTotalsDto _egresos = new();
    public DashboardFiscalTotalsDto Egresos { get => _egresos; private set => SetProperty(ref _egresos, value); }

    private DashboardNominaTotalsDto _nomina = new();
    public DashboardNominaTotalsDto Nomina { get => _nomina; private set => SetProperty(ref _nomina, value); }

    private decimal _ivaPorPagar;
    public decimal IvaPorPagar
    {
        get => _ivaPorPagar;
        private set => SetProperty(ref _ivaPorPagar, value);
    }

    private string _selectedMonthsDescription = string.Empty;
    public string SelectedMonthsDescription
    {
        get => _selectedMonthsDescription;
        private set => SetProperty(ref _selectedMonthsDescription, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// Company, year, name or RFC changes trigger a full refresh. A year change first copies the
    /// session year into SelectedYear, or today's year when it is not positive. A change to
    /// DashboardSelectedMonths only re-applies the months to the checkboxes, without reloading.
    /// </summary>
    private async void SessionStateOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // RefreshAsync writes FiscalYear and DashboardSelectedMonths itself while busy. Returning
        // here stops those echoes from starting a nested refresh or resetting the checkboxes
        // mid-load.
        if (IsBusy)
        {
            return;
        }

        if (e.PropertyName is nameof(ApplicationSessionState.EmpresaFiscalId)
            or nameof(ApplicationSessionState.FiscalYear)
            or nameof(ApplicationSessionState.FiscalName)
            or nameof(ApplicationSessionState.Rfc))
        {
            if (e.PropertyName == nameof(ApplicationSessionState.FiscalYear))
            {
                SelectedYear = _sessionState.FiscalYear > 0 ? _sessionState.FiscalYear : DateTime.Today.Year;
            }

            await RefreshAsync();
        }

        if (e.PropertyName == nameof(ApplicationSessionState.DashboardSelectedMonths))
        {
            ApplySelectedMonthsToOptions(
                NormalizeSelectedMonths(_sessionState.DashboardSelectedMonths, _sessionState.FiscalMonth));
        }
    }

    /// <summary>
    /// First pushes the current selection into the session, then calls the service with the
    /// session's company, name, RFC and year plus the months. It copies each summary field to its
    /// property. Any exception becomes failure feedback with status "Error", and IsBusy is cleared
    /// in every case.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            // Must be set before the session writes below, so SessionStateOnPropertyChanged skips
            // their notifications.
            IsBusy = true;
            // Never empty: when no month is checked, GetSelectedMonths restores a fallback
            // selection.
            var selectedMonths = GetSelectedMonths();
            // Written only when different, so an unchanged value raises no session change for
            // other listeners.
            if (_sessionState.FiscalYear != SelectedYear)
            {
                _sessionState.FiscalYear = SelectedYear;
            }

            // The session list is normalized before comparing, so a stored [3,1,3] matches a
            // selection of [1,3] and is not rewritten.
            if (!AreSameMonths(_sessionState.DashboardSelectedMonths, selectedMonths))
            {
                _sessionState.DashboardSelectedMonths = selectedMonths;
            }

            var summary = await _dashboardService.GetSummaryAsync(
                _sessionState.EmpresaFiscalId,
                _sessionState.FiscalName,
                _sessionState.Rfc,
                _sessionState.FiscalYear,
                selectedMonths);

            EmpresaActiva = summary.EmpresaActiva;
            Rfc = summary.Rfc;
            EstatusConfiguracion = summary.EstatusConfiguracion;
            TotalEmitidos = summary.TotalEmitidos;
            TotalRecibidos = summary.TotalRecibidos;
            TotalXmlDescargados = summary.TotalXmlDescargados;
            IncidenciasPendientes = summary.IncidenciasPendientes;
            UltimoProceso = summary.UltimoProceso;
            Ingresos = summary.Ingresos;
            Egresos = summary.Egresos;
            Nomina = summary.Nomina;
            IvaPorPagar = summary.IvaPorPagar;
            var selectedMonthsText = BuildSelectedMonthsDescription(selectedMonths);

            SetFeedback($"Dashboard actualizado correctamente para {SelectedYear} / {selectedMonthsText}.", true);
            StatusLabel = "Actualizado";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible cargar el dashboard: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Private helpers ─────────────────────────────────────────────────

    private static IReadOnlyCollection<int> BuildYears()
    {
        var current = DateTime.Today.Year;
        return Enumerable.Range(current - 5, 8).ToArray();
    }

    /// <summary>
    /// Builds twelve options from es-MX month names, then appends the whole-year option last,
    /// giving thirteen items. For example, value 3 gets the long label "03 - " followed by the full
    /// month name, and a capitalized abbreviation as its short label.
    /// </summary>
    private static ObservableCollection<PeriodOptionViewModel> BuildMonths()
    {
        var culture = new CultureInfo("es-MX");
        var items = new ObservableCollection<PeriodOptionViewModel>();

        for (int month = 1; month <= 12; month++)
        {
            items.Add(new PeriodOptionViewModel(
                month,
                $"{month:00} - {culture.DateTimeFormat.GetMonthName(month)}",
                Capitalize(culture.DateTimeFormat.GetAbbreviatedMonthName(month))));
        }

        items.Add(new PeriodOptionViewModel(AllMonthsValue, "Todo el ejercicio", "Todo"));
        return items;
    }

    /// <summary>
    /// Toggling the whole-year option selects all twelve months. Unchecking it falls back to only
    /// the current month and shows a note. Toggling a real month recomputes the selection; if that
    /// leaves nothing checked, the month is re-checked and a warning shown, so the user cannot
    /// clear the last month.
    /// </summary>
    private void OnMonthOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isSynchronizingMonthSelection || e.PropertyName != nameof(PeriodOptionViewModel.IsSelected))
        {
            return;
        }

        if (sender is not PeriodOptionViewModel changedMonth)
        {
            return;
        }

        if (changedMonth.Value == AllMonthsValue)
        {
            if (changedMonth.IsSelected)
            {
                ApplySelectedMonthsToOptions(Enumerable.Range(1, 12).ToArray());
                UpdateSelectedMonthsDescription();
            }
            else
            {
                int fallback = GetDefaultDashboardMonthSelection();
                ApplySelectedMonthsToOptions(new[] { fallback });
                SetFeedback($"Se restablecio la seleccion a {BuildSelectedMonthsDescription(new[] { fallback })}.", true);
            }

            return;
        }

        int[] selectedMonths = AvailableMonths
            .Where(item => item.Value != AllMonthsValue && item.IsSelected)
            .Select(item => item.Value)
            .OrderBy(item => item)
            .ToArray();

        if (selectedMonths.Length == 0)
        {
            // The re-check happens under the guard so it does not run this handler again.
            _isSynchronizingMonthSelection = true;
            changedMonth.IsSelected = true;
            _isSynchronizingMonthSelection = false;
            SetFeedback("Selecciona al menos un mes para actualizar el dashboard.", false);
            UpdateSelectedMonthsDescription();
            return;
        }

        _isSynchronizingMonthSelection = true;
        // Unchecking one of twelve months clears the whole-year option here; checking the twelfth
        // sets it.
        SynchronizeAllMonthsOption(selectedMonths);
        _isSynchronizingMonthSelection = false;
        UpdateSelectedMonthsDescription();
    }

    /// <summary>
    /// Checks exactly the real months in selectedMonths, unchecks the rest, then sets the
    /// whole-year option. The guard covers both steps so the option handler does nothing, and the
    /// description is refreshed afterwards.
    /// </summary>
    private void ApplySelectedMonthsToOptions(IReadOnlyCollection<int> selectedMonths)
    {
        _isSynchronizingMonthSelection = true;
        foreach (var month in AvailableMonths.Where(item => item.Value != AllMonthsValue))
        {
            month.IsSelected = selectedMonths.Contains(month.Value);
        }

        SynchronizeAllMonthsOption(selectedMonths);
        _isSynchronizingMonthSelection = false;
        UpdateSelectedMonthsDescription();
    }

    private void SynchronizeAllMonthsOption(IReadOnlyCollection<int> selectedMonths)
    {
        var allMonthsOption = AvailableMonths.First(item => item.Value == AllMonthsValue);
        // Checked only when exactly twelve months are given. Callers pass distinct real months, so
        // twelve means the whole year.
        allMonthsOption.IsSelected = selectedMonths.Count == 12;
    }

    /// <summary>
    /// Returns the checked real months in ascending order. When none are checked, it takes the
    /// session's months through NormalizeSelectedMonths, checks them on the options and returns
    /// them, so the result is never empty.
    /// </summary>
    private int[] GetSelectedMonths()
    {
        int[] selectedMonths = AvailableMonths
            .Where(item => item.Value != AllMonthsValue && item.IsSelected)
            .Select(item => item.Value)
            .OrderBy(item => item)
            .ToArray();

        if (selectedMonths.Length > 0)
        {
            return selectedMonths;
        }

        int[] fallback = NormalizeSelectedMonths(_sessionState.DashboardSelectedMonths, _sessionState.FiscalMonth);
        ApplySelectedMonthsToOptions(fallback);
        return fallback;
    }

    private void UpdateSelectedMonthsDescription()
    {
        SelectedMonthsDescription = BuildSelectedMonthsDescription(GetSelectedMonths());
    }

    private int GetDefaultDashboardMonthSelection()
    {
        int currentMonth = DateTime.Today.Month;
        return currentMonth is >= 1 and <= 12 ? currentMonth : 1;
    }

    /// <summary>
    /// Filters to 1–12, removes duplicates and sorts, e.g. [3,3,14,1] becomes [1,3]. An empty
    /// result falls back: fallbackMonth 0 gives all twelve months, a valid month gives just that
    /// month, and anything else gives today's month.
    /// </summary>
    private static int[] NormalizeSelectedMonths(IEnumerable<int> months, int fallbackMonth)
    {
        int[] normalized = (months ?? Array.Empty<int>())
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .OrderBy(month => month)
            .ToArray();

        if (normalized.Length > 0)
        {
            return normalized;
        }

        if (fallbackMonth == AllMonthsValue)
        {
            return Enumerable.Range(1, 12).ToArray();
        }

        if (fallbackMonth is >= 1 and <= 12)
        {
            return new[] { fallbackMonth };
        }

        return new[] { DateTime.Today.Month };
    }

    /// <summary>
    /// A null current counts as empty. The comparison is in order, so next must already be sorted
    /// and distinct, as GetSelectedMonths returns it.
    /// </summary>
    private static bool AreSameMonths(IReadOnlyCollection<int>? current, IReadOnlyCollection<int> next)
    {
        return (current ?? Array.Empty<int>())
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .OrderBy(month => month)
            .ToArray()
            .SequenceEqual(next);
    }

    private static string BuildSelectedMonthsDescription(IReadOnlyCollection<int> months)
    {
        if (months.Count >= 12)
        {
            return "todo el ejercicio";
        }

        var culture = new CultureInfo("es-MX");
        var labels = months
            .OrderBy(month => month)
            .Select(month => Capitalize(culture.DateTimeFormat.GetAbbreviatedMonthName(month)))
            .ToArray();

        return labels.Length switch
        {
            0 => "sin meses seleccionados",
            1 => labels[0],
            <= 4 => string.Join(", ", labels),
            _ => $"{labels.Length} meses seleccionados"
        };
    }

    /// <summary>
    /// Uppercases only the first character with invariant rules and leaves the rest as given. Null
    /// or blank input gives an empty string.
    /// </summary>
    private static string Capitalize(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return string.Empty;
        }

        return char.ToUpperInvariant(label[0]) + label[1..];
    }
}
