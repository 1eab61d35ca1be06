/*
 * Creates complement rows one at a time and removes them in bulk by their owning CfdiXml id.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiComplementoRepository
{
    Task<long> CreateAsync(CfdiComplemento entity, CancellationToken cancellationToken = default);

    Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default);
}
