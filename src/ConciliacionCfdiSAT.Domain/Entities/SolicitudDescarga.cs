/*
 * Records one SAT download request for a company: request and query type, whether retentions are
 * included, date range, optional RFC filter, SAT request id, status, timestamps and SAT message.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class SolicitudDescarga : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public SatRequestType TipoSolicitud { get; set; }
    public CfdiSourceType TipoConsulta { get; set; }
    public bool IncluyeRetenciones { get; set; }
    public DateTime FechaInicial { get; set; }
    public DateTime FechaFinal { get; set; }
    public string RfcFiltro { get; set; }
    public string SolicitudSatId { get; set; }
    public SatRequestStatus EstatusSolicitud { get; set; }
    public DateTime FechaSolicitud { get; set; }
    public DateTime? FechaActualizacion { get; set; }
    public string MensajeSat { get; set; }
}
