/*
 * Inserts related-CFDI rows one at a time and deletes the rows belonging to a given CfdiXml id in
 * bulk.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiRelacionadoRepository
{
    Task<long> CreateAsync(CfdiRelacionado entity, CancellationToken cancellationToken = default);

    Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default);
}
