/*
 * Builds month-by-month and whole-period totals of issued and received tax amounts for one company
 * and year. The tax repository is queried twice per month and twice more for the full month set.
 * The VAT payable figure comes from the two period totals.
 */
using System.Globalization;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class DashboardAnalyticsService : IDashboardAnalyticsService
{
    private readonly ICfdiImpuestoRepository _cfdiImpuestoRepository;

    public DashboardAnalyticsService(ICfdiImpuestoRepository cfdiImpuestoRepository)
    {
        _cfdiImpuestoRepository = cfdiImpuestoRepository;
    }

    public async Task<DashboardAnalyticsSummaryDto> GetAnalyticsAsync(long empresaFiscalId, int ejercicio, int[] meses, CancellationToken cancellationToken = default)
    {
        // A non-positive company id returns an empty summary without touching the repository.
        if (empresaFiscalId <= 0)
            return new DashboardAnalyticsSummaryDto();

        // Months outside 1 to 12 and repeats are dropped and the rest sorted, so [3, 1, 3, 13]
        // becomes [1, 3]. A null or empty array means all twelve months.
        var months = (meses ?? Array.Empty<int>()).Where(month => month is >= 1 and <= 12).Distinct().Order().ToArray();
        if (months.Length == 0)
            months = Enumerable.Range(1, 12).ToArray();

        // Month labels use the es-MX culture, so each Label is the Spanish month name.
        var culture = CultureInfo.GetCultureInfo("es-MX");
        var items = new List<DashboardAnalyticsMonthDto>();
        foreach (var month in months)
        {
            items.Add(new DashboardAnalyticsMonthDto
            {
                Month = month,
                Label = culture.DateTimeFormat.GetMonthName(month),
                Ingresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, [month], CfdiSourceType.Emitido, cancellationToken).ConfigureAwait(false),
                Egresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, [month], CfdiSourceType.Recibido, cancellationToken).ConfigureAwait(false)
            });
        }

        var ingresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, months, CfdiSourceType.Emitido, cancellationToken).ConfigureAwait(false);
        var egresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, months, CfdiSourceType.Recibido, cancellationToken).ConfigureAwait(false);
        // IvaPorPagar is issued VAT minus received VAT minus VAT withheld on issued CFDI; for
        // example, 1600 - 900 - 100 = 600.
        return new DashboardAnalyticsSummaryDto
        {
            Months = items,
            TotalIngresos = ingresos,
            TotalEgresos = egresos,
            IvaPorPagar = ingresos.IvaTrasladado - egresos.IvaTrasladado - ingresos.RetencionIva
        };
    }
}
