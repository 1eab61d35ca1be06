/*
 * Checks a company's e.firma against SAT by opening a mass-download client for it, and reports the
 * outcome as a result object instead of throwing. Resetting the connection only returns a fixed
 * success reply, because each call here opens and disposes its own client.
 */
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class RealSatAuthenticationService : ISatAuthenticationService
{
    private readonly ICredencialSatRepository _credencialSatRepository;
    private readonly Func<string, string> _unprotectPassword;
    private readonly SatServiceOptions _options;

    public RealSatAuthenticationService(ICredencialSatRepository credencialSatRepository, Func<string, string> unprotectPassword, SatServiceOptions options)
    {
        _credencialSatRepository = credencialSatRepository;
        _unprotectPassword = unprotectPassword;
        _options = options;
    }

    public async Task<SatAuthenticationResultDto> ValidateCredentialsAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The check passes when opening the client with the non-retenciones service (false)
            // doesn't throw. The client is disposed when the try block ends, after its RFC and
            // certificate expiry have been read into the message.
            using var client = await SatDescargaMasivaClient.OpenAsync(_credencialSatRepository, _unprotectPassword, _options, empresaFiscalId, false, cancellationToken).ConfigureAwait(false);
            return new SatAuthenticationResultDto
            {
                IsAuthenticated = true,
                Message = $"Autenticacion SAT exitosa para {client.Rfc} con e.firma vigente hasta {client.Certificate.NotAfter:dd/MM/yyyy}.",
                CheckedAt = DateTime.Now
            };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Any exception becomes a failed result that carries its message. The one exception is
            // when cancellation was requested: the filter then lets the exception reach the
            // caller.
            return new SatAuthenticationResultDto
            {
                IsAuthenticated = false,
                Message = "No fue posible autenticar la e.firma ante el SAT: " + ex.Message,
                CheckedAt = DateTime.Now
            };
        }
    }

    /// <summary>
    /// Returns Success without contacting SAT or reading the repository. The company id and token
    /// are not used.
    /// </summary>
    public Task<ConnectionResetResultDto> ResetConnectionAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new ConnectionResetResultDto
        {
            Success = true,
            Message = "Cada consulta al SAT se autentica de nuevo con la e.firma; no hay conexion guardada que reiniciar."
        });
    }
}
