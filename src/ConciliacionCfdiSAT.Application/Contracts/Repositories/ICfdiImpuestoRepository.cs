/*
 * Persistence for CFDI tax lines with two read models: a tax breakdown for a single month and
 * dashboard totals across several months of one fiscal year.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiImpuestoRepository
{
    Task<long> CreateAsync(CfdiImpuesto entity, CancellationToken cancellationToken = default);

    Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default);

    /// <summary>
    /// tipoDocumento is the last parameter, after the cancellation token, and defaults to null, so
    /// callers who need it pass it by name.
    /// </summary>
    Task<IReadOnlyCollection<CfdiTaxBreakdownDto>> GetBreakdownByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = null);

    /// <summary>
    /// Takes an array of months, whereas the breakdown query takes a single month.
    /// </summary>
    Task<DashboardFiscalTotalsDto> GetDashboardTotalsAsync(
        long empresaFiscalId,
        int ejercicio,
        int[] meses,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default);
}
