/*
 * Builds the folder layout for one company, for XML, ZIP, Excel, logs and the Fiel, Acuses, Pdf
 * and PapelesTrabajo subfolders. The layout comes either from a default root under the user's
 * Documents folder, keyed by RFC, or from four configured paths. The four primary paths are fixed
 * at construction. The other four are derived from RootDirectory each time they are read.
 * EnsureCreated then creates every path that is not blank.
 */
namespace ConciliacionCfdiSAT.Application.Support;

public sealed class CompanyDirectoryLayout
{
    private CompanyDirectoryLayout(string rootDirectory, string xmlDirectory, string zipDirectory, string excelDirectory, string logsDirectory)
    {
        RootDirectory = rootDirectory;
        XmlDirectory = xmlDirectory;
        ZipDirectory = zipDirectory;
        ExcelDirectory = excelDirectory;
        LogsDirectory = logsDirectory;
    }

    public string RootDirectory { get; }
    public string XmlDirectory { get; }
    public string ZipDirectory { get; }
    public string ExcelDirectory { get; }
    public string LogsDirectory { get; }
    public string FielDirectory => Under("Fiel");
    public string AcusesDirectory => Under("Acuses");
    public string PdfDirectory => Under("Pdf");
    public string WorkingPapersDirectory => Under("PapelesTrabajo");

    public static CompanyDirectoryLayout CreateDefault(string rfc)
    {
        // The RFC is trimmed and upper-cased, so " abc1 " and "ABC1" share one folder; a null rfc
        // throws here.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CFDIs", rfc.Trim().ToUpperInvariant());
        return new CompanyDirectoryLayout(root, Path.Combine(root, "Xml"), Path.Combine(root, "Zip"), Path.Combine(root, "Excel"), Path.Combine(root, "Logs"));
    }

    public static CompanyDirectoryLayout CreateFromConfiguredPaths(string rfc, string rutaXml, string rutaZip, string rutaExcel, string rutaLogs)
    {
        // The root is the parent of the first non-blank path, checked in the order Xml, Zip,
        // Excel, Logs. For example, "D:\Datos\Xml\" is trimmed to "D:\Datos\Xml", whose parent is
        // "D:\Datos". If all four paths are blank, the default root for the RFC is used, or an
        // empty root if the RFC is also blank.
        var configured = new[] { rutaXml, rutaZip, rutaExcel, rutaLogs }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        var root = configured is not null
            ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(configured.Trim())) ?? string.Empty
            : string.IsNullOrWhiteSpace(rfc) ? string.Empty : CreateDefault(rfc).RootDirectory;
        // The configured paths are stored untrimmed, so a blank one stays blank and EnsureCreated
        // skips it.
        return new CompanyDirectoryLayout(root, rutaXml, rutaZip, rutaExcel, rutaLogs);
    }

    public void EnsureCreated()
    {
        foreach (var directory in new[] { XmlDirectory, ZipDirectory, ExcelDirectory, LogsDirectory, FielDirectory, AcusesDirectory, PdfDirectory, WorkingPapersDirectory })
        {
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// With no root, derived folders are empty strings rather than relative paths.
    /// </summary>
    private string Under(string folder) => string.IsNullOrWhiteSpace(RootDirectory) ? string.Empty : Path.Combine(RootDirectory, folder);
}
