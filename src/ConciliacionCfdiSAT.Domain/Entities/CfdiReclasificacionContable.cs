/*
 * Records that a CFDI's metadata applies in EjercicioAplicacion and MesAplicacion for a company,
 * keyed by CfdiMetadataId and UUID, with an optional Motivo.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiReclasificacionContable : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public long CfdiMetadataId { get; set; }
    public int EjercicioAplicacion { get; set; }
    public int MesAplicacion { get; set; }
    public string UUID { get; set; } = string.Empty;
    public string Motivo { get; set; }
}
