/*
 * Three-step XML download contract: create a request, query its status by SAT request id, then
 * download packages into zip and XML directories. DownloadPackagesAsync takes the request DTO that
 * the first two return, and both later steps have a retention-service flag that defaults to false.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Sat;

public interface ISatXmlDownloadService
{
    Task<SatXmlRequestDto> CreateRequestAsync(XmlDownloadQueryDto query, CancellationToken cancellationToken = default);

    Task<SatXmlRequestDto> GetRequestStatusAsync(
        long empresaFiscalId,
        string solicitudSatId,
        CancellationToken cancellationToken = default,
        bool useRetencionesService = false);

    Task<SatXmlPackageResponseDto> DownloadPackagesAsync(
        long empresaFiscalId,
        SatXmlRequestDto request,
        IReadOnlyCollection<SatMetadataRecordDto> metadataRecords,
        string zipDirectory,
        string xmlDirectory,
        CancellationToken cancellationToken = default,
        bool useRetencionesService = false);
}
