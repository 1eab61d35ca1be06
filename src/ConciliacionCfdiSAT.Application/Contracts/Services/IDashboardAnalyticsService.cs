/*
 * Returns an analytics summary for one company and fiscal year, covering the months given in the
 * array.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IDashboardAnalyticsService
{
    Task<DashboardAnalyticsSummaryDto> GetAnalyticsAsync(
        long empresaFiscalId,
        int ejercicio,
        int[] meses,
        CancellationToken cancellationToken = default);
}
