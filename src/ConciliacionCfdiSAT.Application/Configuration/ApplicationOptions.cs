/*
 * Groups the application's settings into one root object whose nested sections are each created on
 * construction, so a fresh instance has no null section and its text fields start as empty
 * strings.
 */
namespace ConciliacionCfdiSAT.Application.Configuration;

public sealed class ApplicationOptions
{
    public CompanyOptions Company { get; set; } = new();
    public ActivePeriodOptions ActivePeriod { get; set; } = new();
    public DatabaseOptions Database { get; set; } = new();
    public StorageOptions Storage { get; set; } = new();
    public SatServiceOptions Sat { get; set; } = new();
    public LicenseOptions License { get; set; } = new();
}

public sealed class CompanyOptions
{
    public string FiscalName { get; set; } = string.Empty;
    public string TradeName { get; set; } = string.Empty;
    public string Rfc { get; set; } = string.Empty;
}

public sealed class ActivePeriodOptions
{
    /// <summary>
    /// Year and month both start at zero unless assigned, and this class places no range on either
    /// value.
    /// </summary>
    public int FiscalYear { get; set; }
    public int FiscalMonth { get; set; }
}

public sealed class DatabaseOptions
{
    public string ProviderName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
}
