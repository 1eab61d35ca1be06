/*
 * Result of PDF generation: how many were generated, plus a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class PdfGenerationResultDto
{
    public int TotalGenerados { get; set; }
    public string Message { get; set; } = string.Empty;
}
