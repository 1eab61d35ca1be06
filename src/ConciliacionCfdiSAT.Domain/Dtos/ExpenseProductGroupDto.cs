/*
 * Holds a grouping code and description with a decimal Total and a concept count for that group.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ExpenseProductGroupDto
{
    public string AgrupadorCodigo { get; set; } = string.Empty;
    public string AgrupadorDescripcion { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public int ConteoConceptos { get; set; }
}
