/*
 * Holds one UUID with its subtotal and per-tax transferred and withheld amounts as decimals;
 * amounts start at zero and the UUID empty.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class CfdiTaxBreakdownDto
{
    public string UUID { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrTrasladado { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal IepsTrasladado { get; set; }
}
