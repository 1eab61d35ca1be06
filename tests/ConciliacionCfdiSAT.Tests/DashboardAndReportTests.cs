/*
 * xUnit tests of the dashboard, tax, report, Excel export and product-catalog services over one
 * company. SeedAsync writes metadata for six UUIDs and, for five of them, XML files built by
 * TestCfdi. It then runs XmlProcessingService to fill the concept and tax tables, seeds the
 * incidence types and records a finished March conciliation with one Sin XML detail. Each test
 * reads those same documents through a different service, so every expected figure traces back to
 * SeedAsync's amounts. The catalog is a JSON file under the test folder that a new service
 * instance reads back.
 */
using ClosedXML.Excel;
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.Domain.Models;
using Microsoft.Data.Sqlite;

namespace ConciliacionCfdiSAT.Tests;

public sealed class DashboardAndReportTests : IDisposable
{
    private const string Rfc = "AAA010101AAA";
    /// <summary>
    /// The asserts compare sorted UUID lists, and these strings sort by their leading letters, for
    /// example M1, R1, R2 for the received documents.
    /// </summary>
    private const string E1 = "E1000000-0000-0000-0000-000000000001", P1 = "P1000000-0000-0000-0000-000000000001", E2 = "E2000000-0000-0000-0000-000000000002";
    private const string R1 = "R1000000-0000-0000-0000-000000000001", R2 = "R2000000-0000-0000-0000-000000000002", M1 = "M1000000-0000-0000-0000-000000000001";

    private readonly TestDatabase _db = new();
    private readonly long _empresaId;
    private readonly ProcessLogService _processLog;
    private readonly SatProductCatalogService _catalog;
    private readonly ReportService _reports;

    public DashboardAndReportTests()
    {
        _empresaId = _db.CreateCompany(Rfc);
        _processLog = new ProcessLogService(new BitacoraProcesoRepository(_db.Factory));
        // The catalog file does not exist yet, so the catalog starts empty.
        _catalog = new SatProductCatalogService(_processLog, _db.PathFor("catalogo", "CatalogoClaveProdServ.json"));
        _reports = new ReportService(new CfdiMetadataRepository(_db.Factory), new CfdiXmlRepository(_db.Factory), new CfdiConceptoRepository(_db.Factory),
            new CfdiImpuestoRepository(_db.Factory), _catalog, new ConciliacionRepository(_db.Factory), new TipoIncidenciaRepository(_db.Factory));
    }

    public void Dispose() => _db.Dispose();

