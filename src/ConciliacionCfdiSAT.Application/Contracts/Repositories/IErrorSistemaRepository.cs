/*
 * Write-only contract for system error records; its single CreateAsync returns a long.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IErrorSistemaRepository
{
    Task<long> CreateAsync(ErrorSistema entity, CancellationToken cancellationToken = default);
}
