/*
 * Audited log entry for a local process run: module, optional process name, result type, message,
 * start and end times, and the local user.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class BitacoraProceso : AuditableEntity
{
    public SystemModuleType Modulo { get; set; }
    public string? Proceso { get; set; }
    public ProcessResultType Resultado { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string UsuarioLocal { get; set; } = string.Empty;
}
