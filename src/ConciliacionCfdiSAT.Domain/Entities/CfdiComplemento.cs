/*
 * Stores one complement from a CFDI XML, tied by CfdiXmlId; the name starts empty while version,
 * summary and raw XML stay null until set.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiComplemento : EntityBase
{
    public long CfdiXmlId { get; set; }
    public string NombreComplemento { get; set; } = string.Empty;
    public string VersionComplemento { get; set; }
    public string Resumen { get; set; }
    public string XmlComplemento { get; set; }
}