    // March 2025: emitted E1 (1000 + IVA 160 - ISR 100) and payroll P1; received R1 (500, metadata says 531), R2 (300, cancelled) and M1 (metadata only). April: emitted E2 (2000).
    private async Task SeedAsync()
    {
        // Replaces the closing Complemento tag in P1's XML, putting the payroll complement inside
        // it. Deduction 002 (120) becomes the payroll ISR and 001 (35) the IMSS withholding in the
        // summary.
        var nomina = """<nomina12:Nomina xmlns:nomina12="http://www.sat.gob.mx/nomina12"><nomina12:Deducciones><nomina12:Deduccion TipoDeduccion="002" Importe="120.00"/><nomina12:Deduccion TipoDeduccion="001" Importe="35.00"/></nomina12:Deducciones></nomina12:Nomina></cfdi:Complemento>""";
        // The metadata total 1060 equals 1000 + 160 IVA - 100 ISR, so E1's metadata and XML agree.
        await AddAsync(E1, CfdiSourceType.Emitido, Rfc, "BBB010101BBB", new DateTime(2025, 3, 10), 1060m, TestCfdi.Cfdi(E1, Rfc, "BBB010101BBB", new DateTime(2025, 3, 10), 1000m));
        await AddAsync(P1, CfdiSourceType.Emitido, Rfc, "CCC010101CCC", new DateTime(2025, 3, 15), 848m, TestCfdi.Cfdi(P1, Rfc, "CCC010101CCC", new DateTime(2025, 3, 15), 800m, tipo: "N").Replace("</cfdi:Complemento>", nomina));
        await AddAsync(E2, CfdiSourceType.Emitido, Rfc, "BBB010101BBB", new DateTime(2025, 4, 2), 2120m, TestCfdi.Cfdi(E2, Rfc, "BBB010101BBB", new DateTime(2025, 4, 2), 2000m));
        // The egresos total of 530 asserted later is R1 alone, one less than the 531 given here.
        // That gap is what the Diferencias report lists as an amount difference.
        await AddAsync(R1, CfdiSourceType.Recibido, "DDD010101DDD", Rfc, new DateTime(2025, 3, 5), 531m, TestCfdi.Cfdi(R1, "DDD010101DDD", Rfc, new DateTime(2025, 3, 5), 500m, "43101501"));
        // Cancelled R2 is left out of the egresos figures (subtotal 500 is R1 alone). It still
        // appears in Cancelados and in the expense group, where 800 = 500 + 300.
        await AddAsync(R2, CfdiSourceType.Recibido, "DDD010101DDD", Rfc, new DateTime(2025, 3, 6), 318m, TestCfdi.Cfdi(R2, "DDD010101DDD", Rfc, new DateTime(2025, 3, 6), 300m, "43101502"), "Cancelado");
        // No XML, so M1 counts among received documents but not among downloaded XML. It is also
        // the document the conciliation detail flags.
        var m1 = await AddAsync(M1, CfdiSourceType.Recibido, "DDD010101DDD", Rfc, new DateTime(2025, 3, 7), 99m, null);

        var xmlService = new XmlProcessingService(new CfdiXmlRepository(_db.Factory), new CfdiConceptoRepository(_db.Factory), new CfdiImpuestoRepository(_db.Factory),
            new CfdiRelacionadoRepository(_db.Factory), new CfdiComplementoRepository(_db.Factory), new CfdiParteRepository(_db.Factory), new ErrorSistemaRepository(_db.Factory), _processLog);
        // Five documents have XML files; M1 has none.
        Assert.Equal(5, (await xmlService.ProcessPendingAsync("test")).TotalProcesados);

        var tipos = new TipoIncidenciaRepository(_db.Factory);
        await new CatalogSeedService(tipos).EnsureDefaultIncidenceTypesAsync("test");
        var tipoId = (await tipos.GetByClaveAsync(CatalogSeedService.SinXml))!.Id;
        var conciliaciones = new ConciliacionRepository(_db.Factory);
        // The conciliation is Finalizada, yet its detail is what the summary counts as one pending
        // incidence and the Incidencias report shows as Pendiente.
        var conciliacionId = await conciliaciones.CreateAsync(new Conciliacion { EmpresaFiscalId = _empresaId, Ejercicio = 2025, Mes = 3, Estatus = ReconciliationStatus.Finalizada, FechaGeneracion = DateTime.Now, CreatedAt = DateTime.Now, CreatedBy = "test" });
        await conciliaciones.CreateDetailAsync(new ConciliacionDetalle { ConciliacionId = conciliacionId, CfdiMetadataId = m1, TipoIncidenciaId = tipoId, UUID = M1, ImporteMetadata = 99m, Observaciones = "Metadata sin XML", CreatedAt = DateTime.Now, CreatedBy = "test" });
    }

