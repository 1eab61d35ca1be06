/*
 * Seeds the default incidence types and takes the user name to record.
 */
namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ICatalogSeedService
{
    Task EnsureDefaultIncidenceTypesAsync(string usuario, CancellationToken cancellationToken = default);
}
