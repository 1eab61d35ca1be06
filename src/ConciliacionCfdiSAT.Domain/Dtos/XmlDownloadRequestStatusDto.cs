/*
 * Status snapshot of a stored download request: local and SAT ids, query parameters, status,
 * request date, package and XML totals, and the SAT message.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class XmlDownloadRequestStatusDto
{
    public long SolicitudDescargaId { get; set; }
    public string SolicitudSatId { get; set; } = string.Empty;
    public CfdiSourceType TipoConsulta { get; set; }
    public CfdiDocumentType TipoDocumento { get; set; } = CfdiDocumentType.Cfdi;
    public bool IncluyeRetenciones { get; set; }
    public DateTime FechaInicial { get; set; }
    public DateTime FechaFinal { get; set; }
    /// <summary>
    /// An unset status is 0, which matches no SatRequestStatus member, so it differs from a real
    /// Registrada state.
    /// </summary>
    public SatRequestStatus EstatusSolicitud { get; set; }
    public DateTime FechaSolicitud { get; set; }
    public int TotalPaquetes { get; set; }
    public int TotalXml { get; set; }
    public string MensajeSat { get; set; } = string.Empty;
}