    /// <summary>
    /// Always creates the metadata row. Only when XML is given does it write the file in the test
    /// folder and a CfdiXml row linked by metadata id. It returns the metadata id in both cases.
    /// </summary>
    private async Task<long> AddAsync(string uuid, CfdiSourceType tipo, string emisor, string receptor, DateTime fecha, decimal total, string? xml, string estatus = "Vigente")
    {
        var metadataId = await new CfdiMetadataRepository(_db.Factory).CreateAsync(new CfdiMetadata
        {
            EmpresaFiscalId = _empresaId, UUID = uuid, TipoConsulta = tipo, RFCEmisor = emisor, RFCReceptor = receptor, FechaEmision = fecha, Total = total,
            EfectoComprobante = "I", EstatusComprobante = estatus, Ejercicio = fecha.Year, Mes = fecha.Month, OrigenDescarga = DownloadOriginType.Mock,
            FechaImportacion = DateTime.Now, CreatedAt = DateTime.Now, CreatedBy = "test"
        });
        if (xml is null)
            return metadataId;

        var path = _db.PathFor(uuid + ".xml");
        await File.WriteAllTextAsync(path, xml);
        await new CfdiXmlRepository(_db.Factory).CreateAsync(new CfdiXml
        {
            EmpresaFiscalId = _empresaId, CfdiMetadataId = metadataId, UUID = uuid, RutaXml = path, FechaEmision = fecha, EstadoCfdi = estatus, CreatedAt = DateTime.Now, CreatedBy = "test"
        });
        return metadataId;
    }

    [Fact]
    public async Task Dashboard_summary_charts_and_taxes_return_the_figures_of_the_chosen_months()
    {
        await SeedAsync();
        var impuestos = new CfdiImpuestoRepository(_db.Factory);
        var dashboard = new DashboardService(new CfdiMetadataRepository(_db.Factory), new CfdiXmlRepository(_db.Factory), impuestos, new ConciliacionRepository(_db.Factory), _processLog);
        var analytics = new DashboardAnalyticsService(impuestos);
        var taxes = new DashboardTaxesService(impuestos);

        var summary = await dashboard.GetSummaryAsync(_empresaId, "Empresa", Rfc, 2025, [3]);
        // March only: emitted E1 and P1 (E2 is April), received R1, R2 and M1, and four XML files
        // (all of these but M1).
        Assert.Equal((2, 3, 4, 1), (summary.TotalEmitidos, summary.TotalRecibidos, summary.TotalXmlDescargados, summary.IncidenciasPendientes));
        // Income holds E1 alone; payroll P1 is reported apart under Nomina.
        Assert.Equal((1000m, 160m, 100m, 1060m), (summary.Ingresos.Subtotal, summary.Ingresos.IvaTrasladado, summary.Ingresos.RetencionIsr, summary.Ingresos.Total));
        // IvaPorPagar 80 = 160 charged on E1 - 80 charged on R1.
        Assert.Equal((500m, 80m, 80m), (summary.Egresos.Subtotal, summary.Egresos.IvaTrasladado, summary.IvaPorPagar));
        Assert.Equal((800m, 120m, 35m, 848m), (summary.Nomina.Subtotal, summary.Nomina.Isr, summary.Nomina.RetencionImss, summary.Nomina.Total));
        Assert.Contains("Procesamiento XML CFDI", summary.UltimoProceso);

        // The months are asked for as [4, 3] and come back in order 3, 4, labelled with Spanish
        // month names.
        var charts = await analytics.GetAnalyticsAsync(_empresaId, 2025, [4, 3]);
        Assert.Equal([(3, 1060m), (4, 2120m)], charts.Months.Select(item => (item.Month, item.Ingresos.Total)));
        Assert.Equal("marzo", charts.Months.First().Label);
        // Ingresos 3180 = 1060 + 2120. IvaPorPagar 400 = (160 + 320) - 80.
        Assert.Equal((3180m, 530m, 400m), (charts.TotalIngresos.Total, charts.TotalEgresos.Total, charts.IvaPorPagar));

        // Base 3000 - 500 = 2500 on the two-month tariff: 32.44 + (2500 - 1689.19) x 6.40% = 84.33, less 300 ISR withheld.
        var regime = taxes.GetAvailableRegimes().First();
        // The 300 withheld is E1's 100 plus E2's 200, so 84.33 - 300 = -215.67 to pay. The 400 IVA
        // matches the two-month chart figure.
        var isr = await taxes.CalculateTaxesAsync(_empresaId, 2025, [3, 4], regime, taxes.GetIsrTable("TBL_ANEXO8_8"));
        Assert.Equal((2500m, 1689.19m, 84.33m, -215.67m, 400m), (isr.BaseGravable, isr.LimiteInferiorAplicado, isr.IsrResultante, isr.IsrAPagar, isr.IvaAPagar));
        // Regime 625 gets an empty table and a 2.5% rate. Its base 3000 is the income subtotals
        // 1000 + 2000 with no expenses deducted, and 3000 x 2.5% = 75.
        var flat = await taxes.CalculateTaxesAsync(_empresaId, 2025, [3, 4], taxes.GetAvailableRegimes().Single(item => item.Clave == "625"), [], 2.5m);
        Assert.Equal((3000m, 75m), (flat.BaseGravable, flat.IsrResultante));
        // RIF bimesters (March-April, May-June) and the AGAPES semesters take the tariff accumulated to their last month.
        Assert.Equal([3378.36m, 5067.54m, 5067.54m, 10135.11m], new[] { "TBL_ANEXO8_25", "TBL_ANEXO8_26", "TBL_ANEXO8_21", "TBL_ANEXO8_22" }.Select(id => taxes.GetIsrTable(id).First().LimiteSuperior));

        // At start-up there may be no company yet.
        Assert.Equal("Sin empresa activa", (await dashboard.GetSummaryAsync(0, "", "", 2025, [3])).EstatusConfiguracion);
        // Company id 0 yields no months and zero ISR to pay instead of an error.
        Assert.Empty((await analytics.GetAnalyticsAsync(0, 2025, [3])).Months);
        Assert.Equal(0m, (await taxes.CalculateTaxesAsync(0, 2025, [3], regime, taxes.GetIsrTable("TBL_ANEXO8_6"))).IsrAPagar);
    }

