/*
 * Fills the main dashboard: active company name and RFC, configuration status and last process as
 * text, issued, received and XML counts, pending incidences, IvaPorPagar and three totals groups.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DashboardSummaryDto
{
    public string EmpresaActiva { get; set; } = string.Empty;
    public string Rfc { get; set; } = string.Empty;
    public string EstatusConfiguracion { get; set; } = string.Empty;
    public string UltimoProceso { get; set; } = string.Empty;
    public int TotalEmitidos { get; set; }
    public int TotalRecibidos { get; set; }
    public int TotalXmlDescargados { get; set; }
    public int IncidenciasPendientes { get; set; }
    public decimal IvaPorPagar { get; set; }
    /// <summary>
    /// The totals groups start as new instances, so a view can read their fields without null
    /// checks.
    /// </summary>
    public DashboardFiscalTotalsDto Ingresos { get; set; } = new();
    public DashboardFiscalTotalsDto Egresos { get; set; } = new();
    public DashboardNominaTotalsDto Nomina { get; set; } = new();
}
