/*
 * Persistence contract for process log entries: CreateAsync inserts one entry and returns a long,
 * and GetLatestAsync takes a top count and returns a read-only collection.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IBitacoraProcesoRepository
{
    Task<long> CreateAsync(BitacoraProceso entity, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<BitacoraProceso>> GetLatestAsync(int top, CancellationToken cancellationToken = default);
}
