/*
 * Declares starting an XML download for a query and listing download request statuses. The
 * download takes separate directories for zip files and for XML files.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IXmlDownloadService
{
    /// <summary>
    /// autoProcessXml defaults to true and comes before the token, so a caller passing only a token
    /// must name it or also pass the flag.
    /// </summary>
    Task<XmlDownloadExecutionResultDto> ExecuteAsync(
        XmlDownloadQueryDto query,
        string zipDirectory,
        string xmlDirectory,
        string usuario,
        bool autoProcessXml = true,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// tipoDocumento defaults to Cfdi and comes after the token.
    /// </summary>
    Task<IReadOnlyCollection<XmlDownloadRequestStatusDto>> GetRequestsAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        Domain.Enums.CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        Domain.Enums.CfdiDocumentType tipoDocumento = Domain.Enums.CfdiDocumentType.Cfdi);
}
