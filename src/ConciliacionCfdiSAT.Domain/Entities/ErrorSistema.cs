/*
 * Audited record of a system error: module, process, message, optional detail and stack trace, and
 * the time it occurred.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class ErrorSistema : AuditableEntity
{
    public SystemModuleType Modulo { get; set; }
    public string Proceso { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string? Detalle { get; set; }
    public string? StackTrace { get; set; }
    public DateTime FechaError { get; set; }
}
