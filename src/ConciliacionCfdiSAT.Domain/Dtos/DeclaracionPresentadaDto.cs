/*
 * Carries one presented declaration for a company, exercise and period as flat amounts and text,
 * plus its compensations; strings and the collection start non-null, so readers need no null
 * checks on a fresh instance.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DeclaracionPresentadaDto
{
    public long Id { get; set; }
    public long EmpresaFiscalId { get; set; }
    public DateTime FechaPresentacion { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public string FolioDeclaracion { get; set; } = string.Empty;
    public decimal ImporteDeclarado { get; set; }
    public decimal IvaMonto { get; set; }
    /// <summary>
    /// IvaEsFavor, IvaFavor and IvaContra are set separately, and nothing here keeps them
    /// consistent with IvaMonto.
    /// </summary>
    public bool IvaEsFavor { get; set; }
    public decimal IvaFavor { get; set; }
    public decimal IvaContra { get; set; }
    public decimal IsrPagar { get; set; }
    public decimal IepsPagar { get; set; }
    public decimal TotalCompensacionIsr { get; set; }
    public decimal TotalCompensacionIva { get; set; }
    public decimal IsrRemanente { get; set; }
    public decimal IvaRemanente { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so an unset list enumerates as empty rather than throwing.
    /// </summary>
    public IReadOnlyCollection<DeclaracionCompensacionDto> Compensaciones { get; set; } = Array.Empty<DeclaracionCompensacionDto>();
}
