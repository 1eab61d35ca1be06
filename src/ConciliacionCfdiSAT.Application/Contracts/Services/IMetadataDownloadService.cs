/*
 * Declares how SAT metadata records get into storage and how they are read back. Three entry
 * points differ by input: a query alone, a list of selected paths, or records already in hand with
 * a payload string. All three take a storage directory and a user, and return a
 * MetadataDownloadResultDto.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IMetadataDownloadService
{
    Task<MetadataDownloadResultDto> ExecuteAsync(
        MetadataQueryDto query,
        string storageDirectory,
        string usuario,
        CancellationToken cancellationToken = default);
    Task<MetadataDownloadResultDto> ImportFromFilesAsync(
        MetadataQueryDto query,
        IReadOnlyCollection<string> selectedPaths,
        string storageDirectory,
        string usuario,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other two entry points, this one receives the SatMetadataRecordDto records
    /// directly, together with a sourcePayload string.
    /// </summary>
    Task<MetadataDownloadResultDto> PersistPortalRecordsAsync(
        MetadataQueryDto query,
        IReadOnlyCollection<SatMetadataRecordDto> records,
        string storageDirectory,
        string usuario,
        string sourcePayload,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// tipoDocumento defaults to Cfdi but is nullable, so null can be passed explicitly. It follows
    /// the token, so callers set it by name to skip the token.
    /// </summary>
    Task<IReadOnlyCollection<SatMetadataRecordDto>> GetStoredAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string rfcFiltro,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi);
}
