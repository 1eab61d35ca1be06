/*
 * One CFDI offered for reclassification: its identity, parties, main description and total, and
 * the year and month it originally falls in. It also holds an optional application year and month
 * with a reason. These three are nullable, so an item may carry none of them.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class CfdiReclasificacionItemDto
{
    public long CfdiMetadataId { get; set; }
    public string UUID { get; set; } = string.Empty;
    public CfdiSourceType TipoConsulta { get; set; }
    public DateTime FechaEmision { get; set; }
    public string RFCEmisor { get; set; } = string.Empty;
    public string? NombreEmisor { get; set; }
    public string RFCReceptor { get; set; } = string.Empty;
    public string? NombreReceptor { get; set; }
    public string DescripcionPrincipal { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public int EjercicioOriginal { get; set; }
    public int MesOriginal { get; set; }
    public int? EjercicioAplicacion { get; set; }
    public int? MesAplicacion { get; set; }
    public string? MotivoReclasificacion { get; set; }
}
