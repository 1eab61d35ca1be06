/*
 * Tests the download and import flows with the Mock SAT services, each on its own temporary
 * database. MockFlow wires the services as the application does. Metadata is fetched or imported
 * first, then XML is downloaded or imported and linked to that metadata by UUID, then processed.
 * Several tests run a step twice to check that repeated runs skip what is already stored, and one
 * test ends with a reconciliation over the imported rows.
 */
using System.IO.Compression;
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using Xunit;

namespace ConciliacionCfdiSAT.Tests;

public sealed class SatMockFlowTests
{
    private const string Rfc = "AAA010101AAA";
    /// <summary>
    /// Column order of portal metadata text files, separated by tildes. Each data row in these
    /// tests follows the same 12 columns.
    /// </summary>
    private const string PortalHeader = "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion";

    [Fact]
    public async Task CfdiFlowForOneMonthStoresMetadataDownloadsPackagesAndProcessesXml()
    {
        using var db = new TestDatabase();
        // Each test builds its own service graph over its own database.
        var flow = new MockFlow(db);
        var empresaId = db.CreateCompany(Rfc);
        DateTime inicio = new(2025, 1, 1), fin = new(2025, 1, 31);
        // Query for invoices received by the company in January 2025.
        var query = new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, NombreEmpresa = "Empresa", TipoConsulta = CfdiSourceType.Recibido, FechaInicial = inicio, FechaFinal = fin };

        // The same metadata query runs twice, so the second run meets the rows the first one
        // stored.
        var first = await flow.Metadata.ExecuteAsync(query, db.PathFor("Logs", "SatMetadata"), "test");
        var second = await flow.Metadata.ExecuteAsync(query, db.PathFor("Logs", "SatMetadata"), "test");

        // The mock answer is marked as mock, and every received record is inserted on the first
        // run.
        Assert.True(first.IsMock && first.TotalInserted > 0 && first.TotalInserted == first.TotalReceived);
        Assert.True(File.Exists(first.SourceFilePath));
        // The second run receives the same records, inserts none and skips all of them.
        Assert.Equal((first.TotalReceived, 0, first.TotalReceived), (second.TotalReceived, second.TotalInserted, second.TotalSkipped));
        var metadata = await flow.MetadataRepository.GetByPeriodAsync(empresaId, 2025, 1, CfdiSourceType.Recibido);
        Assert.Equal(first.TotalReceived, metadata.Count);
        // Every stored row has Mock origin and the company as receiver, as expected for a received
        // query.
        Assert.All(metadata, item => Assert.Equal((DownloadOriginType.Mock, Rfc), (item.OrigenDescarga, item.RFCReceptor)));
        Assert.Contains(metadata, item => item.EstatusComprobante == "Cancelado");

