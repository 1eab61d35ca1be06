/*
 * Holds the active fiscal year and month; neither value is range-checked here.
 */
namespace ConciliacionCfdiSAT.UI.Configuration;

public sealed class ActivePeriodOptions
{
    public int FiscalYear { get; set; }

    public int FiscalMonth { get; set; }
}
