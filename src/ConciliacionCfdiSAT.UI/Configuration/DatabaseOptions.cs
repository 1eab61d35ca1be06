/*
 * Holds the database provider name and connection string, both empty by default.
 */
namespace ConciliacionCfdiSAT.UI.Configuration;

public sealed class DatabaseOptions
{
    public string ProviderName { get; set; } = string.Empty;

    public string ConnectionString { get; set; } = string.Empty;
}
