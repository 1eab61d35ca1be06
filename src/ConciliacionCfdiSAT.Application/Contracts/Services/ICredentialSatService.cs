/*
 * Reads a company's active SAT credential and saves one; the password is passed as a separate
 * parameter named encryptedPassword.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ICredentialSatService
{
    Task<CredencialSatDto> GetActiveAsync(long empresaFiscalId, CancellationToken cancellationToken = default);

    Task<CredencialSatDto> SaveAsync(
        CredencialSatDto credencial,
        string encryptedPassword,
        string usuario,
        CancellationToken cancellationToken = default);
}
