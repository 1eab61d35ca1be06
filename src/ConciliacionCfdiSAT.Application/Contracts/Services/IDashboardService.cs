/*
 * Builds the dashboard summary for one company and year over the selected months; the company
 * display name and RFC are passed in as strings.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IDashboardService
{
    Task<DashboardSummaryDto> GetSummaryAsync(
        long empresaFiscalId,
        string empresaActiva,
        string rfc,
        int ejercicio,
        int[] meses,
        CancellationToken cancellationToken = default);
}