    [Fact]
    public async Task Each_report_type_returns_its_rows_and_the_expense_group_detail_its_concepts()
    {
        await SeedAsync();

        // Emitidos for March holds E1 and P1; April's E2 is left out.
        var emitidos = (await _reports.GenerateAsync(_empresaId, 2025, 3, "Emitidos")).Rows;
        Assert.Equal([E1, P1], emitidos.Select(row => row.UUID).Order());
        var e1 = emitidos.Single(row => row.UUID == E1);
        Assert.Equal((1000m, 160m, 100m, 1060m), (e1.Subtotal, e1.IvaTrasladado, e1.IsrRetenido, e1.Total));
        Assert.Equal([M1, R1, R2], (await _reports.GenerateAsync(_empresaId, 2025, 3, "Recibidos")).Rows.Select(row => row.UUID).Order());
        // Month 0 covers the whole year here, as the two-month ResumenMensual below shows.
        Assert.Equal([R2], (await _reports.GenerateAsync(_empresaId, 2025, 0, "Cancelados")).Rows.Select(row => row.UUID));
        // Tuples sort by category first, so "Diferencia de importe" (R1) comes before "Sin XML"
        // (M1).
        Assert.Equal([("Diferencia de importe", R1), ("Sin XML", M1)],
            (await _reports.GenerateAsync(_empresaId, 2025, 3, "Diferencias")).Rows.Select(row => (row.Categoria, row.UUID)).Order());
        // The incidence row shows the detail's Observaciones as its category.
        var incidencia = Assert.Single((await _reports.GenerateAsync(_empresaId, 2025, 0, "Incidencias")).Rows);
        Assert.Equal(("Metadata sin XML", M1, "Pendiente"), (incidencia.Categoria, incidencia.UUID, incidencia.Estatus));
        // Counts come from metadata rows, so March's three received documents include M1.
        Assert.Equal([("2025-03", "Emitido", 2), ("2025-03", "Recibido", 3), ("2025-04", "Emitido", 1)],
            (await _reports.GenerateAsync(_empresaId, 2025, 0, "ResumenMensual")).Rows.Select(row => (row.Documento, row.Categoria, row.Conteo)));

        // R1 (43101501) and R2 (43101502) share the first six digits 431015 and add up to 500 +
        // 300. The catalog is empty, so the description falls back to the group code.
        var grupo = Assert.Single((await _reports.GenerateAsync(_empresaId, 2025, 3, "GastosAgrupados")).Rows);
        Assert.Equal(("431015", "Agrupador SAT 431015", 800m, 2), (grupo.Documento, grupo.Descripcion, grupo.Total, grupo.Conteo));
        // The detail is looked up by the six-digit group that the report returned in Documento.
        var detalle = await _reports.GetExpenseGroupDetailsAsync(_empresaId, 2025, 3, grupo.Documento);
        Assert.Equal([("43101501", R1, 500m), ("43101502", R2, 300m)], detalle.Select(item => (item.ClaveProdServ, item.UUID, item.Importe)).Order());

        // An unknown report type throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _reports.GenerateAsync(_empresaId, 2025, 3, "Otro"));
    }

