/*
 * Exports a ReportResultDto to Excel in the given directory under a report type string, for one
 * company and user, and returns an export result.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IExcelExportService
{
    Task<ExcelExportResultDto> ExportAsync(
        long empresaFiscalId,
        string excelDirectory,
        string reportType,
        ReportResultDto report,
        string usuario,
        CancellationToken cancellationToken = default);
}
