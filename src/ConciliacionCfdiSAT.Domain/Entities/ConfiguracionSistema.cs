/*
 * Persists a company's folder paths, active year and month, and SAT environment.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class ConfiguracionSistema : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public string RutaXml { get; set; } = string.Empty;
    public string RutaZip { get; set; } = string.Empty;
    public string RutaExcel { get; set; } = string.Empty;
    public string RutaLogs { get; set; } = string.Empty;
    public int EjercicioActivo { get; set; }
    public int MesActivo { get; set; }
    /// <summary>
    /// New rows default to "Mock" here, while ConfiguracionSistemaDto defaults to an empty string.
    /// </summary>
    public string AmbienteSat { get; set; } = "Mock";
}
