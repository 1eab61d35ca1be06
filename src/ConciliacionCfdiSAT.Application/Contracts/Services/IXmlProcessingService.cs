/*
 * Declares listing and processing pending XML items, both optionally narrowed by a nullable
 * document type that defaults to null.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IXmlProcessingService
{
    Task<IReadOnlyCollection<XmlPendingItemDto>> GetPendingAsync(CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null);
    /// <summary>
    /// Progress is reported as strings through an optional IProgress&lt;string&gt;. The token sits
    /// between progress and tipoDocumento.
    /// </summary>
    Task<XmlProcessingResultDto> ProcessPendingAsync(string usuario, IProgress<string>? progress = null, CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null);
}
