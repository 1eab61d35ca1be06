/*
 * Gives one reconciliation run's id, year, month, counts and text status, leaving out notes and
 * detail lines.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ConciliacionResumenDto
{
    public long ConciliacionId { get; set; }
    public int Ejercicio { get; set; }
    public int Mes { get; set; }
    public int TotalRegistros { get; set; }
    public int TotalIncidencias { get; set; }
    public string Estatus { get; set; } = string.Empty;
}