        // XML download for the same period and CFDI only, with retentions excluded.
        var xmlQuery = new XmlDownloadQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Recibido, FechaInicial = inicio, FechaFinal = fin, IncludeRetenciones = false };
        var download = await flow.Xml.ExecuteAsync(xmlQuery, db.PathFor("Zip"), db.PathFor("Xml"), "test", false);

        // The mock request ends as Finalizada with one package, and it registers one XML for each
        // metadata row.
        Assert.Equal((SatRequestStatus.Finalizada, 1, metadata.Count), (download.EstatusSolicitud, download.TotalPaquetes, download.TotalXmlRegistrados));
        var package = Assert.Single(download.Packages);
        Assert.True(File.Exists(package.RutaZip));
        // The package is unzipped to a folder holding one XML file per metadata row.
        Assert.Equal(metadata.Count, Directory.GetFiles(package.RutaDescompresion!, "*.xml").Length);
        // The downloaded rows are still pending here, so the test processes them explicitly below.
        var pending = await flow.XmlRepository.GetPendingProcessingAsync(default, CfdiDocumentType.Cfdi);
        Assert.Equal(metadata.Count, pending.Count);
        foreach (var item in metadata)
        {
            var xml = pending.Single(row => row.UUID == item.UUID);
            // Each XML row is matched to its metadata by UUID. It carries the metadata id, issue
            // date and status, and it is marked valid.
            Assert.Equal((item.Id, item.FechaEmision, item.EstatusComprobante, true), (xml.CfdiMetadataId, xml.FechaEmision, xml.EstadoCfdi, xml.XmlValido));
        }

        // Processing covers all pending CFDI rows without errors.
        var processing = await flow.Processing.ProcessPendingAsync("test", null, default, CfdiDocumentType.Cfdi);
        Assert.Equal((metadata.Count, 0), (processing.TotalProcesados, processing.TotalConError));
        var processed = await flow.XmlRepository.GetByRangeAsync(empresaId, inicio, fin, CfdiSourceType.Recibido, null, default, CfdiDocumentType.Cfdi);
        Assert.All(processed, xml => Assert.True(xml.Procesado));
        // The totals read from the processed XML add up to the metadata totals.
        Assert.Equal(metadata.Sum(item => item.Total), processed.Sum(xml => xml.Total));

        // Exactly one download request is recorded for the period, with the download's id and
        // counts. Mock ids start with "MOCK-".
        var request = Assert.Single(await flow.Xml.GetRequestsAsync(empresaId, inicio, fin, CfdiSourceType.Recibido, default, CfdiDocumentType.Cfdi));
        Assert.Equal((download.SolicitudSatId, 1, metadata.Count), (request.SolicitudSatId, request.TotalPaquetes, request.TotalXml));
        Assert.StartsWith("MOCK-", request.SolicitudSatId);
    }

    [Fact]
    public async Task RetentionFlowDownloadsAndProcessesRetentionDocumentsAndSkipsThemOnTheNextRun()
    {
        using var db = new TestDatabase();
        var flow = new MockFlow(db);
        var empresaId = db.CreateCompany(Rfc);
        DateTime inicio = new(2025, 2, 1), fin = new(2025, 2, 28);
        // Query for retentions received in February 2025, with retentions explicitly included.
        var query = new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Recibido, TipoDocumento = CfdiDocumentType.Retencion, FechaInicial = inicio, FechaFinal = fin, IncludeRetenciones = true };

        var first = await flow.Metadata.ExecuteAsync(query, db.PathFor("Logs"), "test");
        var second = await flow.Metadata.ExecuteAsync(query, db.PathFor("Logs"), "test");
        // The second metadata run skips every retention the first one stored.
        Assert.True(first.TotalInserted > 0);
        Assert.Equal((0, first.TotalReceived), (second.TotalInserted, second.TotalSkipped));

        var xmlQuery = new XmlDownloadQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Recibido, TipoDocumento = CfdiDocumentType.Retencion, FechaInicial = inicio, FechaFinal = fin };
        // The retention download also runs twice; the second run sees XML already registered.
        var download = await flow.Xml.ExecuteAsync(xmlQuery, db.PathFor("Zip"), db.PathFor("Xml"), "test");
        var again = await flow.Xml.ExecuteAsync(xmlQuery, db.PathFor("Zip"), db.PathFor("Xml"), "test");

        // The first download registers one XML per received retention. The second still reports a
        // package but registers none.
        Assert.Equal((1, first.TotalReceived), (download.TotalPaquetes, download.TotalXmlRegistrados));
        Assert.Equal((1, 0), (again.TotalPaquetes, again.TotalXmlRegistrados));
        var xml = await flow.XmlRepository.GetByRangeAsync(empresaId, inicio, fin, CfdiSourceType.Recibido, null, default, CfdiDocumentType.Retencion);
        Assert.Equal(first.TotalReceived, xml.Count);
        // With no extra argument, the retention XML ends processed and valid, with document type
        // "R".
        Assert.All(xml, row => Assert.True(row.Procesado && row.XmlValido && row.TipoComprobante == "R"));
        // Nothing is left pending for any document type.
        Assert.Empty(await flow.XmlRepository.GetPendingProcessingAsync());

        var requests = await flow.Xml.GetRequestsAsync(empresaId, inicio, fin, CfdiSourceType.Recibido, default, CfdiDocumentType.Retencion);
        // Both requests are kept and listed newest first.
        Assert.Equal([again.SolicitudSatId, download.SolicitudSatId], requests.Select(item => item.SolicitudSatId));
        // Requests are kept per document type, so the CFDI filter finds none for this period.
        Assert.Empty(await flow.Xml.GetRequestsAsync(empresaId, inicio, fin, CfdiSourceType.Recibido, default, CfdiDocumentType.Cfdi));
    }

    [Fact]
    public async Task PortalMetadataFilesAreImportedFromTextAndZipKeepingOnlyTheQueryRecords()
    {
        using var db = new TestDatabase();
        var flow = new MockFlow(db);
        var empresaId = db.CreateCompany(Rfc);
        // Four portal rows. 1111 is active (status 1) in March; 2222 is cancelled (status 0) with
        // a cancellation date; 3333 goes to another receiver; 4444 is dated April, outside the
        // query.
        var text = string.Join("\r\n",
            PortalHeader,
            $"11111111-1111-1111-1111-111111111111~PRO010101AB1~Proveedor~{Rfc}~Empresa~SAT970701NN3~2025-03-10 10:00:00~2025-03-10 10:05:00~1160.00~I~1~",
            $"22222222-2222-2222-2222-222222222222~PRO010101AB1~Proveedor~{Rfc}~Empresa~SAT970701NN3~2025-03-15 12:00:00~2025-03-15 12:01:00~580.50~I~0~2025-03-20 09:00:00",
            "33333333-3333-3333-3333-333333333333~PRO010101AB1~Proveedor~ZZZ010101ZZZ~Otra~SAT970701NN3~2025-03-16 12:00:00~2025-03-16 12:01:00~99.00~I~1~",
            $"44444444-4444-4444-4444-444444444444~PRO010101AB1~Proveedor~{Rfc}~Empresa~SAT970701NN3~2025-04-02 12:00:00~2025-04-02 12:01:00~99.00~I~1~");
        // The same text is written both as a plain file and as an entry inside a ZIP, and the
        // whole folder is imported.
        var folder = db.PathFor("Portal");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "metadata.txt"), text);
        using (var zip = ZipFile.Open(Path.Combine(folder, "metadata.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("metadata.txt").Open()))
            writer.Write(text);
        // March 2025, received by the company.
        var query = new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Recibido, FechaInicial = new(2025, 3, 1), FechaFinal = new(2025, 3, 31) };

        // The folder is passed as the only source, so both the .txt and the .zip in it are read.
        var result = await flow.Metadata.ImportFromFilesAsync(query, [folder], db.PathFor("Logs"), "test");

        // The same four records arrive from both files but count once. Two are inserted; 3333
        // (wrong receiver) and 4444 (out of range) are skipped. A file import is not marked as
        // mock.
        Assert.Equal((4, 2, 2, false), (result.TotalReceived, result.TotalInserted, result.TotalSkipped, result.IsMock));
        // The import leaves two files in the logs folder.
        Assert.Equal(2, Directory.GetFiles(db.PathFor("Logs")).Length);
        var stored = await flow.Metadata.GetStoredAsync(empresaId, query.FechaInicial, query.FechaFinal, CfdiSourceType.Recibido, null, default, CfdiDocumentType.Cfdi);
        // Sorted by UUID, status code 1 is stored as Vigente and 0 as Cancelado.
        Assert.Equal(["Vigente", "Cancelado"], stored.OrderBy(item => item.UUID).Select(item => item.EstatusComprobante));
        var rows = await flow.MetadataRepository.GetByPeriodAsync(empresaId, 2025, 3, CfdiSourceType.Recibido);
        // Imported rows are marked as local imports, not downloads.
        Assert.All(rows, row => Assert.Equal(DownloadOriginType.ImportacionLocal, row.OrigenDescarga));
        // The amount text 1160.00 is stored as the decimal total.
        Assert.Equal(1160.00m, rows.Single(row => row.UUID.StartsWith('1')).Total);
    }

    [Fact]
    public async Task PortalMetadataImportedAgainUpdatesTheChangedStatusAndTheReconciliationReportsTheCancellation()
    {
        using var db = new TestDatabase();
        var flow = new MockFlow(db);
        var empresaId = db.CreateCompany(Rfc);
        // Shared tail of each portal row, from the emitter RFC through the effect column. Callers
        // append the status and the cancellation date.
        const string linea = "~PRO010101AB1~Proveedor~" + Rfc + "~Empresa~SAT970701NN3~2025-03-10 10:00:00~2025-03-10 10:05:00~1160.00~I~";
        Directory.CreateDirectory(db.PathFor("Portal"));
        // In the first file both rows are active. In the second, 1111 turns cancelled on 20 March
        // and 2222 stays the same.
        File.WriteAllText(db.PathFor("Portal", "vigente.txt"), string.Join("\r\n", PortalHeader, "11111111-1111-1111-1111-111111111111" + linea + "1~", "22222222-2222-2222-2222-222222222222" + linea + "1~"));
        File.WriteAllText(db.PathFor("Portal", "cancelado.txt"), string.Join("\r\n", PortalHeader, "11111111-1111-1111-1111-111111111111" + linea + "0~2025-03-20 09:00:00", "22222222-2222-2222-2222-222222222222" + linea + "1~"));
        var query = new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Recibido, FechaInicial = new(2025, 3, 1), FechaFinal = new(2025, 3, 31) };

        await flow.Metadata.ImportFromFilesAsync(query, [db.PathFor("Portal", "vigente.txt")], db.PathFor("Logs"), "test");
        // The second import runs as another user, so the update can be traced to it.
        var result = await flow.Metadata.ImportFromFilesAsync(query, [db.PathFor("Portal", "cancelado.txt")], db.PathFor("Logs"), "revisor");

        // Nothing new is inserted. The changed row is updated, and the unchanged one is skipped.
        Assert.Equal((0, 1, 1), (result.TotalInserted, result.TotalUpdated, result.TotalSkipped));
        Assert.Contains("Actualizados: 1", result.Message);
        var rows = (await flow.MetadataRepository.GetByPeriodAsync(empresaId, 2025, 3, CfdiSourceType.Recibido)).OrderBy(row => row.UUID).ToArray();
        // The updated row takes the cancelled status, the cancellation date parsed from the file
        // and the importing user.
        Assert.Equal(("Cancelado", new DateTime(2025, 3, 20, 9, 0, 0), "revisor"), (rows[0].EstatusComprobante, rows[0].FechaCancelacion, rows[0].UpdatedBy));
        // The skipped row keeps its status, and UpdatedBy stays null.
        Assert.Equal(("Vigente", null), (rows[1].EstatusComprobante, rows[1].UpdatedBy));

        // The incidence catalog is seeded so the reconciliation can name its incidences.
        var tipos = new TipoIncidenciaRepository(db.Factory);
        await new CatalogSeedService(tipos).EnsureDefaultIncidenceTypesAsync("test");
        var conciliacion = await new ReconciliationService(flow.MetadataRepository, flow.XmlRepository, new ConciliacionRepository(db.Factory), tipos, new ProcessLogService(new BitacoraProcesoRepository(db.Factory)))
            .GenerateAsync(empresaId, 2025, 3, "Marzo", "test");
        // The reconciliation reports the row cancelled by the second import as a cancelled CFDI.
        Assert.Equal("CFDI cancelado", conciliacion.Detalles.Single(item => item.UUID == rows[0].UUID).TipoIncidencia);
    }

    [Fact]
    public async Task LocalFolderImportRegistersTheCompanyCfdiFromXmlAndZipAndSkipsTheRest()
    {
        using var db = new TestDatabase();
        var flow = new MockFlow(db);
        var empresaId = db.CreateCompany(Rfc);
        // Two UUIDs get metadata below; a third UUID appears only in an XML for another receiver.
        const string vigente = "AAAAAAAA-0000-0000-0000-000000000001", cancelado = "AAAAAAAA-0000-0000-0000-000000000002";
        var fecha = new DateTime(2025, 3, 10, 9, 30, 0);
        var query = new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Recibido, FechaInicial = new(2025, 3, 1), FechaFinal = new(2025, 3, 31) };
        // Registers metadata for both UUIDs through the portal path, with status codes 1 and 0, so
        // the XML import can link to it.
        await flow.Metadata.PersistPortalRecordsAsync(query,
        [
            new SatMetadataRecordDto { UUID = vigente, RFCEmisor = "PRO010101AB1", RFCReceptor = Rfc, FechaEmision = fecha, Total = 1060m, EstatusComprobante = "1" },
            new SatMetadataRecordDto { UUID = cancelado, RFCEmisor = "PRO010101AB1", RFCReceptor = Rfc, FechaEmision = fecha, Total = 1060m, EstatusComprobante = "0" }
        ], db.PathFor("Logs"), "test", "payload");
        var folder = db.PathFor("Manual");
        Directory.CreateDirectory(folder);
        // The folder holds five candidates. a.xml sits inside a ZIP, b.xml is loose, nota.xml is
        // not a CFDI, danado.zip is not a ZIP, and ajeno.xml is addressed to another company.
        using (var zip = ZipFile.Open(Path.Combine(folder, "descarga.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("a.xml").Open()))
            writer.Write(TestCfdi.Cfdi(vigente, "PRO010101AB1", Rfc, fecha, 1000m));
        File.WriteAllText(Path.Combine(folder, "b.xml"), TestCfdi.Cfdi(cancelado, "PRO010101AB1", Rfc, fecha, 1000m));
        File.WriteAllText(Path.Combine(folder, "nota.xml"), "<nota>no es un CFDI</nota>");
        File.WriteAllText(Path.Combine(folder, "danado.zip"), "no es un ZIP");
        File.WriteAllText(Path.Combine(folder, "ajeno.xml"), TestCfdi.Cfdi("AAAAAAAA-0000-0000-0000-000000000003", "PRO010101AB1", "ZZZ010101ZZZ", fecha, 1000m));

        // The folder import runs twice, copying into the XML folder each time.
        var result = await flow.Import.ImportDirectoryAsync(empresaId, folder, db.PathFor("Xml"), CfdiSourceType.Recibido, "test");
        var again = await flow.Import.ImportDirectoryAsync(empresaId, folder, db.PathFor("Xml"), CfdiSourceType.Recibido, "test");

        // Five candidates are found. Only the two company CFDI are imported, and the other three
        // are skipped.
        Assert.Equal((5, 2, 3), (result.TotalEncontrados, result.TotalImportados, result.TotalOmitidos));
        // On the second run, the two already imported count as skipped as well.
        Assert.Equal((5, 0, 5), (again.TotalEncontrados, again.TotalImportados, again.TotalOmitidos));
        var rows = await flow.XmlRepository.GetPendingProcessingAsync(default, CfdiDocumentType.Cfdi);
        // The imported rows take their status from the linked metadata: Vigente and Cancelado.
        Assert.Equal([(vigente, "Vigente"), (cancelado, "Cancelado")], rows.OrderBy(row => row.UUID).Select(row => (row.UUID, row.EstadoCfdi)));
        // Each imported row points to an existing file, is linked to metadata, carries the issue
        // date and waits for processing.
        Assert.All(rows, row => Assert.True(File.Exists(row.RutaXml) && row.CfdiMetadataId > 0 && row.FechaEmision == fecha && !row.Procesado));
    }

    /// <summary>The services joined as ShellBootstrapper.Build joins them in the Mock SAT environment.</summary>
    private sealed class MockFlow
    {
        /// <summary>
        /// One metadata repository, one XML repository, one SAT log and one process log are shared
        /// by all services. The processing service is also passed into the XML download service.
        /// </summary>
        public MockFlow(TestDatabase db)
        {
            var factory = db.Factory;
            MetadataRepository = new CfdiMetadataRepository(factory);
            XmlRepository = new CfdiXmlRepository(factory);
            var bitacora = new BitacoraSatRepository(factory);
            var processLog = new ProcessLogService(new BitacoraProcesoRepository(factory));
            Processing = new XmlProcessingService(XmlRepository, new CfdiConceptoRepository(factory), new CfdiImpuestoRepository(factory), new CfdiRelacionadoRepository(factory), new CfdiComplementoRepository(factory), new CfdiParteRepository(factory), new ErrorSistemaRepository(factory), processLog);
            Metadata = new MetadataDownloadService(new MockSatMetadataService(), MetadataRepository, bitacora);
            Xml = new XmlDownloadService(new MockSatXmlDownloadService(), MetadataRepository, new SolicitudDescargaRepository(factory), new PaqueteDescargaRepository(factory), XmlRepository, bitacora, Processing);
            Import = new CfdiXmlImportService(XmlRepository, MetadataRepository, processLog);
        }

        public CfdiMetadataRepository MetadataRepository { get; }
        public CfdiXmlRepository XmlRepository { get; }
        public XmlProcessingService Processing { get; }
        public MetadataDownloadService Metadata { get; }
        public XmlDownloadService Xml { get; }
        public CfdiXmlImportService Import { get; }
    }
}
