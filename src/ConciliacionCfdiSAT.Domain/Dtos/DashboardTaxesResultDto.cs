/*
 * Holds each step of a tax computation as decimals: income and deductible totals, the base, the
 * lower limit, excess, marginal tax and fixed quota applied, then ISR, IVA and IEPS balances.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DashboardTaxesResultDto
{
    public decimal IngresosAcumulables { get; set; }
    public decimal EgresosDeducibles { get; set; }
    public decimal BaseGravable { get; set; }
    public decimal LimiteInferiorAplicado { get; set; }
    public decimal ExcedenteLimiteInferior { get; set; }
    public decimal ImpuestoMarginal { get; set; }
    public decimal CuotaFijaAplicada { get; set; }
    public decimal IsrResultante { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal IsrAPagar { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IvaAcreditable { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IvaAPagar { get; set; }
    public decimal IepsTrasladado { get; set; }
    public decimal IepsAPagar { get; set; }
}
