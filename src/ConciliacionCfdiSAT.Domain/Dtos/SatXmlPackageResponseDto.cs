/*
 * Wraps a list of XML packages with a mock flag and message; Packages starts as an empty array.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatXmlPackageResponseDto
{
    public bool IsMock { get; set; }
    public string Message { get; set; } = string.Empty;
    public IReadOnlyCollection<SatXmlPackageDto> Packages { get; set; } = Array.Empty<SatXmlPackageDto>();
}
