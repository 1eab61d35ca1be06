/*
 * Groups the decimal totals for Nomina: Subtotal, Isr, RetencionImss, SubsidioAlEmpleo and Total,
 * each starting at zero.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DashboardNominaTotalsDto
{
    public decimal Subtotal { get; set; }
    public decimal Isr { get; set; }
    public decimal RetencionImss { get; set; }
    public decimal SubsidioAlEmpleo { get; set; }
    public decimal Total { get; set; }
}
