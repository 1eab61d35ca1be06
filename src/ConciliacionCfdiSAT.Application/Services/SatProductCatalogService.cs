/*
 * Keeps a product-code-to-description catalog. ImportFromExcelAsync reads the catalog from a
 * workbook, writes it as JSON to the store path, replaces the cache and logs the import.
 * GetCatalogAsync returns the cache, or loads it from that JSON file on first use. The _catalog
 * field is shared by both methods, so an import changes what every later read returns.
 */
using System.Text.Json;
using ClosedXML.Excel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class SatProductCatalogService : ISatProductCatalogService
{
    private readonly IProcessLogService _processLogService;
    private readonly string _storePath;
    /// <summary>
    /// Null until the first import or read; after that it is never reset to null.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _catalog;

    public SatProductCatalogService(IProcessLogService processLogService, string? storePath = null)
    {
        _processLogService = processLogService;
        // The default store path is a per-user file under LocalApplicationData.
        _storePath = storePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConciliacionCfdiSAT", "CatalogoClaveProdServ.json");
    }

    public async Task<CatalogImportResultDto> ImportFromExcelAsync(string excelPath, string? usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var catalog = new Dictionary<string, string>();
        using (var workbook = new XLWorkbook(excelPath))
        {
            // Uses the sheet named c_ClaveProdServ, matched case-insensitively, and otherwise
            // falls back to the first worksheet.
            var sheet = workbook.Worksheets.FirstOrDefault(item => item.Name.Equals("c_ClaveProdServ", StringComparison.OrdinalIgnoreCase)) ?? workbook.Worksheet(1);
            foreach (var row in sheet.RowsUsed())
            {
                var clave = row.Cell(1).GetString().Trim();
                // Accepts 1 to 8 digits and left-pads them to 8; for example, "1101700" becomes
                // "01101700". Header rows and non-numeric cells are skipped, and a repeated key
                // keeps the description from its last row.
                if (clave.Length is > 0 and <= 8 && clave.All(char.IsDigit))
                    catalog[clave.PadLeft(8, '0')] = row.Cell(2).GetString().Trim();
            }
        }

        // An empty result throws before anything is written, so the stored file and the cache keep
        // their previous contents.
        if (catalog.Count == 0)
            throw new InvalidOperationException("El archivo no contiene claves del catalogo c_ClaveProdServ.");

        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        // The file is written before the cache is replaced, so a failed write leaves the old
        // in-memory catalog in place.
        await File.WriteAllTextAsync(_storePath, JsonSerializer.Serialize(catalog), cancellationToken).ConfigureAwait(false);
        _catalog = catalog;

        var message = $"Catalogo SAT importado. Claves: {catalog.Count}.";
        await _processLogService.RegisterAsync(SystemModuleType.Reportes, "Importacion catalogo SAT", ProcessResultType.Exitoso, message, startedAt, DateTime.Now, usuario ?? Environment.UserName, cancellationToken).ConfigureAwait(false);
        return new CatalogImportResultDto { Message = message };
    }

    public async Task<IReadOnlyDictionary<string, string>> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        if (_catalog is null)
        {
            // A missing file or JSON that deserializes to null yields an empty dictionary. That
            // empty dictionary is cached, so a file that appears later is not read until the next
            // import.
            _catalog = File.Exists(_storePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(_storePath, cancellationToken).ConfigureAwait(false)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        return _catalog;
    }
}
