/*
 * Service layer for reclassification: list candidates for a month, apply a target year and month
 * with a reason to many metadata ids, or remove reclassifications, recording the acting user.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ICfdiReclassificationService
{
    Task<IReadOnlyCollection<CfdiReclasificacionItemDto>> GetCandidatesAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType? tipoConsulta,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a read-only collection of ids, so one call covers a batch and returns a single int.
    /// </summary>
    Task<int> ApplyAsync(
        long empresaFiscalId,
        IReadOnlyCollection<long> cfdiMetadataIds,
        int ejercicioAplicacion,
        int mesAplicacion,
        string motivo,
        string usuario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs no target period or reason; only the ids and the user are passed.
    /// </summary>
    Task<int> RemoveAsync(
        long empresaFiscalId,
        IReadOnlyCollection<long> cfdiMetadataIds,
        string usuario,
        CancellationToken cancellationToken = default);
}
