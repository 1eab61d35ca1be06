/*
 * Stores download packages that belong to a download request: create, update, and list packages by
 * the owning SolicitudDescarga id.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IPaqueteDescargaRepository
{
    Task<long> CreateAsync(PaqueteDescarga entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(PaqueteDescarga entity, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<PaqueteDescarga>> GetBySolicitudIdAsync(long solicitudDescargaId, CancellationToken cancellationToken = default);
}
