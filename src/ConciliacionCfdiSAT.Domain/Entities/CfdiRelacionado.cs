/*
 * Links a CFDI XML, by CfdiXmlId, to a related UUID with the relation type as text.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiRelacionado : EntityBase
{
    public long CfdiXmlId { get; set; }
    public string TipoRelacion { get; set; }
    public string UuidRelacionado { get; set; } = string.Empty;
}
