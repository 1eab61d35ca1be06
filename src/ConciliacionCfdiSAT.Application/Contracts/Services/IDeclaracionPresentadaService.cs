/*
 * Service for filed declarations: list them per company, save one and get the saved DTO back, and
 * delete by id. Unlike the repository delete, DeleteAsync here also takes the company id and user.
 */
namespace ConciliacionCfdiSAT.Application.Contracts.Services;

using ConciliacionCfdiSAT.Domain.Dtos;

public interface IDeclaracionPresentadaService
{
    Task<IReadOnlyCollection<DeclaracionPresentadaDto>> GetByEmpresaFiscalIdAsync(
        long empresaFiscalId,
        CancellationToken cancellationToken = default);

    Task<DeclaracionPresentadaDto> SaveAsync(
        DeclaracionPresentadaDto declaracion,
        string usuario,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        long empresaFiscalId,
        long id,
        string usuario,
        CancellationToken cancellationToken = default);
}
