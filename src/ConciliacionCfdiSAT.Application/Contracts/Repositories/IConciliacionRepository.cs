/*
 * Persistence for reconciliation headers and their detail rows; a header is found by company,
 * year, month and document type, and its details by the header id.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IConciliacionRepository
{
    Task<long> CreateAsync(Domain.Entities.Conciliacion entity, CancellationToken cancellationToken = default);

    Task<long> CreateDetailAsync(ConciliacionDetalle entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(Domain.Entities.Conciliacion entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Document type is a non-nullable enum defaulting to Cfdi, so a concrete type is passed on
    /// every call.
    /// </summary>
    Task<Domain.Entities.Conciliacion?> GetByPeriodAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken = default, Domain.Enums.CfdiDocumentType tipoDocumento = Domain.Enums.CfdiDocumentType.Cfdi);

    Task<IReadOnlyCollection<ConciliacionDetalle>> GetDetailsAsync(long conciliacionId, CancellationToken cancellationToken = default);
}
