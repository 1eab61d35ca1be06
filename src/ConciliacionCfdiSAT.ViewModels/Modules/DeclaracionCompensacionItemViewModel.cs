/*
 * Wraps one DeclaracionCompensacionDto as a read-only display row. The constructor copies its tax
 * type, source folio, applied amount, remaining balance and notes, and keeps the DTO in Source.
 * The copied values are not refreshed if the DTO changes later.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

/// <summary>
/// Represents a single compensation applied in a declaration's tax calculation.
/// </summary>
public sealed class DeclaracionCompensacionItemViewModel
{
    public DeclaracionCompensacionItemViewModel(DeclaracionCompensacionDto dto)
    {
        Source = dto;
        Impuesto = dto.Impuesto;
        // ISR, IVA and IEPS get uppercase labels; any other enum value shows its enum name.
        ImpuestoLabel = dto.Impuesto switch
        {
            DeclaracionImpuestoType.Isr => "ISR",
            DeclaracionImpuestoType.Iva => "IVA",
            DeclaracionImpuestoType.Ieps => "IEPS",
            _ => dto.Impuesto.ToString()
        };
        FolioOrigen = dto.FolioOrigen;
        ImporteAplicado = dto.ImporteAplicado;
        RemanentePosterior = dto.RemanentePosterior;
        Observaciones = dto.Observaciones;
    }

    public DeclaracionCompensacionDto Source { get; }
    public DeclaracionImpuestoType Impuesto { get; }
    public string ImpuestoLabel { get; }
    public string FolioOrigen { get; }
    public decimal ImporteAplicado { get; }
    public decimal RemanentePosterior { get; }
    public string Observaciones { get; }
}
