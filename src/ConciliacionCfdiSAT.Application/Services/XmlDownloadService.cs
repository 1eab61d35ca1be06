/*
 * Runs one SAT XML download for a company and query. It follows up the latest matching stored
 * request or creates a new one, and saves its status. Once SAT reports Finalizada, it downloads
 * the packages, unzips them, registers each new XML as pending and stores a row per package. It
 * can then trigger processing of pending XMLs. Each outcome of ExecuteAsync, including exceptions,
 * is written to the SAT log through LogAsync. GetRequestsAsync lists the stored requests with
 * their package and XML counts.
 */
using System.IO.Compression;
using System.Xml.Linq;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class XmlDownloadService : IXmlDownloadService
{
    private readonly ISatXmlDownloadService _satXmlDownloadService;
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly ISolicitudDescargaRepository _solicitudDescargaRepository;
    private readonly IPaqueteDescargaRepository _paqueteDescargaRepository;
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly IBitacoraSatRepository _bitacoraSatRepository;
    private readonly IXmlProcessingService _xmlProcessingService;

    public XmlDownloadService(
        ISatXmlDownloadService satXmlDownloadService,
        ICfdiMetadataRepository cfdiMetadataRepository,
        ISolicitudDescargaRepository solicitudDescargaRepository,
        IPaqueteDescargaRepository paqueteDescargaRepository,
        ICfdiXmlRepository cfdiXmlRepository,
        IBitacoraSatRepository bitacoraSatRepository,
        IXmlProcessingService xmlProcessingService)
    {
        _satXmlDownloadService = satXmlDownloadService;
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _solicitudDescargaRepository = solicitudDescargaRepository;
        _paqueteDescargaRepository = paqueteDescargaRepository;
        _cfdiXmlRepository = cfdiXmlRepository;
        _bitacoraSatRepository = bitacoraSatRepository;
        _xmlProcessingService = xmlProcessingService;
    }

    public async Task<XmlDownloadExecutionResultDto> ExecuteAsync(XmlDownloadQueryDto query, string zipDirectory, string xmlDirectory, string usuario, bool autoProcessXml = true, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var useRetenciones = query.TipoDocumento == CfdiDocumentType.Retencion;
        // The filter is normalized the same way for the lookup and for the stored request, so
        // repeated runs match; a blank filter becomes null.
        var rfcFiltro = string.IsNullOrWhiteSpace(query.RfcFiltro) ? null : query.RfcFiltro.Trim().ToUpperInvariant();
        SolicitudDescarga? solicitud = null;
        try
        {
            // A request SAT still works on (or finished without downloaded packages) is followed up instead of being sent again.
            solicitud = await _solicitudDescargaRepository.GetLatestByCriteriaAsync(query.EmpresaFiscalId, SatRequestType.Xml, query.TipoConsulta, query.FechaInicial, query.FechaFinal, rfcFiltro, cancellationToken, useRetenciones);
            // A Finalizada request that already has packages counts as done, so running the same
            // query again sends a fresh request to SAT.
            var continuar = solicitud is { EstatusSolicitud: SatRequestStatus.Aceptada or SatRequestStatus.EnProceso }
                || solicitud is { EstatusSolicitud: SatRequestStatus.Finalizada } && (await _paqueteDescargaRepository.GetBySolicitudIdAsync(solicitud.Id, cancellationToken)).Count == 0;
            SatXmlRequestDto request;
            if (continuar)
            {
                // solicitud is non-null here because continuar can only be true when it matched.
                request = await _satXmlDownloadService.GetRequestStatusAsync(query.EmpresaFiscalId, solicitud!.SolicitudSatId, cancellationToken, useRetenciones);
            }
            else
            {
                var created = await _satXmlDownloadService.CreateRequestAsync(query, cancellationToken);
                solicitud = new SolicitudDescarga
                {
                    EmpresaFiscalId = query.EmpresaFiscalId,
                    TipoSolicitud = SatRequestType.Xml,
                    TipoConsulta = query.TipoConsulta,
                    IncluyeRetenciones = useRetenciones,
                    FechaInicial = query.FechaInicial.Date,
                    FechaFinal = query.FechaFinal.Date,
                    RfcFiltro = rfcFiltro,
                    SolicitudSatId = created.SolicitudSatId,
                    EstatusSolicitud = created.EstatusSolicitud,
                    FechaSolicitud = DateTime.Now,
                    MensajeSat = created.Message,
                    CreatedAt = DateTime.Now,
                    CreatedBy = usuario
                };
                // The generated Id is needed before the update below and before package rows
                // reference this request.
                solicitud.Id = await _solicitudDescargaRepository.CreateAsync(solicitud, cancellationToken);
                // A rejected or failed creation skips verification; any other status is checked
                // with SAT immediately.
                request = created.EstatusSolicitud is SatRequestStatus.Rechazada or SatRequestStatus.Error
                    ? created
                    : await _satXmlDownloadService.GetRequestStatusAsync(query.EmpresaFiscalId, created.SolicitudSatId, cancellationToken, useRetenciones);
            }

            // Keeps the DTO's ID equal to the stored one, whichever branch produced the request.
            request.SolicitudSatId = solicitud.SolicitudSatId;
            solicitud.EstatusSolicitud = request.EstatusSolicitud;
            solicitud.MensajeSat = request.Message;
            solicitud.FechaActualizacion = DateTime.Now;
            solicitud.UpdatedAt = DateTime.Now;
            solicitud.UpdatedBy = usuario;
            // The status is persisted before any download, so a later failure still leaves SAT's
            // latest status saved.
            await _solicitudDescargaRepository.UpdateAsync(solicitud, cancellationToken);

            var result = new XmlDownloadExecutionResultDto
            {
                SolicitudDescargaId = solicitud.Id,
                SolicitudSatId = solicitud.SolicitudSatId,
                EstatusSolicitud = request.EstatusSolicitud,
                IsMock = request.IsMock,
                Message = request.Message
            };
            // While SAT has not finished, the run ends here. It logs Error for Rechazada or Error
            // and Exitoso for Aceptada or EnProceso, and the next run continues the same request.
            if (request.EstatusSolicitud != SatRequestStatus.Finalizada)
            {
                await LogAsync(solicitud.Id, request.EstatusSolicitud is SatRequestStatus.Rechazada or SatRequestStatus.Error ? ProcessResultType.Error : ProcessResultType.Exitoso, $"Solicitud {solicitud.SolicitudSatId}: {request.EstatusSolicitud}. {request.Message}", startedAt, usuario, cancellationToken);
                return result;
            }

            var metadata = await _cfdiMetadataRepository.GetByRangeAsync(query.EmpresaFiscalId, query.FechaInicial, query.FechaFinal, query.TipoConsulta, rfcFiltro, cancellationToken, query.TipoDocumento);
            // Keys are upper-case UUIDs, and DistinctBy keeps the first of any duplicates so
            // ToDictionary cannot throw on a repeated UUID.
            var metadataByUuid = metadata.DistinctBy(item => item.UUID.ToUpperInvariant()).ToDictionary(item => item.UUID.ToUpperInvariant());
            var response = await _satXmlDownloadService.DownloadPackagesAsync(query.EmpresaFiscalId, request, metadata.Select(MetadataDownloadService.ToRecord).ToArray(), zipDirectory, xmlDirectory, cancellationToken, useRetenciones);
            int registered = 0, alreadyRegistered = 0, failed = 0;

            foreach (var package in response.Packages)
            {
                try
                {
                    // Packages with Error status or a missing ZIP skip extraction but still get a
                    // stored row below.
                    if (package.EstatusPaquete != PackageStatus.Error && File.Exists(package.RutaZip))
                    {
                        package.RutaDescompresion = Path.Combine(xmlDirectory, package.IdentificadorPaquete);
                        // Each package is extracted into a folder named after its identifier, with
                        // overwrite on, so re-running over the same folder does not fail on
                        // existing files.
                        ZipFile.ExtractToDirectory(package.RutaZip, package.RutaDescompresion, true);
                        var files = Directory.GetFiles(package.RutaDescompresion, "*.xml", SearchOption.AllDirectories);
                        package.TotalArchivosXml = files.Length;
                        package.EstatusPaquete = PackageStatus.Descomprimido;
                        foreach (var file in files)
                        {
                            try
                            {
                                var descriptor = XmlDocumentInspector.Inspect(XDocument.Load(file), file);
                                // A UUID already stored as an XML is counted and skipped rather
                                // than created twice.
                                if (await _cfdiXmlRepository.GetByUuidAsync(descriptor.Uuid, cancellationToken) is not null)
                                {
                                    alreadyRegistered++;
                                    continue;
                                }

                                // Uses the prefetched metadata first and falls back to a per-UUID
                                // lookup; the result may still be null.
                                var linked = metadataByUuid.GetValueOrDefault(descriptor.Uuid)
                                    ?? await _cfdiMetadataRepository.GetByUuidAsync(query.EmpresaFiscalId, descriptor.Uuid, query.TipoConsulta, cancellationToken, query.TipoDocumento);
                                await _cfdiXmlRepository.CreateAsync(CfdiXmlImportService.NewPendingXml(query.EmpresaFiscalId, linked, descriptor, file, usuario), cancellationToken);
                                registered++;
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                // A failure on one file (parsing, inspection or repository) is
                                // counted and the loop continues; cancellation is not caught and
                                // propagates.
                                failed++;
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    package.EstatusPaquete = PackageStatus.Error;
                    // An extraction or I/O failure marks the whole package Error and adds one to
                    // the failure count, regardless of how many files it held.
                    failed++;
                }

                // One row is stored for every package, whatever its status, after its files have
                // been handled.
                await _paqueteDescargaRepository.CreateAsync(new PaqueteDescarga
                {
                    SolicitudDescargaId = solicitud.Id,
                    IdentificadorPaquete = package.IdentificadorPaquete,
                    EstatusPaquete = package.EstatusPaquete,
                    RutaZip = package.RutaZip,
                    RutaDescompresion = package.RutaDescompresion,
                    TotalArchivosXml = package.TotalArchivosXml,
                    FechaDescarga = package.FechaDescarga,
                    CreatedAt = DateTime.Now,
                    CreatedBy = usuario
                }, cancellationToken);
            }

            result.Packages = response.Packages;
            result.TotalPaquetes = response.Packages.Count;
            result.TotalXmlRegistrados = registered;
            // For example: "<SAT message> Paquetes: 2. XML registrados: 10. Ya registrados: 3. No
            // legibles: 1."
            result.Message = $"{response.Message} Paquetes: {response.Packages.Count}. XML registrados: {registered}. Ya registrados: {alreadyRegistered}. No legibles: {failed}.";
            if (autoProcessXml)
                result.Message += " " + (await _xmlProcessingService.ProcessPendingAsync(usuario, null, cancellationToken, query.TipoDocumento)).Message;

            // No failures gives Exitoso; failures with at least one registered XML give
            // ConAdvertencias; failures with none registered give Error. Already-registered files
            // do not affect the outcome; for example, 10 registered and 2 failed gives
            // ConAdvertencias.
            await LogAsync(solicitud.Id, failed == 0 ? ProcessResultType.Exitoso : registered > 0 ? ProcessResultType.ConAdvertencias : ProcessResultType.Error, result.Message, startedAt, usuario, cancellationToken);
            return result;
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the log entry be written even when cancellation caused
            // the exception. The request Id is attached only once it has been stored with a
            // positive value, and the exception is then rethrown.
            await LogAsync(solicitud?.Id > 0 ? solicitud.Id : null, ProcessResultType.Error, "No fue posible completar la descarga XML SAT: " + ex.Message, startedAt, usuario, CancellationToken.None);
            throw;
        }
    }

    public async Task<IReadOnlyCollection<XmlDownloadRequestStatusDto>> GetRequestsAsync(long empresaFiscalId, DateTime fechaInicial, DateTime fechaFinal, CfdiSourceType tipoConsulta, CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var retenciones = tipoDocumento == CfdiDocumentType.Retencion;
        var solicitudes = await _solicitudDescargaRepository.GetByPeriodAsync(empresaFiscalId, fechaInicial.Date, fechaFinal.Date, SatRequestType.Xml, cancellationToken);
        var items = new List<XmlDownloadRequestStatusDto>();
        // The period query returns XML requests of every kind, so the consult type and the
        // retention flag are filtered here in memory.
        foreach (var solicitud in solicitudes.Where(item => item.TipoConsulta == tipoConsulta && item.IncluyeRetenciones == retenciones))
        {
            var paquetes = await _paqueteDescargaRepository.GetBySolicitudIdAsync(solicitud.Id, cancellationToken);
            items.Add(new XmlDownloadRequestStatusDto
            {
                SolicitudDescargaId = solicitud.Id,
                SolicitudSatId = solicitud.SolicitudSatId ?? string.Empty,
                TipoConsulta = solicitud.TipoConsulta,
                TipoDocumento = tipoDocumento,
                IncluyeRetenciones = solicitud.IncluyeRetenciones,
                FechaInicial = solicitud.FechaInicial,
                FechaFinal = solicitud.FechaFinal,
                EstatusSolicitud = solicitud.EstatusSolicitud,
                FechaSolicitud = solicitud.FechaSolicitud,
                TotalPaquetes = paquetes.Count,
                TotalXml = paquetes.Sum(item => item.TotalArchivosXml),
                MensajeSat = solicitud.MensajeSat ?? string.Empty
            });
        }

        return items;
    }

    private Task<long> LogAsync(long? solicitudDescargaId, ProcessResultType resultado, string mensaje, DateTime startedAt, string usuario, CancellationToken cancellationToken)
    {
        return _bitacoraSatRepository.CreateAsync(new BitacoraSat
        {
            SolicitudDescargaId = solicitudDescargaId,
            Modulo = SystemModuleType.DescargaXml,
            Proceso = "Descarga XML SAT",
            Resultado = resultado,
            Mensaje = mensaje,
            FechaInicio = startedAt,
            FechaFin = DateTime.Now,
            CreatedAt = DateTime.Now,
            CreatedBy = usuario
        }, cancellationToken);
    }
}
