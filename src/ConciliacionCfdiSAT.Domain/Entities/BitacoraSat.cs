/*
 * Audited log entry of the SAT kind, optionally linked to a download request id, with module,
 * optional process, result, message, and start and end times.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class BitacoraSat : AuditableEntity
{
    public long? SolicitudDescargaId { get; set; }
    public SystemModuleType Modulo { get; set; }
    public string? Proceso { get; set; }
    public ProcessResultType Resultado { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
}
