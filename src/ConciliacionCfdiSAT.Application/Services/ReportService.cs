/*
 * Builds report tables for a company and period from stored metadata, XML, tax breakdowns,
 * concepts and reconciliations, and returns them as uniform ReportRowDto rows under a title.
 * GenerateAsync picks a builder by report name. A month of 0 stands for the whole year: builders
 * that loop over months expand it to 1 through 12, and the others pass it straight to the
 * repositories. Document rows join metadata with one tax breakdown per UUID, and difference rows
 * match metadata with XML by UUID. Incidence rows read stored reconciliations, summary rows total
 * document rows per month and direction, and expense rows group concepts by SAT group code.
 */
using System.Globalization;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class ReportService : IReportService
{
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly ICfdiConceptoRepository _cfdiConceptoRepository;
    private readonly ICfdiImpuestoRepository _cfdiImpuestoRepository;
    private readonly ISatProductCatalogService _satProductCatalogService;
    private readonly IConciliacionRepository _conciliacionRepository;
    private readonly ITipoIncidenciaRepository _tipoIncidenciaRepository;

    public ReportService(
        ICfdiMetadataRepository cfdiMetadataRepository,
        ICfdiXmlRepository cfdiXmlRepository,
        ICfdiConceptoRepository cfdiConceptoRepository,
        ICfdiImpuestoRepository cfdiImpuestoRepository,
        ISatProductCatalogService satProductCatalogService,
        IConciliacionRepository conciliacionRepository,
        ITipoIncidenciaRepository tipoIncidenciaRepository)
    {
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _cfdiXmlRepository = cfdiXmlRepository;
        _cfdiConceptoRepository = cfdiConceptoRepository;
        _cfdiImpuestoRepository = cfdiImpuestoRepository;
        _satProductCatalogService = satProductCatalogService;
        _conciliacionRepository = conciliacionRepository;
        _tipoIncidenciaRepository = tipoIncidenciaRepository;
    }

    public async Task<ReportResultDto> GenerateAsync(long empresaFiscalId, int ejercicio, int mes, string reportType, CancellationToken cancellationToken = default)
    {
        // A month of 0 titles the report by year alone; any other month is appended as two digits,
        // so month 3 becomes 03.
        var periodo = mes == 0 ? $"{ejercicio}" : $"{ejercicio}-{mes:00}";
        // Report names are matched exactly and case-sensitively, and an unknown name throws
        // InvalidOperationException. Cancelados reruns both document builders and keeps rows whose
        // status starts with "Cancel" in any case, treating a null status as not cancelled.
        IReadOnlyCollection<ReportRowDto> rows = reportType switch
        {
            "Emitidos" => await BuildDocumentRowsAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Emitido, cancellationToken),
            "Recibidos" => await BuildDocumentRowsAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Recibido, cancellationToken),
            "Cancelados" => (await BuildDocumentRowsAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Emitido, cancellationToken))
                .Concat(await BuildDocumentRowsAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Recibido, cancellationToken))
                .Where(row => (row.Estatus ?? string.Empty).StartsWith("Cancel", StringComparison.OrdinalIgnoreCase)).ToArray(),
            "Diferencias" => await BuildDifferenceRowsAsync(empresaFiscalId, ejercicio, mes, cancellationToken),
            "Incidencias" => await BuildIncidenceRowsAsync(empresaFiscalId, ejercicio, mes, cancellationToken),
            "ResumenMensual" => await BuildMonthlySummaryRowsAsync(empresaFiscalId, ejercicio, mes, cancellationToken),
            "GastosAgrupados" => await BuildExpenseGroupRowsAsync(empresaFiscalId, ejercicio, mes, cancellationToken),
            _ => throw new InvalidOperationException($"Tipo de reporte no soportado: {reportType}.")
        };

        return new ReportResultDto { Title = $"{reportType} {periodo}", Rows = rows };
    }

    /// <summary>
    /// Passes straight to the concept repository for the drill-down of a single group code.
    /// </summary>
    public Task<IReadOnlyCollection<ExpenseProductGroupDetailDto>> GetExpenseGroupDetailsAsync(long empresaFiscalId, int ejercicio, int mes, string agrupadorCodigo, CancellationToken cancellationToken = default)
    {
        return _cfdiConceptoRepository.GetExpenseGroupDetailsByPeriodAsync(empresaFiscalId, ejercicio, mes, agrupadorCodigo, cancellationToken);
    }

    private async Task<IReadOnlyCollection<ReportRowDto>> BuildDocumentRowsAsync(long empresaFiscalId, int ejercicio, int mes, CfdiSourceType tipoConsulta, CancellationToken cancellationToken)
    {
        var metadata = await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, tipoConsulta, cancellationToken);
        // Tax rows are grouped by UUID, ignoring case, and only the first row per UUID is kept. A
        // metadata record with no tax row gets a new, empty CfdiTaxBreakdownDto.
        var taxes = (await _cfdiImpuestoRepository.GetBreakdownByPeriodAsync(empresaFiscalId, ejercicio, mes, tipoConsulta, cancellationToken))
            .GroupBy(item => item.UUID, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Produces one row per metadata record of the given direction. Descripcion shows the
        // counterparty: the receiver for emitted documents and the issuer for received ones. Total
        // and status come from metadata, subtotal and taxes from the breakdown, and Conteo is 1 so
        // that summaries can add rows up.
        return metadata.Select(item =>
        {
            var tax = taxes.GetValueOrDefault(item.UUID) ?? new CfdiTaxBreakdownDto();
            return new ReportRowDto
            {
                Categoria = tipoConsulta.ToString(),
                Documento = item.EfectoComprobante ?? string.Empty,
                UUID = item.UUID,
                Fecha = item.FechaEmision,
                RFCEmisor = item.RFCEmisor,
                RFCReceptor = item.RFCReceptor,
                Descripcion = (tipoConsulta == CfdiSourceType.Emitido ? item.NombreReceptor : item.NombreEmisor) ?? string.Empty,
                Subtotal = tax.Subtotal,
                IvaTrasladado = tax.IvaTrasladado,
                IvaRetenido = tax.IvaRetenido,
                IsrTrasladado = tax.IsrTrasladado,
                IsrRetenido = tax.IsrRetenido,
                IepsTrasladado = tax.IepsTrasladado,
                Total = item.Total,
                Estatus = item.EstatusComprobante,
                Conteo = 1
            };
        }).ToArray();
    }

    /// <summary>
    /// Combines emitted and then received metadata for the period, passing null as the document
    /// type.
    /// </summary>
    private async Task<IReadOnlyCollection<CfdiMetadata>> GetMetadataAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken)
    {
        return (await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Emitido, cancellationToken, null))
            .Concat(await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, CfdiSourceType.Recibido, cancellationToken, null))
            .ToArray();
    }

    /// <summary>
    /// Lists metadata without XML, metadata whose processed XML total differs by more than 0.01,
    /// and XML without metadata.
    /// </summary>
    private async Task<IReadOnlyCollection<ReportRowDto>> BuildDifferenceRowsAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken)
    {
        var metadata = await GetMetadataAsync(empresaFiscalId, ejercicio, mes, cancellationToken);
        // XML are keyed by UUID, ignoring case, with the first one per UUID kept. The dictionary
        // also serves as the set of XML still unmatched.
        var xmls = (await _cfdiXmlRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, mes, cancellationToken))
            .GroupBy(item => item.UUID, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var rows = new List<ReportRowDto>();

        foreach (var item in metadata)
        {
            var xml = xmls.GetValueOrDefault(item.UUID);
            // Each metadata UUID is removed as it is visited, so once the loop ends only XML with
            // no metadata remain.
            xmls.Remove(item.UUID);
            // An XML that is not yet processed is skipped whatever its amount, as is one within
            // 0.01. For example, metadata of 500.00 against processed XML of 499.98 produces a
            // "Diferencia de importe" row.
            if (xml is not null && (!xml.Procesado || Math.Abs(xml.Total - item.Total) <= 0.01m))
                continue;

            // Documento holds the direction name here, not the voucher effect used in document
            // rows. Subtotal is 0 when there is no XML.
            rows.Add(new ReportRowDto
            {
                Categoria = xml is null ? "Sin XML" : "Diferencia de importe",
                Documento = item.TipoConsulta.ToString(),
                UUID = item.UUID,
                Fecha = item.FechaEmision,
                RFCEmisor = item.RFCEmisor,
                RFCReceptor = item.RFCReceptor,
                Descripcion = xml is null ? $"Metadata {item.Total:N2} sin XML" : $"Metadata {item.Total:N2} / XML {xml.Total:N2}",
                Subtotal = xml?.Subtotal ?? 0m,
                Total = item.Total,
                Estatus = item.EstatusComprobante,
                Conteo = 1
            });
        }

        // These rows come from XML alone, so they carry no RFCs and use the XML's own status and
        // voucher type.
        rows.AddRange(xmls.Values.Select(xml => new ReportRowDto
        {
            Categoria = "Sin metadata",
            Documento = xml.TipoComprobante ?? string.Empty,
            UUID = xml.UUID,
            Fecha = xml.FechaEmision,
            Descripcion = $"XML {xml.Total:N2} sin metadata",
            Subtotal = xml.Subtotal,
            Total = xml.Total,
            Estatus = xml.EstadoCfdi,
            Conteo = 1
        }));
        return rows;
    }

    /// <summary>
    /// Reads the stored reconciliation for each month (all twelve when mes is 0) and emits one row
    /// per detail. Months with no reconciliation are skipped.
    /// </summary>
    private async Task<IReadOnlyCollection<ReportRowDto>> BuildIncidenceRowsAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken)
    {
        // Active types and the period's metadata are indexed by Id so that each detail's links can
        // be resolved without further queries.
        var tipos = (await _tipoIncidenciaRepository.GetActiveAsync(cancellationToken)).ToDictionary(item => item.Id);
        var metadata = (await GetMetadataAsync(empresaFiscalId, ejercicio, mes, cancellationToken)).ToDictionary(item => item.Id);
        var rows = new List<ReportRowDto>();

        foreach (var month in mes == 0 ? Enumerable.Range(1, 12) : [mes])
        {
            var conciliacion = await _conciliacionRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, month, cancellationToken);
            if (conciliacion is null)
                continue;

            foreach (var detalle in await _conciliacionRepository.GetDetailsAsync(conciliacion.Id, cancellationToken))
            {
                // A detail with no type, or with an inactive one, shows "Sin tipo". Without linked
                // metadata, the date falls back to the reconciliation's FechaGeneracion and the
                // RFCs are left empty.
                var tipo = detalle.TipoIncidenciaId is long tipoId ? tipos.GetValueOrDefault(tipoId) : null;
                var item = detalle.CfdiMetadataId is long metadataId ? metadata.GetValueOrDefault(metadataId) : null;
                // The Subtotal and Total columns are reused to hold the XML amount and the
                // metadata amount, and Estatus shows whether the incidence was attended.
                rows.Add(new ReportRowDto
                {
                    Categoria = tipo?.Nombre ?? "Sin tipo",
                    Documento = tipo?.Clave ?? string.Empty,
                    UUID = detalle.UUID,
                    Fecha = item?.FechaEmision ?? conciliacion.FechaGeneracion,
                    RFCEmisor = item?.RFCEmisor ?? string.Empty,
                    RFCReceptor = item?.RFCReceptor ?? string.Empty,
                    Descripcion = detalle.Observaciones ?? string.Empty,
                    Subtotal = detalle.ImporteXml,
                    Total = detalle.ImporteMetadata,
                    Estatus = detalle.Atendida ? "Atendida" : "Pendiente",
                    Conteo = 1
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// For each month (1 to 12 when mes is 0) and each direction, totals that month's document rows
    /// into one row. Combinations with no documents produce no row.
    /// </summary>
    private async Task<IReadOnlyCollection<ReportRowDto>> BuildMonthlySummaryRowsAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken)
    {
        // Month names always use Mexican Spanish, whatever the culture of the machine.
        var culture = CultureInfo.GetCultureInfo("es-MX");
        var rows = new List<ReportRowDto>();
        foreach (var month in mes == 0 ? Enumerable.Range(1, 12) : [mes])
        {
            foreach (var tipoConsulta in new[] { CfdiSourceType.Emitido, CfdiSourceType.Recibido })
            {
                // Document rows are rebuilt per month and direction, so a full year costs 24
                // metadata queries and 24 tax queries.
                var documents = await BuildDocumentRowsAsync(empresaFiscalId, ejercicio, month, tipoConsulta, cancellationToken);
                if (documents.Count == 0)
                    continue;

                // Fecha is the first day of the month, each amount column is the sum over that
                // month's documents, and Conteo is the number of documents.
                rows.Add(new ReportRowDto
                {
                    Categoria = tipoConsulta.ToString(),
                    Documento = $"{ejercicio}-{month:00}",
                    Fecha = new DateTime(ejercicio, month, 1),
                    Descripcion = culture.DateTimeFormat.GetMonthName(month),
                    Subtotal = documents.Sum(item => item.Subtotal),
                    IvaTrasladado = documents.Sum(item => item.IvaTrasladado),
                    IvaRetenido = documents.Sum(item => item.IvaRetenido),
                    IsrTrasladado = documents.Sum(item => item.IsrTrasladado),
                    IsrRetenido = documents.Sum(item => item.IsrRetenido),
                    IepsTrasladado = documents.Sum(item => item.IepsTrasladado),
                    Total = documents.Sum(item => item.Total),
                    Conteo = documents.Count
                });
            }
        }

        return rows;
    }

    // A 6-digit group takes the description of its class key (<group>00) in SAT's catalogue when it was imported.
    private async Task<IReadOnlyCollection<ReportRowDto>> BuildExpenseGroupRowsAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken)
    {
        // The catalogue is looked up by code. When the class key is missing, the group's own
        // stored description is used instead.
        var catalog = await _satProductCatalogService.GetCatalogAsync(cancellationToken);
        // Subtotal and Total both carry the group's total, and Conteo counts concepts, not
        // documents.
        return (await _cfdiConceptoRepository.GetExpenseGroupsByPeriodAsync(empresaFiscalId, ejercicio, mes, cancellationToken)).Select(group => new ReportRowDto
        {
            Categoria = "Agrupador SAT",
            Documento = group.AgrupadorCodigo,
            Descripcion = catalog.GetValueOrDefault(group.AgrupadorCodigo + "00") ?? group.AgrupadorDescripcion,
            Subtotal = group.Total,
            Total = group.Total,
            Conteo = group.ConteoConceptos
        }).ToArray();
    }
}