    [Fact]
    public async Task Excel_export_writes_a_workbook_with_the_report_rows_and_records_it()
    {
        await SeedAsync();
        var report = await _reports.GenerateAsync(_empresaId, 2025, 3, "Recibidos");
        var service = new ExcelExportService(new ExportacionExcelRepository(_db.Factory), _processLog);

        var result = await service.ExportAsync(_empresaId, _db.PathFor("Excel"), "Recibidos", report, "test");

        // The file is written straight into the folder given.
        Assert.Equal(_db.PathFor("Excel"), Path.GetDirectoryName(result.FilePath));
        using (var workbook = new XLWorkbook(result.FilePath))
        {
            var table = workbook.Worksheet(1).Tables.Single();
            // One table row per report row: M1, R1 and R2.
            Assert.Equal(3, table.DataRange.RowCount());
            Assert.Equal([M1, R1, R2], table.DataRange.Rows().Select(row => row.Field("UUID").GetString()).Order());
        }

        // The export must also be recorded in ExportacionesExcel with its type and path.
        using var connection = new SqliteConnection(_db.Options.ConnectionString);
        connection.Open();
        using var command = new SqliteCommand("SELECT TipoReporte || '|' || RutaArchivo FROM ExportacionesExcel", connection);
        Assert.Equal("Recibidos|" + result.FilePath, command.ExecuteScalar());
    }

    [Fact]
    public async Task Catalog_import_fills_the_map_that_the_expense_groups_describe_with()
    {
        Assert.Empty(await _catalog.GetCatalogAsync());
        var path = _db.PathFor("catCFDI.xlsx");
        using (var workbook = new XLWorkbook())
        {
            // The import must find the header on row 4 below a title row and read the data rows
            // under it.
            var sheet = workbook.Worksheets.Add("c_ClaveProdServ");
            sheet.Cell(1, 1).Value = "Catalogo de productos / servicios";
            sheet.Cell(4, 1).Value = "c_ClaveProdServ";
            sheet.Cell(4, 2).Value = "Descripcion";
            // Entered as a number, so it has no leading zero; the catalog key read back is
            // "01010101", padded to eight digits.
            sheet.Cell(5, 1).Value = 1010101;
            sheet.Cell(5, 2).Value = "No existe en el catalogo";
            sheet.Cell(6, 1).Value = "43101500";
            sheet.Cell(6, 2).Value = "Equipo de computo";
            workbook.SaveAs(path);
        }

        // The result message reports the two imported entries.
        Assert.Contains("2", (await _catalog.ImportFromExcelAsync(path, "test")).Message);
        Assert.Equal(new Dictionary<string, string> { ["01010101"] = "No existe en el catalogo", ["43101500"] = "Equipo de computo" }, await _catalog.GetCatalogAsync());
        // A new service on the same path reads the two entries, so the import was saved to the
        // JSON file.
        Assert.Equal(2, (await new SatProductCatalogService(_processLog, _db.PathFor("catalogo", "CatalogoClaveProdServ.json")).GetCatalogAsync()).Count);

        await SeedAsync();
        // Group 431015 now takes the description of catalog key 43101500.
        Assert.Equal("Equipo de computo", Assert.Single((await _reports.GenerateAsync(_empresaId, 2025, 3, "GastosAgrupados")).Rows).Descripcion);
    }
}
