/*
 * Shapes dashboard analytics: one DTO per month with Ingresos and Egresos totals, and a summary
 * with IvaPorPagar, the month list and overall totals.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DashboardAnalyticsMonthDto
{
    public int Month { get; set; }
    public string Label { get; set; } = string.Empty;
    public DashboardFiscalTotalsDto Ingresos { get; set; } = new();
    public DashboardFiscalTotalsDto Egresos { get; set; } = new();
}

public sealed class DashboardAnalyticsSummaryDto
{
    public decimal IvaPorPagar { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null; each totals group starts as a new instance.
    /// </summary>
    public IReadOnlyCollection<DashboardAnalyticsMonthDto> Months { get; set; } = Array.Empty<DashboardAnalyticsMonthDto>();
    public DashboardFiscalTotalsDto TotalIngresos { get; set; } = new();
    public DashboardFiscalTotalsDto TotalEgresos { get; set; } = new();
}
