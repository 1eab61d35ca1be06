/*
 * Reconciles retention metadata against the stored retention XMLs for one company, query type and
 * RFC filter over a date range. Both repositories are read with CfdiDocumentType.Retencion,
 * ReconciliationService.Compare pairs the two sets into incidences, and each incidence becomes a
 * detail DTO labelled by the name of its key. The run is then written to the process log, and the
 * same counts and message are returned.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class RetentionReconciliationService : IRetentionReconciliationService
{
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly IProcessLogService _processLogService;

    public RetentionReconciliationService(
        ICfdiMetadataRepository cfdiMetadataRepository,
        ICfdiXmlRepository cfdiXmlRepository,
        IProcessLogService processLogService)
    {
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _cfdiXmlRepository = cfdiXmlRepository;
        _processLogService = processLogService;
    }

    public async Task<RetentionReconciliationResultDto> ReconcileAsync(long empresaFiscalId, DateTime fechaInicial, DateTime fechaFinal, CfdiSourceType tipoConsulta, string rfcFiltro, string usuario, CancellationToken cancellationToken = default)
    {
        // Local time taken before either repository read, so the logged span covers both queries
        // and the comparison.
        var startedAt = DateTime.Now;
        var metadata = await _cfdiMetadataRepository.GetByRangeAsync(empresaFiscalId, fechaInicial, fechaFinal, tipoConsulta, rfcFiltro, cancellationToken, CfdiDocumentType.Retencion);
        var xmls = await _cfdiXmlRepository.GetByRangeAsync(empresaFiscalId, fechaInicial, fechaFinal, tipoConsulta, rfcFiltro, cancellationToken, CfdiDocumentType.Retencion);
        var detalles = ReconciliationService.Compare(metadata, xmls)
            .Select(item => ReconciliationService.ToDto(item.Detalle, ReconciliationService.IncidenceName(item.Clave)))
            .ToArray();

        var message = $"Conciliacion de retenciones completada. Metadata: {metadata.Count}. XML: {xmls.Count}. Incidencias: {detalles.Length}.";
        // A single incidence is enough to mark the run ConAdvertencias: 0 incidences logs Exitoso,
        // and 1 or more logs ConAdvertencias.
        var resultType = detalles.Length == 0 ? ProcessResultType.Exitoso : ProcessResultType.ConAdvertencias;
        // The log entry is awaited before the result is built, so if RegisterAsync throws the
        // caller gets the exception instead of the result.
        await _processLogService.RegisterAsync(SystemModuleType.Conciliacion, "Conciliacion retenciones", resultType, message, startedAt, DateTime.Now, usuario, cancellationToken);

        return new RetentionReconciliationResultDto
        {
            TotalMetadata = metadata.Count,
            TotalXml = xmls.Count,
            TotalIncidencias = detalles.Length,
            Message = message,
            Detalles = detalles
        };
    }
}
