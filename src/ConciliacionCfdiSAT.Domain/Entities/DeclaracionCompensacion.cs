/*
 * Stores one compensation under a DeclaracionPresentada: the tax, source folio, amount applied,
 * remainder after it and notes.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class DeclaracionCompensacion : AuditableEntity
{
    public long DeclaracionPresentadaId { get; set; }
    /// <summary>
    /// No initializer, so the tax is the enum's zero value until set, unlike the DTO's Iva default.
    /// </summary>
    public DeclaracionImpuestoType Impuesto { get; set; }
    public string FolioOrigen { get; set; } = string.Empty;
    public decimal ImporteAplicado { get; set; }
    public decimal RemanentePosterior { get; set; }
    public string Observaciones { get; set; } = string.Empty;
}
