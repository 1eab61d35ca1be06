/*
 * Catalog of incidence types: insert, list active entries, and look one up by its string key, with
 * a nullable result for a key that is not found.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ITipoIncidenciaRepository
{
    Task<long> CreateAsync(TipoIncidencia entity, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<TipoIncidencia>> GetActiveAsync(CancellationToken cancellationToken = default);

    Task<TipoIncidencia?> GetByClaveAsync(string clave, CancellationToken cancellationToken = default);
}
