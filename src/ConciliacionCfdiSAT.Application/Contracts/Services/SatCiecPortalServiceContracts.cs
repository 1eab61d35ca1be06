/*
 * Declares two portal contracts keyed by fiscal company. The first prepares a captcha, logs in
 * with an access RFC, password and captcha text, and clears state. The second ensures a query page
 * for a source type and queries metadata with a MetadataQueryDto.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ISatCiecPortalService
{
    Task<SatCiecCaptchaDto> PrepareCaptchaAsync(long empresaFiscalId, string rfcAcceso, CancellationToken cancellationToken = default);
    /// <summary>
    /// usuario is nullable here, while password and captchaText are plain strings.
    /// </summary>
    Task<SatCiecLoginResultDto> LoginAsync(long empresaFiscalId, string rfcAcceso, string password, string captchaText, string? usuario, CancellationToken cancellationToken = default);
    Task ClearAsync(long empresaFiscalId, CancellationToken cancellationToken = default);
}

public interface ISatCiecCfdiPortalQueryService
{
    Task<SatCiecCfdiPortalContextDto> EnsureQueryPageAsync(long empresaFiscalId, Domain.Enums.CfdiSourceType tipoConsulta, CancellationToken cancellationToken = default);
    Task<SatCiecMetadataQueryResultDto> QueryMetadataAsync(long empresaFiscalId, MetadataQueryDto query, CancellationToken cancellationToken = default);
}
