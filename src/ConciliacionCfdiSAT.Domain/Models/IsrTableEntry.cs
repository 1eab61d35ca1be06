/*
 * Holds one ISR bracket: lower and upper limits, fixed quota and the percentage applied to the
 * excess, set once through the constructor and read-only after.
 */
namespace ConciliacionCfdiSAT.Domain.Models;

public sealed class IsrTableEntry
{
    public decimal LimiteInferior { get; }
    public decimal LimiteSuperior { get; }
    public decimal CuotaFija { get; }
    /// <summary>
    /// The type does not fix whether this is stored as a whole percentage or a fraction, so callers
    /// must agree on one.
    /// </summary>
    public decimal PorcentajeExcedente { get; }

    public IsrTableEntry(decimal limiteInferior, decimal limiteSuperior, decimal cuotaFija, decimal porcentajeExcedente)
    {
        LimiteInferior = limiteInferior;
        LimiteSuperior = limiteSuperior;
        CuotaFija = cuotaFija;
        PorcentajeExcedente = porcentajeExcedente;
    }
}
