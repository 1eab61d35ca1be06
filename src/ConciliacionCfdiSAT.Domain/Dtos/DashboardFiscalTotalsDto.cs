/*
 * Groups the decimal totals used for Ingresos and Egresos: subtotal, transferred IVA, ISR and
 * IEPS, withheld ISR and IVA, and a total.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DashboardFiscalTotalsDto
{
    public decimal Subtotal { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IsrTrasladado { get; set; }
    public decimal IepsTrasladado { get; set; }
    public decimal RetencionIsr { get; set; }
    public decimal RetencionIva { get; set; }
    public decimal Total { get; set; }
}
