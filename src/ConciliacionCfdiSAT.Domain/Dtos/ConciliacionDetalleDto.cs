/*
 * Describes one reconciliation line: a UUID, the amount from metadata beside the amount from XML,
 * the incidence type as text rather than an id, notes and a handled flag.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ConciliacionDetalleDto
{
    public string UUID { get; set; } = string.Empty;
    public decimal ImporteMetadata { get; set; }
    public decimal ImporteXml { get; set; }
    public string TipoIncidencia { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    public bool Atendida { get; set; }
}
