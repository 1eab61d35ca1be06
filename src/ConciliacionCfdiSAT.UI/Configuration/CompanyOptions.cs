/*
 * Holds the company's fiscal name, trade name and RFC, each empty by default.
 */
namespace ConciliacionCfdiSAT.UI.Configuration;

public sealed class CompanyOptions
{
    public string FiscalName { get; set; } = string.Empty;

    public string TradeName { get; set; } = string.Empty;

    public string Rfc { get; set; } = string.Empty;
}
