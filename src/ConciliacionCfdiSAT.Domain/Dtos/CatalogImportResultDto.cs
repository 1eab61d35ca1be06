/*
 * Result of a catalog import, carrying only a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class CatalogImportResultDto
{
    public string Message { get; set; } = string.Empty;
}
