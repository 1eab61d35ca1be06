/*
 * Declares one operation that reconciles retentions over a date range, a source type and an RFC
 * filter, and records the acting user.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IRetentionReconciliationService
{
    Task<RetentionReconciliationResultDto> ReconcileAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string rfcFiltro,
        string usuario,
        CancellationToken cancellationToken = default);
}
