/*
 * Part line of a stored CFDI, linked by CfdiXmlId, with product key, identification, quantity,
 * unit, description, unit value and amount.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiParte : EntityBase
{
    public long CfdiXmlId { get; set; }
    public string? ClaveProdServ { get; set; }
    public string? NoIdentificacion { get; set; }
    public decimal Cantidad { get; set; }
    public string? Unidad { get; set; }
    public string? Descripcion { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
}
