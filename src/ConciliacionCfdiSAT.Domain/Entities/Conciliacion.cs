/*
 * Heads one reconciliation run for a company, year and month: status, record and incidence counts,
 * generation date and notes, and a document type defaulting to Cfdi.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class Conciliacion : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public int Ejercicio { get; set; }
    public int Mes { get; set; }
    public ReconciliationStatus Estatus { get; set; }
    public int TotalRegistros { get; set; }
    public int TotalIncidencias { get; set; }
    public DateTime FechaGeneracion { get; set; }
    public string Observaciones { get; set; }
    public CfdiDocumentType TipoDocumento { get; set; } = CfdiDocumentType.Cfdi;
}
