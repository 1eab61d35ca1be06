/*
 * Audited fiscal company record holding RFC, legal name, short name and an active flag.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class EmpresaFiscal : AuditableEntity
{
    public string Rfc { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public string NombreCorto { get; set; } = string.Empty;
    public bool Activa { get; set; }
}
