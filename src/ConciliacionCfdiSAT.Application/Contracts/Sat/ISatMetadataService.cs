/*
 * Takes a metadata query DTO and returns a SatMetadataResponseDto in one asynchronous call.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Sat;

public interface ISatMetadataService
{
    Task<SatMetadataResponseDto> QueryMetadataAsync(MetadataQueryDto query, CancellationToken cancellationToken = default);
}
