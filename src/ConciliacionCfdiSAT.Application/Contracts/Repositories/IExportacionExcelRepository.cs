/*
 * Write-only contract that records Excel export entries through one CreateAsync returning a long.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IExportacionExcelRepository
{
    Task<long> CreateAsync(ExportacionExcel entity, CancellationToken cancellationToken = default);
}
