/*
 * Outcome of an XML download run: local and SAT request ids, status, mock flag, message, packages
 * and totals.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class XmlDownloadExecutionResultDto
{
    public long SolicitudDescargaId { get; set; }
    public string SolicitudSatId { get; set; } = string.Empty;
    public SatRequestStatus EstatusSolicitud { get; set; }
    public bool IsMock { get; set; }
    public string Message { get; set; } = string.Empty;
    public IReadOnlyCollection<SatXmlPackageDto> Packages { get; set; } = Array.Empty<SatXmlPackageDto>();
    /// <summary>
    /// Set separately from Packages, so TotalPaquetes need not equal Packages.Count.
    /// </summary>
    public int TotalPaquetes { get; set; }
    public int TotalXmlRegistrados { get; set; }
}
