/*
 * Reports an export: how many companies and files went in, the package path and a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DataTransferExportResultDto
{
    public int TotalEmpresas { get; set; }
    public int TotalArchivos { get; set; }
    public string PackagePath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
