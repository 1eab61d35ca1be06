/*
 * A titled report whose rows default to an empty read-only array.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ReportResultDto
{
    public string Title { get; set; } = string.Empty;
    public IReadOnlyCollection<ReportRowDto> Rows { get; set; } = Array.Empty<ReportRowDto>();
}
