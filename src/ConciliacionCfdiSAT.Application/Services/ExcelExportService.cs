/*
 * Writes a report's rows to a new .xlsx file named after the report type and the start time,
 * records the export for the company when one is given, and logs the result.
 */
using System.Text.Json;
using ClosedXML.Excel;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class ExcelExportService : IExcelExportService
{
    private readonly IExportacionExcelRepository _exportacionExcelRepository;
    private readonly IProcessLogService _processLogService;

    public ExcelExportService(IExportacionExcelRepository exportacionExcelRepository, IProcessLogService processLogService)
    {
        _exportacionExcelRepository = exportacionExcelRepository;
        _processLogService = processLogService;
    }

    public async Task<ExcelExportResultDto> ExportAsync(long empresaFiscalId, string excelDirectory, string reportType, ReportResultDto report, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        Directory.CreateDirectory(excelDirectory);
        var filePath = Path.Combine(excelDirectory, $"{reportType}_{startedAt:yyyyMMdd_HHmmss}.xlsx");

        using (var workbook = new XLWorkbook())
        {
            // Excel limits sheet names to 31 characters, so longer report types are cut.
            var sheet = workbook.Worksheets.Add(reportType.Length > 31 ? reportType[..31] : reportType);
            sheet.Cell(1, 1).Value = report.Title;
            sheet.Cell(1, 1).Style.Font.Bold = true;
            // The table starts at row 3, leaving row 2 blank under the title, and it is named
            // after the report type.
            sheet.Cell(3, 1).InsertTable(report.Rows, reportType);
            // These formats assume the row type puts its amounts in columns 8 to 14 and a date in
            // column 4.
            sheet.Columns(8, 14).Style.NumberFormat.Format = "#,##0.00";
            sheet.Column(4).Style.DateFormat.Format = "yyyy-mm-dd";
            sheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
        }

        // With no company (id 0 or less) the file is still written and logged, but no export
        // record is stored.
        if (empresaFiscalId > 0)
        {
            await _exportacionExcelRepository.CreateAsync(new ExportacionExcel
            {
                EmpresaFiscalId = empresaFiscalId,
                TipoReporte = reportType,
                RutaArchivo = filePath,
                FechaExportacion = DateTime.Now,
                ParametrosJson = JsonSerializer.Serialize(new { reportType, report.Title, Registros = report.Rows.Count }),
                CreatedAt = DateTime.Now,
                CreatedBy = usuario
            }, cancellationToken).ConfigureAwait(false);
        }

        var message = $"Archivo Excel generado: {filePath}";
        await _processLogService.RegisterAsync(SystemModuleType.ExportacionExcel, "Exportacion Excel", ProcessResultType.Exitoso, message, startedAt, DateTime.Now, usuario, cancellationToken).ConfigureAwait(false);
        return new ExcelExportResultDto { FilePath = filePath, Message = message };
    }
}
