/*
 * Reports one reconciliation run for a year and month: its id, record and incidence counts, status
 * and notes as text, and its detail lines.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ConciliacionResultDto
{
    public long ConciliacionId { get; set; }
    public int Ejercicio { get; set; }
    public int Mes { get; set; }
    public int TotalRegistros { get; set; }
    public int TotalIncidencias { get; set; }
    public string Estatus { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyCollection<ConciliacionDetalleDto> Detalles { get; set; } = Array.Empty<ConciliacionDetalleDto>();
}
