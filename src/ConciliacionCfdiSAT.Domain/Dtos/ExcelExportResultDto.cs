/*
 * Result of an Excel export: the written file path and a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ExcelExportResultDto
{
    public string FilePath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
