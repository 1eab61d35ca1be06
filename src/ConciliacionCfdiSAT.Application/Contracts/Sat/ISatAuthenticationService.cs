/*
 * SAT connection contract per company: one call validates the stored credentials and the other
 * resets the connection, each returning its own result DTO.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Sat;

public interface ISatAuthenticationService
{
    Task<SatAuthenticationResultDto> ValidateCredentialsAsync(long empresaFiscalId, CancellationToken cancellationToken = default);

    Task<ConnectionResetResultDto> ResetConnectionAsync(long empresaFiscalId, CancellationToken cancellationToken = default);
}
