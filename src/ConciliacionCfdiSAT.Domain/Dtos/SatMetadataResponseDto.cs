/*
 * Wraps metadata records with a mock flag, a message and an optional raw SourcePayload; Records
 * starts as an empty array.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatMetadataResponseDto
{
    public bool IsMock { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? SourcePayload { get; set; }
    public IReadOnlyCollection<SatMetadataRecordDto> Records { get; set; } = Array.Empty<SatMetadataRecordDto>();
}
