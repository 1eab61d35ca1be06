/*
 * Declares validating a portal session per fiscal company, and reading, saving and clearing the
 * stored session for that company.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ISatPortalAccessService
{
    Task<SatPortalValidationResultDto> ValidateSessionAsync(long empresaFiscalId, CancellationToken cancellationToken = default);
}

public interface ISatPortalSessionService
{
    /// <summary>
    /// The result is nullable, so callers must handle a company with no stored session.
    /// </summary>
    Task<SatPortalSessionDto?> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a session DTO and returns one, alongside the acting user.
    /// </summary>
    Task<SatPortalSessionDto> SaveAsync(SatPortalSessionDto session, string usuario, CancellationToken cancellationToken = default);
    Task ClearAsync(long empresaFiscalId, string usuario, CancellationToken cancellationToken = default);
}
