/*
 * Persistence for companies: create, update, lookups by id and RFC, a full list, and operations
 * around a single active company.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IEmpresaFiscalRepository
{
    Task<long> CreateAsync(EmpresaFiscal entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(EmpresaFiscal entity, CancellationToken cancellationToken = default);

    Task<EmpresaFiscal?> GetByIdAsync(long id, CancellationToken cancellationToken = default);

    Task<EmpresaFiscal?> GetByRfcAsync(string rfc, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<EmpresaFiscal>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so there may be no active company.
    /// </summary>
    Task<EmpresaFiscal?> GetActiveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no argument other than the cancellation token.
    /// </summary>
    Task DeactivateAllAsync(CancellationToken cancellationToken = default);
}
