/*
 * Local user store with insert and lookup by user name; the lookup result is nullable for unknown
 * names.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IUsuarioLocalRepository
{
    Task<long> CreateAsync(UsuarioLocal entity, CancellationToken cancellationToken = default);

    Task<UsuarioLocal?> GetByUserNameAsync(string userName, CancellationToken cancellationToken = default);
}
