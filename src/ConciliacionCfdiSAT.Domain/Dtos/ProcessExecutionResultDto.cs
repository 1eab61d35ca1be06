/*
 * Result of a process run: outcome, message and affected record count.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ProcessExecutionResultDto
{
    /// <summary>
    /// Exitoso and ConAdvertencias both count as success, and only Error gives false; an unset
    /// Resultado is 0, which is not Error, so it also reads as success.
    /// </summary>
    public bool IsSuccess => Resultado != ProcessResultType.Error;
    public ProcessResultType Resultado { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int RecordsAffected { get; set; }
}
