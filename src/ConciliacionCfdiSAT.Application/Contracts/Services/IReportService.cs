/*
 * Declares report generation for a fiscal company and month, and a detail lookup by grouping code
 * for that same period.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IReportService
{
    /// <summary>
    /// reportType is a free string, not an enum.
    /// </summary>
    Task<ReportResultDto> GenerateAsync(long empresaFiscalId, int ejercicio, int mes, string reportType, CancellationToken cancellationToken = default);
    Task<IReadOnlyCollection<ExpenseProductGroupDetailDto>> GetExpenseGroupDetailsAsync(long empresaFiscalId, int ejercicio, int mes, string agrupadorCodigo, CancellationToken cancellationToken = default);
}
