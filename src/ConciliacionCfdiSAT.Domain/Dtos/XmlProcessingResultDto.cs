/*
 * Totals of pending, processed and failed XML items from a processing run, plus a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class XmlProcessingResultDto
{
    public int TotalPendientes { get; set; }
    public int TotalProcesados { get; set; }
    public int TotalConError { get; set; }
    public string Message { get; set; } = string.Empty;
}
