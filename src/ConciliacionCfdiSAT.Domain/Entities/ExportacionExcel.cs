/*
 * Logs one Excel export for a company: report type, export time, file path, and its parameters as
 * optional JSON text.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class ExportacionExcel : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public string TipoReporte { get; set; } = string.Empty;
    public DateTime FechaExportacion { get; set; }
    public string RutaArchivo { get; set; } = string.Empty;
    public string ParametrosJson { get; set; }
}
