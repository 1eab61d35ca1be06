/*
 * Reports whether a connection reset succeeded, with a message that starts empty.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ConnectionResetResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
