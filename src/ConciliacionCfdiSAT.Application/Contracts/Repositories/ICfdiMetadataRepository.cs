/*
 * Persistence for CFDI metadata rows: single and bulk inserts, updates, and lookups by id, UUID,
 * UUID set, month or date range. Every lookup except GetByIdAsync is scoped by company and
 * CfdiSourceType, and takes a trailing optional document type that defaults to
 * CfdiDocumentType.Cfdi rather than null.
 */
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ICfdiMetadataRepository
{
    Task<long> CreateAsync(CfdiMetadata entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(CfdiMetadata entity, CancellationToken cancellationToken = default);

    Task<CfdiMetadata?> GetByIdAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an int, unlike CreateAsync, which returns a long.
    /// </summary>
    Task<int> CreateManyAsync(IEnumerable<CfdiMetadata> items, CancellationToken cancellationToken = default);

    /// <summary>
    /// tipoDocumento follows the cancellation token, so a caller wanting another document type
    /// passes it by name; the nullable type also allows an explicit null.
    /// </summary>
    Task<CfdiMetadata?> GetByUuidAsync(
        long empresaFiscalId,
        string uuid,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi);

    Task<IReadOnlyCollection<CfdiMetadata>> GetByUuidsAsync(
        long empresaFiscalId,
        IEnumerable<string> uuids,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi);

    Task<IReadOnlyCollection<CfdiMetadata>> GetByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi);

    /// <summary>
    /// rfcFiltro is declared as a non-nullable string.
    /// </summary>
    Task<IReadOnlyCollection<CfdiMetadata>> GetByRangeAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string rfcFiltro,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi);
}
