/*
 * Holds the XML, ZIP, Excel and log directory paths, each empty by default.
 */
namespace ConciliacionCfdiSAT.UI.Configuration;

public sealed class StorageOptions
{
    public string XmlDirectory { get; set; } = string.Empty;

    public string ZipDirectory { get; set; } = string.Empty;

    public string ExcelDirectory { get; set; } = string.Empty;

    public string LogsDirectory { get; set; } = string.Empty;
}
