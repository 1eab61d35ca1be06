/*
 * Tax line of a stored CFDI, linked by CfdiXmlId and optionally to one concept; it holds tax type,
 * code, factor type, rate, base and amount.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiImpuesto : EntityBase
{
    public long CfdiXmlId { get; set; }
    public long? CfdiConceptoId { get; set; }
    public string TipoImpuesto { get; set; } = string.Empty;
    public string? Impuesto { get; set; }
    public string? TipoFactor { get; set; }
    public decimal TasaOCuota { get; set; }
    public decimal Base { get; set; }
    public decimal Importe { get; set; }
}
