/*
 * Declares loading a product catalog from an Excel file path and reading it back as a
 * string-to-string dictionary.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ISatProductCatalogService
{
    /// <summary>
    /// usuario is declared nullable, so callers may pass null.
    /// </summary>
    Task<CatalogImportResultDto> ImportFromExcelAsync(string excelPath, string? usuario, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, string>> GetCatalogAsync(CancellationToken cancellationToken = default);
}
