/*
 * Stores filed declarations: list per company, fetch or delete by id, and a single SaveAsync in
 * place of separate create and update methods. DeleteAsync takes only the id, with no company
 * scope.
 */
namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

using ConciliacionCfdiSAT.Domain.Entities;

public interface IDeclaracionPresentadaRepository
{
    Task<IReadOnlyCollection<DeclaracionPresentada>> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default);

    Task<DeclaracionPresentada?> GetByIdAsync(long id, CancellationToken cancellationToken = default);

    Task<long> SaveAsync(DeclaracionPresentada entity, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
