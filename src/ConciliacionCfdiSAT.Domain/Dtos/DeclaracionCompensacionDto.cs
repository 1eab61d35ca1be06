/*
 * Carries one compensation applied on a declaration: the tax, source folio, amount applied,
 * remainder after it and notes; the tax defaults to Iva.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DeclaracionCompensacionDto
{
    public long Id { get; set; }
    public DeclaracionImpuestoType Impuesto { get; set; } = DeclaracionImpuestoType.Iva;
    public string FolioOrigen { get; set; } = string.Empty;
    public decimal ImporteAplicado { get; set; }
    public decimal RemanentePosterior { get; set; }
    public string Observaciones { get; set; } = string.Empty;
}
