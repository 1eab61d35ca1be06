/*
 * Lists, records and removes accounting reclassifications, each assigning a stored SAT metadata
 * CFDI to another fiscal year and month. Candidate listing is passed straight to the repository.
 * ApplyAsync checks each id against the company before upserting. Both write paths end with one
 * Conciliacion process-log entry marked Exitoso.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class CfdiReclassificationService : ICfdiReclassificationService
{
    private readonly ICfdiReclasificacionContableRepository _reclasificacionRepository;
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly IProcessLogService _processLogService;

    public CfdiReclassificationService(
        ICfdiReclasificacionContableRepository reclasificacionRepository,
        ICfdiMetadataRepository cfdiMetadataRepository,
        IProcessLogService processLogService)
    {
        _reclasificacionRepository = reclasificacionRepository;
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _processLogService = processLogService;
    }

    public Task<IReadOnlyCollection<CfdiReclasificacionItemDto>> GetCandidatesAsync(long empresaFiscalId, int ejercicio, int mes, CfdiSourceType? tipoConsulta, CancellationToken cancellationToken = default)
    {
        return _reclasificacionRepository.GetCandidatesAsync(empresaFiscalId, ejercicio, mes, tipoConsulta, cancellationToken);
    }

    /// <summary>
    /// Ids that are unknown or belong to another company are skipped without error and are not
    /// counted. The return value is the number of upserts made.
    /// </summary>
    public async Task<int> ApplyAsync(long empresaFiscalId, IReadOnlyCollection<long> cfdiMetadataIds, int ejercicioAplicacion, int mesAplicacion, string motivo, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var affected = 0;
        foreach (var id in cfdiMetadataIds)
        {
            var metadata = await _cfdiMetadataRepository.GetByIdAsync(id, cancellationToken);
            if (metadata is null || metadata.EmpresaFiscalId != empresaFiscalId)
                continue;

            // Both Created and Updated fields are filled, so the same entity serves a first insert
            // and a re-application to an id that is already reclassified.
            await _reclasificacionRepository.UpsertAsync(new CfdiReclasificacionContable
            {
                EmpresaFiscalId = empresaFiscalId,
                CfdiMetadataId = id,
                UUID = metadata.UUID,
                EjercicioAplicacion = ejercicioAplicacion,
                MesAplicacion = mesAplicacion,
                Motivo = motivo,
                CreatedAt = DateTime.Now,
                CreatedBy = usuario,
                UpdatedAt = DateTime.Now,
                UpdatedBy = usuario
            }, cancellationToken);
            affected++;
        }

        // The month is zero-padded, so a mesAplicacion of 3 is written as 03 after the year.
        var message = $"Se reclasificaron {affected} CFDI al periodo {ejercicioAplicacion}-{mesAplicacion:00}.";
        await _processLogService.RegisterAsync(SystemModuleType.Conciliacion, "Reclasificacion contable", ProcessResultType.Exitoso, message, startedAt, DateTime.Now, usuario, cancellationToken);
        return affected;
    }

    /// <summary>
    /// Unlike ApplyAsync, ids are not looked up here; each is passed to DeleteAsync with the
    /// company id. The returned count and the logged message give the number of ids received, not
    /// rows actually removed.
    /// </summary>
    public async Task<int> RemoveAsync(long empresaFiscalId, IReadOnlyCollection<long> cfdiMetadataIds, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        foreach (var id in cfdiMetadataIds)
            await _reclasificacionRepository.DeleteAsync(empresaFiscalId, id, cancellationToken);

        var message = $"Se removio la reclasificacion de {cfdiMetadataIds.Count} CFDI.";
        await _processLogService.RegisterAsync(SystemModuleType.Conciliacion, "Quitar reclasificacion contable", ProcessResultType.Exitoso, message, startedAt, DateTime.Now, usuario, cancellationToken);
        return cfdiMetadataIds.Count;
    }
}
