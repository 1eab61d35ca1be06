/*
 * Builds what a fiscal analytics dashboard binds to: monthly stacked bars for income and expenses,
 * an income-versus-expense donut, and formatted totals for balance and IVA. A refresh reads the
 * company id, fiscal year and selected months from the shared session state and asks the analytics
 * service for a summary. ApplySummary turns that summary into currency strings, bar segments
 * scaled against the largest monthly stack, and path-markup strings for two donut slices.
 * Refreshes start from the constructor, the refresh command or session property changes. A session
 * change that arrives while a refresh is busy sets a pending flag, so one more refresh runs after
 * the current one ends.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class DashboardAnalyticsModuleViewModel : ModuleViewModelBase
{
    /// <summary>
    /// Width given to a segment whose value equals the largest monthly stack; every other segment
    /// is scaled in proportion to it.
    /// </summary>
    private const double ChartWidth = 280;
    private readonly IDashboardAnalyticsService _dashboardAnalyticsService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Every currency string uses this culture regardless of the user's culture, while
    /// BuildPeriodScopeLabel takes month names from CurrentCulture.
    /// </summary>
    private readonly CultureInfo _currencyCulture = new("es-MX");
    private string _incomeSlicePathData = string.Empty;
    private string _expenseSlicePathData = string.Empty;
    private string _periodScopeLabel = string.Empty;
    /// <summary>
    /// These initial display values are the same ones ClearAnalysis restores, so the view looks
    /// alike before the first load and after a failure.
    /// </summary>
    private string _incomeTotalDisplay = "$0.00";
    private string _expenseTotalDisplay = "$0.00";
    private string _balanceDisplay = "$0.00";
    private string _balanceCaption = "Sin datos del periodo";
    private string _ivaPorPagarDisplay = "$0.00";
    private string _ivaPorPagarCaption = "Sin datos del periodo";
    private string _ivaPorPagarBrush = "#FF0F172A";
    /// <summary>
    /// Set by the session handler when a change arrives during a busy refresh, and consumed once at
    /// the end of ExecuteRefreshAsync.
    /// </summary>
    private bool _refreshPending;

    public DashboardAnalyticsModuleViewModel(
        IDashboardAnalyticsService dashboardAnalyticsService,
        ApplicationSessionState sessionState)
        : base("Graficos", "Analisis visual del comportamiento fiscal por periodo.", "Analisis listo")
    {
        _dashboardAnalyticsService = dashboardAnalyticsService;
        _sessionState = sessionState;
        // Lets edits to the session made elsewhere (year, months, company) reload this view
        // without a command.
        _sessionState.PropertyChanged += SessionStateOnPropertyChanged;
        RefreshCommand = new AsyncRelayCommand(ExecuteRefreshAsync);

        SummaryLines.Add("Analisis mensual de ingresos, egresos y comparativos fiscales.");
        SummaryLines.Add("El periodo puede consultarse sin cambiar la configuracion general de la empresa.");
        ScopeItems.Add("Barras apiladas de ingresos por mes.");
        ScopeItems.Add("Barras apiladas de egresos por mes.");
        ScopeItems.Add("Composicion visual ingresos contra egresos.");
        ScopeItems.Add("Indicador de IVA por pagar o saldo a favor.");

        // The returned task is discarded; ExecuteRefreshAsync catches exceptions itself, so a
        // failed first load ends in ClearAnalysis and an error message.
        _ = RefreshAsync();
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public ObservableCollection<DashboardMonthlyChartItemViewModel> IncomeMonths { get; } = [];

    public ObservableCollection<DashboardMonthlyChartItemViewModel> ExpenseMonths { get; } = [];

    public ObservableCollection<DashboardChartLegendItemViewModel> CompositionLegend { get; } = [];

    public string IncomeSlicePathData
    {
        get => _incomeSlicePathData;
        private set => SetProperty(ref _incomeSlicePathData, value);
    }

    public string ExpenseSlicePathData
    {
        get => _expenseSlicePathData;
        private set => SetProperty(ref _expenseSlicePathData, value);
    }

    public string PeriodScopeLabel
    {
        get => _periodScopeLabel;
        private set => SetProperty(ref _periodScopeLabel, value);
    }

    public string IncomeTotalDisplay
    {
        get => _incomeTotalDisplay;
        private set => SetProperty(ref _incomeTotalDisplay, value);
    }

    public string ExpenseTotalDisplay
    {
        get => _expenseTotalDisplay;
        private set => SetProperty(ref _expenseTotalDisplay, value);
    }

    public string BalanceDisplay
    {
        get => _balanceDisplay;
        private set => SetProperty(ref _balanceDisplay, value);
    }

    public string BalanceCaption
    {
        get => _balanceCaption;
        private set => SetProperty(ref _balanceCaption, value);
    }

    public string IvaPorPagarDisplay
    {
        get => _ivaPorPagarDisplay;
        private set => SetProperty(ref _ivaPorPagarDisplay, value);
    }

    public string IvaPorPagarCaption
    {
        get => _ivaPorPagarCaption;
        private set => SetProperty(ref _ivaPorPagarCaption, value);
    }

    public string IvaPorPagarBrush
    {
        get => _ivaPorPagarBrush;
        private set => SetProperty(ref _ivaPorPagarBrush, value);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
        => await ExecuteRefreshAsync(null, cancellationToken);

    private async void SessionStateOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This busy check runs before the property-name filter, so any session property change
        // during a refresh queues exactly one extra refresh, even one this view does not use.
        if (IsBusy)
        {
            _refreshPending = true;
            return;
        }

        if (e.PropertyName is nameof(ApplicationSessionState.FiscalYear)
            or nameof(ApplicationSessionState.DashboardSelectedMonths)
            or nameof(ApplicationSessionState.EmpresaFiscalId))
        {
            await RefreshAsync();
        }
    }

    private async Task ExecuteRefreshAsync(object? parameter)
        => await ExecuteRefreshAsync(parameter, CancellationToken.None);

    private async Task ExecuteRefreshAsync(object? parameter, CancellationToken cancellationToken)
    {
        // With no active company the view is reset and the service is never called; IsBusy is not
        // touched on this path.
        if (_sessionState.EmpresaFiscalId <= 0)
        {
            ClearAnalysis();
            StatusLabel = "Sin empresa activa";
            SetFeedback("Configura y activa una empresa para visualizar el analisis.", false);
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Consultando analisis";
            SetFeedback("Consultando graficos del periodo seleccionado...", true);

            var summary = await _dashboardAnalyticsService.GetAnalyticsAsync(
                _sessionState.EmpresaFiscalId,
                _sessionState.FiscalYear > 0 ? _sessionState.FiscalYear : DateTime.Today.Year,
                GetSelectedMonths(),
                cancellationToken);

            ApplySummary(summary);
            StatusLabel = "Analisis actualizado";
            SetFeedback($"Analisis cargado para {PeriodScopeLabel}.", true);
        }
        catch (Exception ex)
        {
            ClearAnalysis();
            StatusLabel = "Error";
            SetFeedback("No fue posible cargar el analisis: " + ex.Message, false);
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally block, so IsBusy is already false; the rerun uses the same
        // parameter and token, and a change during the rerun queues yet another pass.
        if (_refreshPending)
        {
            _refreshPending = false;
            await ExecuteRefreshAsync(parameter, cancellationToken);
        }
    }

    private void ApplySummary(DashboardAnalyticsSummaryDto summary)
    {
        // Sorting keeps the bars in calendar order, and the period label is built from the months
        // the service returned rather than the months requested.
        var months = summary.Months.OrderBy(item => item.Month).ToArray();
        PeriodScopeLabel = BuildPeriodScopeLabel(months.Select(item => item.Month).ToArray());
        IncomeTotalDisplay = summary.TotalIngresos.Total.ToString("C2", _currencyCulture);
        ExpenseTotalDisplay = summary.TotalEgresos.Total.ToString("C2", _currencyCulture);
        // Example: income 100,000 and expenses 120,000 give -20,000, shown with the caption about
        // expenses exceeding income; a balance of exactly zero counts as positive.
        var balance = summary.TotalIngresos.Total - summary.TotalEgresos.Total;
        BalanceDisplay = balance.ToString("C2", _currencyCulture);
        BalanceCaption = balance >= 0 ? "Balance operativo positivo" : "Egresos mayores al ingreso del periodo";
        IvaPorPagarDisplay = summary.IvaPorPagar.ToString("C2", _currencyCulture);
        IvaPorPagarCaption = summary.IvaPorPagar >= 0 ? "Estimado a pagar" : "Saldo a favor estimado";
        // The sign picks both caption and brush, and zero IVA is treated as an amount to pay.
        IvaPorPagarBrush = summary.IvaPorPagar >= 0 ? "#FFB91C1C" : "#FF047857";

        BuildIncomeMonths(months);
        BuildExpenseMonths(months);
        BuildComposition(summary);
    }

    private void BuildIncomeMonths(IReadOnlyList<DashboardAnalyticsMonthDto> months)
    {
        IncomeMonths.Clear();
        // The maximum is computed per chart, so income and expense bars are scaled independently;
        // with no months it is 0 and AddSegment adds no segments.
        var maxChartValue = months.Select(item => GetStackBase(item.Ingresos)).DefaultIfEmpty(0m).Max();

        foreach (var month in months)
        {
            IncomeMonths.Add(BuildMonthlyItem(
                month.Label,
                month.Ingresos,
                maxChartValue,
                "#FF2563EB",
                "#FF0EA5E9",
                "#FF16A34A",
                "#FFF59E0B"));
        }
    }

    private void BuildExpenseMonths(IReadOnlyList<DashboardAnalyticsMonthDto> months)
    {
        ExpenseMonths.Clear();
        var maxChartValue = months.Select(item => GetStackBase(item.Egresos)).DefaultIfEmpty(0m).Max();

        foreach (var month in months)
        {
            ExpenseMonths.Add(BuildMonthlyItem(
                month.Label,
                month.Egresos,
                maxChartValue,
                "#FF7C3AED",
                "#FFEC4899",
                "#FFDC2626",
                "#FFF97316"));
        }
    }

    private DashboardMonthlyChartItemViewModel BuildMonthlyItem(
        string label,
        DashboardFiscalTotalsDto totals,
        decimal maxChartValue,
        string subtotalBrush,
        string ivaBrush,
        string isrBrush,
        string iepsBrush)
    {
        // Retentions are shown only as text; the bar stacks just the four components added below.
        var item = new DashboardMonthlyChartItemViewModel
        {
            Label = Capitalize(label),
            TotalDisplay = totals.Total.ToString("C2", _currencyCulture),
            RetentionsDisplay = $"Ret. ISR {totals.RetencionIsr.ToString("C2", _currencyCulture)} | Ret. IVA {totals.RetencionIva.ToString("C2", _currencyCulture)}"
        };

        AddSegment(item, "Subtotal", totals.Subtotal, subtotalBrush, maxChartValue);
        AddSegment(item, "IVA", totals.IvaTrasladado, ivaBrush, maxChartValue);
        AddSegment(item, "ISR", totals.IsrTrasladado, isrBrush, maxChartValue);
        AddSegment(item, "IEPS", totals.IepsTrasladado, iepsBrush, maxChartValue);

        return item;
    }

    private void BuildComposition(DashboardAnalyticsSummaryDto summary)
    {
        CompositionLegend.Clear();
        var incomeTotal = summary.TotalIngresos.Total;
        var expenseTotal = summary.TotalEgresos.Total;
        // Percentages and slice angles are shares of income plus expenses, not of income alone.
        var totalCompositionBase = incomeTotal + expenseTotal;

        CompositionLegend.Add(new DashboardChartLegendItemViewModel
        {
            Label = "Ingresos",
            Fill = "#FF2563EB",
            DisplayValue = incomeTotal.ToString("C2", _currencyCulture),
            Percentage = totalCompositionBase <= 0 ? "0.0%" : $"{incomeTotal / totalCompositionBase:P1}"
        });

        CompositionLegend.Add(new DashboardChartLegendItemViewModel
        {
            Label = "Egresos",
            Fill = "#FF7C3AED",
            DisplayValue = expenseTotal.ToString("C2", _currencyCulture),
            Percentage = totalCompositionBase <= 0 ? "0.0%" : $"{expenseTotal / totalCompositionBase:P1}"
        });

        // This guard also prevents the divisions below from dividing by zero.
        if (totalCompositionBase <= 0)
        {
            IncomeSlicePathData = string.Empty;
            ExpenseSlicePathData = string.Empty;
            return;
        }

        // Example: a 0.75 share gives 270 degrees, so income sweeps 270 degrees from -90 (the top)
        // and expenses sweep the remaining 90 degrees from 180; both use a ring of outer radius 92
        // and inner radius 48 centred at (110, 110).
        var incomeShare = (double)(incomeTotal / totalCompositionBase);
        var incomeAngle = 360d * incomeShare;
        IncomeSlicePathData = CreateDonutSlicePath(-90d, incomeAngle, 92d, 48d, 110d, 110d);
        ExpenseSlicePathData = CreateDonutSlicePath(-90d + incomeAngle, 360d - incomeAngle, 92d, 48d, 110d, 110d);
    }

    private void AddSegment(DashboardMonthlyChartItemViewModel item, string label, decimal value, string fill, decimal maxChartValue)
    {
        // Zero or negative components add no segment at all, so a month may have fewer than four
        // segments or none.
        if (value <= 0 || maxChartValue <= 0)
            return;

        // Example: a 50,000 component against a 200,000 maximum gives 0.25 times 280, a width of
        // 70; the 6-unit floor keeps tiny values visible, so a bar's total width can slightly
        // exceed ChartWidth.
        var width = (double)(value / maxChartValue) * ChartWidth;
        item.Segments.Add(new DashboardChartSegmentViewModel
        {
            Label = label,
            Fill = fill,
            Value = value,
            DisplayValue = value.ToString("C2", _currencyCulture),
            Width = Math.Max(width, 6)
        });
    }

    /// <summary>
    /// The sum of the four plotted components, not Total, is used so that the largest stack fills
    /// exactly ChartWidth.
    /// </summary>
    private static decimal GetStackBase(DashboardFiscalTotalsDto totals)
        => totals.Subtotal + totals.IvaTrasladado + totals.IsrTrasladado + totals.IepsTrasladado;

    private void ClearAnalysis()
    {
        IncomeMonths.Clear();
        ExpenseMonths.Clear();
        CompositionLegend.Clear();
        IncomeSlicePathData = string.Empty;
        ExpenseSlicePathData = string.Empty;
        // Unlike the field initializer, which is empty, the period label reads "Sin datos" after a
        // reset.
        PeriodScopeLabel = "Sin datos";
        IncomeTotalDisplay = "$0.00";
        ExpenseTotalDisplay = "$0.00";
        BalanceDisplay = "$0.00";
        BalanceCaption = "Sin datos del periodo";
        IvaPorPagarDisplay = "$0.00";
        IvaPorPagarCaption = "Sin datos del periodo";
        IvaPorPagarBrush = "#FF0F172A";
    }

    private int[] GetSelectedMonths()
    {
        // Session months are filtered to 1 through 12, de-duplicated and sorted; for example [3,
        // 3, 13, 1] becomes [1, 3].
        var monthsFromSession = (_sessionState.DashboardSelectedMonths ?? [])
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .OrderBy(month => month)
            .ToArray();

        if (monthsFromSession.Length > 0)
            return monthsFromSession;

        // Without session months, a fiscal month of 0 requests the whole year, and any other value
        // outside 1 through 12 falls back to today's month.
        if (_sessionState.FiscalMonth == 0)
            return Enumerable.Range(1, 12).ToArray();

        var selectedMonth = _sessionState.FiscalMonth;
        return selectedMonth is >= 1 and <= 12
            ? [_sessionState.FiscalMonth]
            : [DateTime.Today.Month];
    }

    private string BuildPeriodScopeLabel(IReadOnlyCollection<int> months)
    {
        // Twelve or more months are labelled as the whole fiscal year.
        if (months.Count >= 12)
            return $"Ejercicio {_sessionState.FiscalYear}";

        var names = months
            .OrderBy(month => month)
            .Select(month => Capitalize(CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(month)))
            .ToArray();

        // Example: months [1, 2, 3] give three abbreviated names joined with commas; one month
        // uses the full name, which is not capitalized; five to eleven months show only the count.
        return names.Length switch
        {
            0 => "Sin datos",
            1 => $"{CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(months.First())} / {_sessionState.FiscalYear}",
            <= 4 => $"{string.Join(", ", names)} / {_sessionState.FiscalYear}",
            _ => $"{names.Length} meses / {_sessionState.FiscalYear}"
        };
    }

    /// <summary>
    /// Only the first character is upper-cased, invariantly; a one-character label becomes that
    /// character alone.
    /// </summary>
    private static string Capitalize(string label)
        => string.IsNullOrWhiteSpace(label)
            ? string.Empty
            : char.ToUpperInvariant(label[0]) + label[1..];

    private static string CreateDonutSlicePath(double startAngle, double sweepAngle, double outerRadius, double innerRadius, double centerX, double centerY)
    {
        // Near-zero sweeps return an empty path, so the slice is not drawn.
        if (sweepAngle <= 0.01)
            return string.Empty;

        // A full ring is drawn as two half-circle arcs for each radius, because an arc whose start
        // and end points coincide draws nothing; the inner circle is traced in the opposite
        // direction to the outer one.
        if (sweepAngle >= 359.99)
        {
            return string.Create(CultureInfo.InvariantCulture,
                   $"M {centerX},{centerY - outerRadius} " +
                   $"A {outerRadius},{outerRadius} 0 1 1 {centerX},{centerY + outerRadius} " +
                   $"A {outerRadius},{outerRadius} 0 1 1 {centerX},{centerY - outerRadius} " +
                   $"L {centerX},{centerY - innerRadius} " +
                   $"A {innerRadius},{innerRadius} 0 1 0 {centerX},{centerY + innerRadius} " +
                   $"A {innerRadius},{innerRadius} 0 1 0 {centerX},{centerY - innerRadius} Z");
        }

        // The slice runs from the outer start along the outer arc, inward to the inner end, back
        // along the inner arc to the inner start, then closes.
        var (outerStartX, outerStartY) = PointOnCircle(centerX, centerY, outerRadius, startAngle);
        var (outerEndX, outerEndY) = PointOnCircle(centerX, centerY, outerRadius, startAngle + sweepAngle);
        var (innerEndX, innerEndY) = PointOnCircle(centerX, centerY, innerRadius, startAngle + sweepAngle);
        var (innerStartX, innerStartY) = PointOnCircle(centerX, centerY, innerRadius, startAngle);
        // Sweeps over 180 degrees need the large-arc flag; otherwise the arc between the same two
        // points would take the short way round.
        var largeArc = sweepAngle > 180 ? 1 : 0;

        // Invariant formatting keeps the decimal separator a period, so it cannot clash with the
        // commas that separate coordinates.
        return string.Create(CultureInfo.InvariantCulture,
               $"M {outerStartX:F2},{outerStartY:F2} " +
               $"A {outerRadius:F2},{outerRadius:F2} 0 {largeArc} 1 {outerEndX:F2},{outerEndY:F2} " +
               $"L {innerEndX:F2},{innerEndY:F2} " +
               $"A {innerRadius:F2},{innerRadius:F2} 0 {largeArc} 0 {innerStartX:F2},{innerStartY:F2} Z");
    }

    private static (double X, double Y) PointOnCircle(double centerX, double centerY, double radius, double angle)
    {
        // Angles are in degrees with 0 pointing right; with y growing downward on screen, positive
        // angles turn clockwise and -90 lands at the top.
        var radians = angle * Math.PI / 180d;
        return (centerX + radius * Math.Cos(radians), centerY + radius * Math.Sin(radians));
    }
}

/// <summary>
/// A row of the donut legend; BuildComposition sets every property, so the default fill applies
/// only when an item is created elsewhere.
/// </summary>
public sealed class DashboardChartLegendItemViewModel
{
    public string Label { get; set; } = string.Empty;
    public string Fill { get; set; } = "#FFCBD5E1";
    public string DisplayValue { get; set; } = string.Empty;
    public string Percentage { get; set; } = string.Empty;
}

/// <summary>
/// One piece of a stacked monthly bar, where Width is in the same units as ChartWidth and Value
/// keeps the unscaled amount.
/// </summary>
public sealed class DashboardChartSegmentViewModel
{
    public string Label { get; set; } = string.Empty;
    public string Fill { get; set; } = "#FFCBD5E1";
    public decimal Value { get; set; }
    public string DisplayValue { get; set; } = string.Empty;
    public double Width { get; set; }
}
