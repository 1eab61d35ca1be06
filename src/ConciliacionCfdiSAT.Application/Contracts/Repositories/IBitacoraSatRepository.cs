/*
 * Write-only persistence contract for SAT log entries, with a single insert returning a long.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IBitacoraSatRepository
{
    Task<long> CreateAsync(BitacoraSat entity, CancellationToken cancellationToken = default);
}
