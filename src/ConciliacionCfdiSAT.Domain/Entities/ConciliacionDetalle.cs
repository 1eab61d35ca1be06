/*
 * Stores one reconciliation line under ConciliacionId with both amounts; the metadata, XML and
 * incidence-type links are nullable, so a line can exist with either side absent.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class ConciliacionDetalle : AuditableEntity
{
    public long ConciliacionId { get; set; }
    public long? CfdiMetadataId { get; set; }
    public long? CfdiXmlId { get; set; }
    public long? TipoIncidenciaId { get; set; }
    public string UUID { get; set; } = string.Empty;
    public decimal ImporteMetadata { get; set; }
    public decimal ImporteXml { get; set; }
    public string Observaciones { get; set; }
    public bool Atendida { get; set; }
}
