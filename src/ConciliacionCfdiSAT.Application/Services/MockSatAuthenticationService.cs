/*
 * Stands in for SAT credential checks. Both methods finish synchronously with a success result
 * marked IsMock and do not look at the company id or the token.
 */
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class MockSatAuthenticationService : ISatAuthenticationService
{
    public Task<SatAuthenticationResultDto> ValidateCredentialsAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new SatAuthenticationResultDto
        {
            IsAuthenticated = true,
            IsMock = true,
            Message = "Autenticacion simulada correcta (ambiente SAT Mock).",
            CheckedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Reports a successful reset without changing anything, since the class keeps no state.
    /// </summary>
    public Task<ConnectionResetResultDto> ResetConnectionAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new ConnectionResetResultDto { Success = true, Message = "Conexion SAT simulada reiniciada." });
    }
}
