/*
 * Groups the company, active period, database, storage and SAT settings, and creates each section
 * on construction so none starts null.
 */
namespace ConciliacionCfdiSAT.UI.Configuration;

public sealed class ApplicationOptions
{
    public CompanyOptions Company { get; set; } = new();

    public ActivePeriodOptions ActivePeriod { get; set; } = new();

    public DatabaseOptions Database { get; set; } = new();

    public StorageOptions Storage { get; set; } = new();

    public SatServiceOptions Sat { get; set; } = new();
}
