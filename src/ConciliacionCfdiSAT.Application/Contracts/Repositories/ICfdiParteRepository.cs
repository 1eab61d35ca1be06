/*
 * Inserts party rows of a CFDI individually and removes those tied to one CfdiXml id in one call.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiParteRepository
{
    Task<long> CreateAsync(CfdiParte entity, CancellationToken cancellationToken = default);

    Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default);
}
