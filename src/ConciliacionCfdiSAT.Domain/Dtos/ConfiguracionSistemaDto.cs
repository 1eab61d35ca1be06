/*
 * Carries a company's settings: folder paths for XML, ZIP, Excel and log files, the active year
 * and month, and the SAT environment as text, which starts empty here.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ConfiguracionSistemaDto
{
    public long Id { get; set; }
    public long EmpresaFiscalId { get; set; }
    public string RutaXml { get; set; } = string.Empty;
    public string RutaZip { get; set; } = string.Empty;
    public string RutaExcel { get; set; } = string.Empty;
    public string RutaLogs { get; set; } = string.Empty;
    public int EjercicioActivo { get; set; }
    public int MesActivo { get; set; }
    public string AmbienteSat { get; set; } = string.Empty;
}
