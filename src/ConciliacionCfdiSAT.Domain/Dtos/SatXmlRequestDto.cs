using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

/// <summary>
/// Result of an XML request: its SAT id, status, mock flag, message and request time.
/// </summary>
public sealed class SatXmlRequestDto
{
    public string SolicitudSatId { get; set; } = string.Empty;
    /// <summary>
    /// An unset status is 0, which matches no SatRequestStatus member.
    /// </summary>
    public SatRequestStatus EstatusSolicitud { get; set; }
    public bool IsMock { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime RequestedAt { get; set; }
}
