/*
 * Stores accounting reclassifications of CFDI metadata per company: lists candidates for a month,
 * inserts or updates one entry, and deletes by company and metadata id.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiReclasificacionContableRepository
{
    /// <summary>
    /// tipoConsulta is nullable here, unlike the metadata queries, so candidates can be requested
    /// without a source-type value.
    /// </summary>
    Task<IReadOnlyCollection<CfdiReclasificacionItemDto>> GetCandidatesAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType? tipoConsulta,
        CancellationToken cancellationToken = default);

    Task UpsertAsync(CfdiReclasificacionContable entity, CancellationToken cancellationToken = default);

    Task DeleteAsync(long empresaFiscalId, long cfdiMetadataId, CancellationToken cancellationToken = default);
}
