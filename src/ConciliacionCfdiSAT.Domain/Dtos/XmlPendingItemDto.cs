/*
 * One stored XML awaiting processing: id, UUID, file path, issue date, optional state, processed
 * flag and optional error text.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class XmlPendingItemDto
{
    public long Id { get; set; }
    public string UUID { get; set; } = string.Empty;
    public string RutaXml { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    public string? EstadoCfdi { get; set; }
    public bool Procesado { get; set; }
    public string? MensajeError { get; set; }
}
