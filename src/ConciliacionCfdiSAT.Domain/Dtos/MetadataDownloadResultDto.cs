/*
 * Outcome of a metadata download: counts received, inserted, updated and skipped, an optional
 * source file, the parsed records and an IsMock flag. Records starts as an empty array.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class MetadataDownloadResultDto
{
    public bool IsMock { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? SourceFilePath { get; set; }
    public int TotalReceived { get; set; }
    public int TotalInserted { get; set; }
    public int TotalUpdated { get; set; }
    public int TotalSkipped { get; set; }
    public IReadOnlyCollection<SatMetadataRecordDto> Records { get; set; } = Array.Empty<SatMetadataRecordDto>();
}
