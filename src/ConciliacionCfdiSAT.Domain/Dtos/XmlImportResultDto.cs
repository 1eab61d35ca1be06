/*
 * Counts of XML files found, imported and skipped from SourceDirectory, plus a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class XmlImportResultDto
{
    public int TotalEncontrados { get; set; }
    public int TotalImportados { get; set; }
    public int TotalOmitidos { get; set; }
    public string SourceDirectory { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
