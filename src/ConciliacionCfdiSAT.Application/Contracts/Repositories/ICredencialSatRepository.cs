/*
 * Persists SAT credentials; reads expose only the active credential for a company, and the result
 * is nullable, so callers must handle its absence.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICredencialSatRepository
{
    Task<long> CreateAsync(CredencialSat entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(CredencialSat entity, CancellationToken cancellationToken = default);

    Task<CredencialSat?> GetActiveByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default);
}
