/*
 * Persistence for CFDI line items: single inserts, bulk removal by owning XML id, and two queries
 * that read expense data grouped by product for one company, fiscal year and month.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiConceptoRepository
{
    Task<long> CreateAsync(CfdiConcepto entity, CancellationToken cancellationToken = default);

    Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<ExpenseProductGroupDto>> GetExpenseGroupsByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drill-down for one group from GetExpenseGroupsByPeriodAsync, chosen by agrupadorCodigo,
    /// under the same company, year and month filters.
    /// </summary>
    Task<IReadOnlyCollection<ExpenseProductGroupDetailDto>> GetExpenseGroupDetailsByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        string agrupadorCodigo,
        CancellationToken cancellationToken = default);
}
