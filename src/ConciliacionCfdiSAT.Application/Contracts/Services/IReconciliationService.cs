/*
 * Declares generating and reading a reconciliation result for a fiscal company, year and month,
 * with the document type defaulting to Cfdi.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IReconciliationService
{
    Task<ConciliacionResultDto> GenerateAsync(long empresaFiscalId, int ejercicio, int mes, string observaciones, string usuario, CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi);
    /// <summary>
    /// Unlike GenerateAsync, it takes no observaciones or usuario. tipoDocumento follows the token,
    /// so it is set by name when no token is given.
    /// </summary>
    Task<ConciliacionResultDto> GetLatestAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi);
}
