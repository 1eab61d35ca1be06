/*
 * Persistence for stored CFDI XML documents: insert, update, lookup by UUID, a pending-processing
 * query, and month or date-range queries. Unlike in ICfdiMetadataRepository, the optional document
 * type here defaults to null.
 */
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiXmlRepository
{
    Task<long> CreateAsync(CfdiXml entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(CfdiXml entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only a UUID, with no company or source-type scope, unlike the metadata lookup.
    /// </summary>
    Task<CfdiXml?> GetByUuidAsync(string uuid, CancellationToken cancellationToken = default);

    /// <summary>
    /// The document-type filter comes after the cancellation token, so callers pass the token first
    /// or name the argument.
    /// </summary>
    Task<IReadOnlyCollection<CfdiXml>> GetPendingProcessingAsync(CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null);

    /// <summary>
    /// Takes no CfdiSourceType, while GetByRangeAsync requires one along with an RFC filter.
    /// </summary>
    Task<IReadOnlyCollection<CfdiXml>> GetByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = null);

    Task<IReadOnlyCollection<CfdiXml>> GetByRangeAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string rfcFiltro,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = null);
}
