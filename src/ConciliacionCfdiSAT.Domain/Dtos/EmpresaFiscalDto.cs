/*
 * Flat transfer shape of a fiscal company: id, RFC, legal and short names, and an active flag.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class EmpresaFiscalDto
{
    public long Id { get; set; }
    public string Rfc { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public string NombreCorto { get; set; } = string.Empty;
    public bool Activa { get; set; }
}
