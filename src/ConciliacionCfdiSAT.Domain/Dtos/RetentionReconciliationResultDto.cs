/*
 * Summarizes a retention reconciliation with metadata, XML and incident counts, a message and
 * detail rows, which start as an empty array.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class RetentionReconciliationResultDto
{
    public int TotalMetadata { get; set; }
    public int TotalXml { get; set; }
    public int TotalIncidencias { get; set; }
    public string Message { get; set; } = string.Empty;
    public IReadOnlyCollection<ConciliacionDetalleDto> Detalles { get; set; } = Array.Empty<ConciliacionDetalleDto>();
}
