/*
 * Reconciles a company's SAT metadata with its downloaded XML for one month and document type, and
 * stores the outcome. GenerateAsync loads emitted and received metadata plus the period's XML.
 * Compare then gives each UUID at most one incidence, after which the method writes a Conciliacion
 * header, one detail per incidence and a process-log entry. GetLatestAsync reads a stored
 * reconciliation back and names its incidences from the active catalogue. Incidence keys come from
 * CatalogSeedService and are matched to catalogue rows by key, ignoring case.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class ReconciliationService : IReconciliationService
{
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly IConciliacionRepository _conciliacionRepository;
    private readonly ITipoIncidenciaRepository _tipoIncidenciaRepository;
    private readonly IProcessLogService _processLogService;

    public ReconciliationService(
        ICfdiMetadataRepository cfdiMetadataRepository,
        ICfdiXmlRepository cfdiXmlRepository,
        IConciliacionRepository conciliacionRepository,
        ITipoIncidenciaRepository tipoIncidenciaRepository,
        IProcessLogService processLogService)
    {
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _cfdiXmlRepository = cfdiXmlRepository;
        _conciliacionRepository = conciliacionRepository;
        _tipoIncidenciaRepository = tipoIncidenciaRepository;
        _processLogService = processLogService;
    }

    public async Task<ConciliacionResultDto> GenerateAsync(long empresaFiscalId, int ejercicio, int mes, string observaciones, string usuario, CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi)
    {
        // startedAt is taken before any loading and serves both as FechaGeneracion and as the
        // start time of the process-log entry.
        var startedAt = DateTime.Now;
        var metadata = (await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Emitido, cancellationToken, tipoDocumento))
            .Concat(await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Recibido, cancellationToken, tipoDocumento))
            .ToArray();

        // XML without any metadata carry no document type in the database; they are told apart by their own type ("R" = retenciones).
        var xmls = (await _cfdiXmlRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, cancellationToken, tipoDocumento)).ToList();
        // Reloads the period without the type filter and keeps only XML with no metadata link that
        // are not already in the list by Id, so no XML is counted twice. Because the two booleans
        // must be equal, R-type XML are added only on Retencion runs and all other types only on
        // other runs.
        var withoutMetadata = (await _cfdiXmlRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, cancellationToken))
            .Where(item => item.CfdiMetadataId is null && xmls.All(xml => xml.Id != item.Id)
                && string.Equals(item.TipoComprobante, "R", StringComparison.OrdinalIgnoreCase) == (tipoDocumento == CfdiDocumentType.Retencion));
        xmls.AddRange(withoutMetadata);

        // Compare receives the combined list, so the added XML can only produce SinMetadata,
        // duplicate or cancellation incidences.
        var incidences = Compare(metadata, xmls);
        var tipos = await _tipoIncidenciaRepository.GetActiveAsync(cancellationToken);
        // TotalRegistros counts distinct upper-cased UUIDs across both sources. For example, 10
        // metadata and 9 XML sharing 8 UUIDs give 11. Estatus is already Finalizada before any
        // detail is written.
        var conciliacion = new Conciliacion
        {
            EmpresaFiscalId = empresaFiscalId,
            Ejercicio = ejercicio,
            Mes = mes,
            TipoDocumento = tipoDocumento,
            Estatus = ReconciliationStatus.Finalizada,
            TotalRegistros = metadata.Select(item => item.UUID.ToUpperInvariant()).Union(xmls.Select(item => item.UUID.ToUpperInvariant())).Count(),
            TotalIncidencias = incidences.Count,
            FechaGeneracion = startedAt,
            Observaciones = observaciones,
            CreatedAt = DateTime.Now,
            CreatedBy = usuario
        };
        // The header is stored first because every detail needs its generated Id.
        conciliacion.Id = await _conciliacionRepository.CreateAsync(conciliacion, cancellationToken);

        var detalles = new List<ConciliacionDetalleDto>();
        foreach (var (clave, detalle) in incidences)
        {
            // A key with no active catalogue row gets a null TipoIncidenciaId and is shown with
            // the default seed name instead.
            var tipo = tipos.FirstOrDefault(item => string.Equals(item.Clave, clave, StringComparison.OrdinalIgnoreCase));
            detalle.ConciliacionId = conciliacion.Id;
            detalle.TipoIncidenciaId = tipo?.Id;
            detalle.CreatedAt = DateTime.Now;
            detalle.CreatedBy = usuario;
            // Details are inserted one at a time, in the order Compare produced them.
            detalle.Id = await _conciliacionRepository.CreateDetailAsync(detalle, cancellationToken);
            detalles.Add(ToDto(detalle, tipo?.Nombre ?? IncidenceName(clave)));
        }

        var message = $"Periodo {ejercicio}-{mes:00}. Registros: {conciliacion.TotalRegistros}. Incidencias: {conciliacion.TotalIncidencias}.";
        // Any incidence makes the log entry ConAdvertencias; zero incidences give Exitoso.
        var resultType = incidences.Count == 0 ? ProcessResultType.Exitoso : ProcessResultType.ConAdvertencias;
        await _processLogService.RegisterAsync(SystemModuleType.Conciliacion, "Conciliacion CFDI", resultType, message, startedAt, DateTime.Now, usuario, cancellationToken);
        return ToResult(conciliacion, detalles);
    }

    public async Task<ConciliacionResultDto> GetLatestAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var conciliacion = await _conciliacionRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, cancellationToken, tipoDocumento);
        // A period with no stored reconciliation returns null through null!, so callers must check
        // for it despite the non-nullable return type.
        if (conciliacion is null)
            return null!;

        var tipos = await _tipoIncidenciaRepository.GetActiveAsync(cancellationToken);
        var detalles = await _conciliacionRepository.GetDetailsAsync(conciliacion.Id, cancellationToken);
        // A detail with no type, or whose type is no longer active, gets an empty name here,
        // whereas GenerateAsync falls back to the seed name.
        return ToResult(conciliacion, detalles.Select(item => ToDto(item, tipos.FirstOrDefault(tipo => tipo.Id == item.TipoIncidenciaId)?.Nombre ?? string.Empty)).ToArray());
    }

    internal static List<(string Clave, ConciliacionDetalle Detalle)> Compare(IReadOnlyCollection<CfdiMetadata> metadata, IReadOnlyCollection<CfdiXml> xmls)
    {
        // Both sides are grouped by UUID trimmed and upper-cased, and the loop walks the union of
        // the keys, so each UUID yields at most one incidence.
        var metadataByUuid = metadata.ToLookup(item => item.UUID.Trim().ToUpperInvariant());
        var xmlByUuid = xmls.ToLookup(item => item.UUID.Trim().ToUpperInvariant());
        var result = new List<(string, ConciliacionDetalle)>();

        foreach (var uuid in metadataByUuid.Select(group => group.Key).Union(xmlByUuid.Select(group => group.Key)))
        {
            // When a UUID is duplicated, only the first entry on each side supplies the ids and
            // amounts stored on the detail.
            var meta = metadataByUuid[uuid].FirstOrDefault();
            var xml = xmlByUuid[uuid].FirstOrDefault();
            // Checks run in a fixed order and the first match wins: duplicate on either side, no
            // metadata, cancelled in metadata or XML, no XML, invalid XML, totals apart by more
            // than 0.01. So cancelled metadata without XML reports Cancelado, not SinXml. Metadata
            // of 100.00 against XML of 100.02 gives DiferenciaImporte with -0.02, while 100.01
            // passes.
            var (clave, observaciones) = metadataByUuid[uuid].Count() > 1 || xmlByUuid[uuid].Count() > 1
                ? (CatalogSeedService.Duplicado, $"El UUID aparece {metadataByUuid[uuid].Count()} veces en metadata y {xmlByUuid[uuid].Count()} veces en XML.")
                : meta is null ? (CatalogSeedService.SinMetadata, "El XML no aparece en la metadata del SAT.")
                : IsCancelled(meta.EstatusComprobante) || IsCancelled(xml?.EstadoCfdi) ? (CatalogSeedService.Cancelado, "El CFDI esta cancelado en el SAT.")
                : xml is null ? (CatalogSeedService.SinXml, "El XML del CFDI no se ha descargado.")
                : !xml.XmlValido ? (CatalogSeedService.XmlInvalido, string.IsNullOrWhiteSpace(xml.MensajeError) ? "El XML no ha sido procesado." : xml.MensajeError)
                : Math.Abs(meta.Total - xml.Total) > 0.01m ? (CatalogSeedService.DiferenciaImporte, $"El total de la metadata difiere del XML por {meta.Total - xml.Total:0.00}.")
                : (null, null);

            // A UUID that passes every check produces no detail.
            if (clave is null)
                continue;

            // A missing side stores a null id and a 0 amount. The UUID stored is the normalised
            // key, not the original text.
            result.Add((clave, new ConciliacionDetalle
            {
                CfdiMetadataId = meta?.Id,
                CfdiXmlId = xml?.Id,
                UUID = uuid,
                ImporteMetadata = meta?.Total ?? 0m,
                ImporteXml = xml?.Total ?? 0m,
                Observaciones = observaciones!,
                Atendida = false
            }));
        }

        return result;
    }

    internal static ConciliacionDetalleDto ToDto(ConciliacionDetalle detalle, string tipoIncidencia) => new()
    {
        UUID = detalle.UUID,
        ImporteMetadata = detalle.ImporteMetadata,
        ImporteXml = detalle.ImporteXml,
        TipoIncidencia = tipoIncidencia,
        Observaciones = detalle.Observaciones ?? string.Empty,
        Atendida = detalle.Atendida
    };

    /// <summary>
    /// First throws InvalidOperationException when the key is not among the default incidence
    /// types.
    /// </summary>
    internal static string IncidenceName(string clave) => CatalogSeedService.DefaultIncidenceTypes.First(item => item.Clave == clave).Nombre;

    /// <summary>
    /// After trimming, "0" or any text starting with "Cancel" in any case counts as cancelled; null
    /// does not.
    /// </summary>
    private static bool IsCancelled(string? estado) =>
        estado?.Trim() == "0" || estado?.Trim().StartsWith("Cancel", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Estatus is exposed as the enum member name, and a null Observaciones becomes an empty
    /// string.
    /// </summary>
    private static ConciliacionResultDto ToResult(Conciliacion conciliacion, IReadOnlyCollection<ConciliacionDetalleDto> detalles) => new()
    {
        ConciliacionId = conciliacion.Id,
        Ejercicio = conciliacion.Ejercicio,
        Mes = conciliacion.Mes,
        TotalRegistros = conciliacion.TotalRegistros,
        TotalIncidencias = conciliacion.TotalIncidencias,
        Estatus = conciliacion.Estatus.ToString(),
        Observaciones = conciliacion.Observaciones ?? string.Empty,
        Detalles = detalles
    };
}
