/*
 * Loads and saves the application options as an indented JSON file, filling blank settings with
 * defaults and turning relative storage and SQLite paths into absolute ones based on the config
 * file's own folder. When the file is missing, Load builds options from the factory and writes
 * them out. Otherwise it reads, normalizes and rewrites the file, so filled-in values persist
 * after each load. Save normalizes again before serializing, which changes the options object it
 * is given.
 */
using System.IO;
using System.Text.Json;

namespace ConciliacionCfdiSAT.Application.Configuration;

public sealed class ConfigurationFileHelper
{
    /// <summary>
    /// Case-insensitive matching lets hand-edited JSON with differently cased property names still
    /// bind.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public ApplicationOptions Load(string filePath, Func<ApplicationOptions> defaultFactory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(defaultFactory);

        if (!File.Exists(filePath))
        {
            var defaults = NormalizeRelativePaths(defaultFactory(), filePath);
            Save(filePath, defaults);
            return defaults;
        }

        var json = File.ReadAllText(filePath);
        // A JSON literal null deserializes to null and falls back to the factory; malformed JSON
        // throws instead.
        var options = JsonSerializer.Deserialize<ApplicationOptions>(json, SerializerOptions) ?? defaultFactory();
        options = NormalizeRelativePaths(options, filePath);
        Save(filePath, options);

        return options;
    }

    public void Save(string filePath, ApplicationOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(options);

        // A bare file name yields an empty directory, so nothing is created and the file is
        // written relative to the working directory.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var payload = JsonSerializer.Serialize(NormalizeRelativePaths(options, filePath), SerializerOptions);
        File.WriteAllText(filePath, payload);
    }

    private static ApplicationOptions NormalizeRelativePaths(ApplicationOptions options, string filePath)
    {
        // Relative paths resolve against the config file's folder, not the working directory;
        // AppContext.BaseDirectory is used only if GetDirectoryName returns null.
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? AppContext.BaseDirectory;
        options.Storage.XmlDirectory = NormalizePath(options.Storage.XmlDirectory, baseDirectory, "Storage\\Xml");
        options.Storage.ZipDirectory = NormalizePath(options.Storage.ZipDirectory, baseDirectory, "Storage\\Zip");
        options.Storage.ExcelDirectory = NormalizePath(options.Storage.ExcelDirectory, baseDirectory, "Storage\\Excel");
        options.Storage.LogsDirectory = NormalizePath(options.Storage.LogsDirectory, baseDirectory, "Storage\\Logs");
        if (string.IsNullOrWhiteSpace(options.Database.ProviderName))
        {
            options.Database.ProviderName = "Microsoft.Data.Sqlite";
        }

        options.Database.ConnectionString = NormalizeConnectionString(
            options.Database.ProviderName,
            options.Database.ConnectionString,
            baseDirectory);

        if (string.IsNullOrWhiteSpace(options.Sat.Environment))
        {
            options.Sat.Environment = "Mock";
        }

        return options;
    }

    /// <summary>
    /// Example: a blank value with base C:\App gives C:\App\Storage\Xml, while a rooted value such
    /// as D:\Data is returned unchanged.
    /// </summary>
    private static string NormalizePath(string configuredValue, string baseDirectory, string fallbackRelativePath)
    {
        var effectiveValue = string.IsNullOrWhiteSpace(configuredValue)
            ? fallbackRelativePath
            : configuredValue;

        return Path.IsPathRooted(effectiveValue)
            ? effectiveValue
            : Path.GetFullPath(Path.Combine(baseDirectory, effectiveValue));
    }

    /// <summary>
    /// Only SQLite connection strings are rewritten; any other provider's string is returned as
    /// given, even when blank.
    /// </summary>
    private static string NormalizeConnectionString(string providerName, string configuredValue, string baseDirectory)
    {
        if (!string.Equals(providerName, "Microsoft.Data.Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            return configuredValue;
        }

        const string marker = "Data Source=";
        var effectiveValue = string.IsNullOrWhiteSpace(configuredValue)
            ? $"{marker}Storage\\ConciliacionCfdiSAT.db;Cache=Shared;Foreign Keys=True"
            : configuredValue.Trim();

        // Only the first "Data Source=" is used, and it must match exactly with no space before
        // "=". Example: "Data Source=db\x.db;Cache=Shared" with base C:\App becomes "Data
        // Source=C:\App\db\x.db;Cache=Shared".
        var markerIndex = effectiveValue.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return effectiveValue;
        }

        var dataSourceStart = markerIndex + marker.Length;
        var dataSourceEnd = effectiveValue.IndexOf(';', dataSourceStart);
        var dataSource = dataSourceEnd < 0
            ? effectiveValue[dataSourceStart..]
            : effectiveValue[dataSourceStart..dataSourceEnd];

        if (string.IsNullOrWhiteSpace(dataSource) || Path.IsPathRooted(dataSource))
        {
            return effectiveValue;
        }

        var normalizedDataSource = Path.GetFullPath(Path.Combine(baseDirectory, dataSource.Trim()));
        // Text before the data source and everything from its terminating semicolon onward are
        // kept as they were.
        return dataSourceEnd < 0
            ? $"{effectiveValue[..dataSourceStart]}{normalizedDataSource}"
            : $"{effectiveValue[..dataSourceStart]}{normalizedDataSource}{effectiveValue[dataSourceEnd..]}";
    }
}
