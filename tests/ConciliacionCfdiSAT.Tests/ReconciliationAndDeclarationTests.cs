/*
 * Tests for the month reconciliation, the retention reconciliation, accounting reclassification
 * and filed declarations, each run against its own temporary database. xUnit builds a new instance
 * for every test, so the constructor creates a fresh company and repositories, and Dispose removes
 * the database afterwards. The helpers insert metadata rows, write and register XML files, and run
 * XML processing. A test seeds these rows first, then drives the service under test and checks
 * what it returns and what it stored.
 */
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Xunit;

namespace ConciliacionCfdiSAT.Tests;

public sealed class ReconciliationAndDeclarationTests : IDisposable
{
    /// <summary>
    /// The company's own RFC. Helper rows put it as emitter for CFDI and as receiver for
    /// retentions, with Proveedor on the other side.
    /// </summary>
    private const string Rfc = "AAA010101AAA";
    private const string Proveedor = "BBB010101BBB";
    /// <summary>
    /// One temporary database per test instance. It supplies the connection factory and file paths,
    /// and Dispose deletes it.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly long _empresaId;
    private readonly CfdiMetadataRepository _metadataRepository;
    private readonly CfdiXmlRepository _xmlRepository;
    private readonly ProcessLogService _processLogService;

    public ReconciliationAndDeclarationTests()
    {
        // The company must exist before any row is inserted, because every helper stamps its rows
        // with this id.
        _empresaId = _db.CreateCompany(Rfc);
        _metadataRepository = new CfdiMetadataRepository(_db.Factory);
        _xmlRepository = new CfdiXmlRepository(_db.Factory);
        // A single process-log service is shared by all services built in these tests.
        _processLogService = new ProcessLogService(new BitacoraProcesoRepository(_db.Factory));
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Reconciliation_of_a_month_stores_one_detail_per_difference_with_its_incidence_type()
    {
        // The incidence catalog is seeded before reconciling; the incidence names asserted below
        // are expected after this seed.
        var tipos = new TipoIncidenciaRepository(_db.Factory);
        await new CatalogSeedService(tipos).EnsureDefaultIncidenceTypesAsync("test");

        var fecha = new DateTime(2024, 3, 10);
        // Four metadata rows are created for March 2024. The match row and the cancelled row have
        // the XML amount, the 2222 row gets no XML, and the differs row carries 999.
        var match = await AddMetadataAsync("11111111-1111-1111-1111-111111111111", fecha, 1059.89m);
        await AddMetadataAsync("22222222-2222-2222-2222-222222222222", fecha, 500m);
        var differs = await AddMetadataAsync("33333333-3333-3333-3333-333333333333", fecha, 999m);
        var cancelled = await AddMetadataAsync("44444444-4444-4444-4444-444444444444", fecha, 1059.89m, "Cancelado");
        // The three rows other than 2222 get an XML built from 999.90. The assertions show this
        // yields a document total of 1059.89, so the match row raises no incidence.
        foreach (var metadata in new[] { match, differs, cancelled })
            await AddXmlAsync(metadata, TestCfdi.Cfdi(metadata.UUID, Rfc, Proveedor, fecha, 999.90m));
        // The registered XML rows are processed before reconciling.
        await ProcessXmlAsync();

        var service = new ReconciliationService(_metadataRepository, _xmlRepository, new ConciliacionRepository(_db.Factory), tipos, _processLogService);
        // Runs a CFDI reconciliation for March 2024 with an observation text and user.
        var result = await service.GenerateAsync(_empresaId, 2024, 3, "Conciliacion marzo", "test");

        // Four metadata rows give three incidences: 2222 has no XML, 3333 differs (999 against
        // 1059.89), and 4444 is cancelled even though its amounts agree.
        Assert.Equal(4, result.TotalRegistros);
        Assert.Equal(3, result.TotalIncidencias);
        // The details are sorted by UUID here because only their content is checked.
        Assert.Equal(
            new[] { ("22222222-2222-2222-2222-222222222222", "Metadata sin XML"), ("33333333-3333-3333-3333-333333333333", "Diferencia de importe"), ("44444444-4444-4444-4444-444444444444", "CFDI cancelado") },
            result.Detalles.Select(item => (item.UUID, item.TipoIncidencia)).OrderBy(item => item.UUID));
        // Both amounts of a difference are kept: metadata 999, XML 1059.89.
        Assert.Contains(result.Detalles, item => item.ImporteMetadata == 999m && item.ImporteXml == 1059.89m);

        // Reads the stored reconciliation back. It must match the generated one in id, totals,
        // Finalizada status, observations and detail order.
        var latest = await service.GetLatestAsync(_empresaId, 2024, 3);
        Assert.Equal(result.ConciliacionId, latest.ConciliacionId);
        Assert.Equal((4, 3, "Finalizada", "Conciliacion marzo"), (latest.TotalRegistros, latest.TotalIncidencias, latest.Estatus, latest.Observaciones));
        Assert.Equal(result.Detalles.Select(item => (item.UUID, item.TipoIncidencia)), latest.Detalles.Select(item => (item.UUID, item.TipoIncidencia)));
        // A month with no reconciliation returns null rather than an empty result.
        Assert.Null(await service.GetLatestAsync(_empresaId, 2024, 4));

        // A retention reconciliation of the same month is kept apart from the CFDI one.
        var retenciones = await service.GenerateAsync(_empresaId, 2024, 3, "Retenciones marzo", "test", default, CfdiDocumentType.Retencion);
        // Without a document type the lookup still returns the CFDI run, not the later retention
        // run.
        Assert.Equal(result.ConciliacionId, (await service.GetLatestAsync(_empresaId, 2024, 3)).ConciliacionId);
        Assert.Equal(retenciones.ConciliacionId, (await service.GetLatestAsync(_empresaId, 2024, 3, default, CfdiDocumentType.Retencion)).ConciliacionId);
    }

    [Fact]
    public async Task Retention_reconciliation_of_a_range_reports_the_missing_xml()
    {
        // One received retention of 2000 has an XML and one of 800 three days later has none. Both
        // fall in May 2024.
        var fecha = new DateTime(2024, 5, 20);
        var held = await AddMetadataAsync("55555555-5555-5555-5555-555555555555", fecha, 2000m, tipoDocumento: CfdiDocumentType.Retencion);
        await AddMetadataAsync("66666666-6666-6666-6666-666666666666", fecha.AddDays(3), 800m, tipoDocumento: CfdiDocumentType.Retencion);
        // The retention XML names Proveedor as emitter and the company as receiver, matching the
        // metadata created for retentions.
        await AddXmlAsync(held, TestCfdi.Retencion(held.UUID, Proveedor, Rfc, fecha, 2000m, 200m));
        await ProcessXmlAsync();

        var service = new RetentionReconciliationService(_metadataRepository, _xmlRepository, _processLogService);
        // Reconciles the received retentions from 1 May to 30 June 2024, a range that covers both
        // rows.
        var result = await service.ReconcileAsync(_empresaId, new DateTime(2024, 5, 1), new DateTime(2024, 6, 30), CfdiSourceType.Recibido, null!, "test");

        // Two metadata rows and one XML give one incidence.
        Assert.Equal((2, 1, 1), (result.TotalMetadata, result.TotalXml, result.TotalIncidencias));
        var detalle = Assert.Single(result.Detalles);
        // The single detail is the row without XML, reported with its metadata amount.
        Assert.Equal(("66666666-6666-6666-6666-666666666666", "Metadata sin XML", 800m), (detalle.UUID, detalle.TipoIncidencia, detalle.ImporteMetadata));
        Assert.Contains("Incidencias: 1", result.Message);
    }

    [Fact]
    public async Task Reclassified_cfdi_moves_to_the_new_month_and_comes_back_when_removed()
    {
        // A CFDI dated 28 March 2024, so it starts in March's period.
        var metadata = await AddMetadataAsync("77777777-7777-7777-7777-777777777777", new DateTime(2024, 3, 28), 1060m);
        var service = new CfdiReclassificationService(new CfdiReclasificacionContableRepository(_db.Factory), _metadataRepository, _processLogService);
        // Tells whether the row appears in the emitted-CFDI period query for the given 2024 month.
        async Task<bool> InPeriod(int mes) => (await _metadataRepository.GetByPeriodAsync(_empresaId, 2024, mes, CfdiSourceType.Emitido)).Any(item => item.Id == metadata.Id);

        // Reclassifying to April 2024 reports one row changed.
        Assert.Equal(1, await service.ApplyAsync(_empresaId, [metadata.Id], 2024, 4, "Provision de abril", "test"));
        // The period query follows the reclassification: the row leaves March and appears in
        // April.
        Assert.False(await InPeriod(3));
        Assert.True(await InPeriod(4));
        // As a candidate of its original month, the row keeps its original month and shows the
        // target period and reason.
        var candidate = Assert.Single(await service.GetCandidatesAsync(_empresaId, 2024, 3, null));
        Assert.Equal((3, 2024, 4, "Provision de abril"), (candidate.MesOriginal, candidate.EjercicioAplicacion, candidate.MesAplicacion, candidate.MotivoReclasificacion));

        // Removing the reclassification reports one row and returns the CFDI to March.
        Assert.Equal(1, await service.RemoveAsync(_empresaId, [metadata.Id], "test"));
        Assert.True(await InPeriod(3));
        Assert.False(await InPeriod(4));
    }

    [Fact]
    public async Task Declarations_are_saved_with_compensation_totals_updated_and_deleted()
    {
        // Root folder under which the company's configured folders are placed.
        var root = _db.PathFor("Empresa");
        // The configuration is saved first because the declaration service is built on it. The
        // declaration file is expected under this same root.
        var configuration = new ConfigurationService(new EmpresaFiscalRepository(_db.Factory), new ConfiguracionSistemaRepository(_db.Factory));
        await configuration.SaveAsync(
            new EmpresaFiscalDto { Id = _empresaId, Rfc = Rfc, RazonSocial = "Empresa de Prueba", NombreCorto = "Empresa" },
            new ConfiguracionSistemaDto { RutaXml = Path.Combine(root, "Xml"), RutaZip = Path.Combine(root, "Zip"), RutaExcel = Path.Combine(root, "Excel"), RutaLogs = Path.Combine(root, "Logs"), EjercicioActivo = 2024, MesActivo = 3, AmbienteSat = "Mock" },
            "test");
        var service = new DeclaracionPresentadaService(configuration, _processLogService);

        // A declaration with two compensations: 400 against ISR and 250 against IVA.
        var saved = await service.SaveAsync(new DeclaracionPresentadaDto
        {
            EmpresaFiscalId = _empresaId,
            FolioDeclaracion = "FOL-001",
            FechaPresentacion = new DateTime(2024, 4, 17),
            Ejercicio = 2024,
            Periodo = 3,
            ImporteDeclarado = 1500m,
            IvaMonto = 300m,
            IvaEsFavor = true,
            IvaFavor = 300m,
            IsrPagar = 1200m,
            Compensaciones =
            [
                new DeclaracionCompensacionDto { Impuesto = DeclaracionImpuestoType.Isr, FolioOrigen = "ORIG-1", ImporteAplicado = 400m, RemanentePosterior = 100m },
                new DeclaracionCompensacionDto { Impuesto = DeclaracionImpuestoType.Iva, FolioOrigen = "ORIG-2", ImporteAplicado = 250m }
            ]
        }, "test");
        // The declarations are persisted to a JSON file under PapelesTrabajo/Declaraciones in the
        // company root.
        Assert.True(File.Exists(Path.Combine(root, "PapelesTrabajo", "Declaraciones", "Declaraciones.json")));

        var read = Assert.Single(await service.GetByEmpresaFiscalIdAsync(_empresaId));
        // The per-tax compensation totals are derived from the compensation lines: ISR 400, IVA
        // 250.
        Assert.Equal((saved.Id, "FOL-001", 1500m, 300m, true, 400m, 250m), (read.Id, read.FolioDeclaracion, read.ImporteDeclarado, read.IvaMonto, read.IvaEsFavor, read.TotalCompensacionIsr, read.TotalCompensacionIva));
        Assert.Equal(new[] { ("ORIG-1", DeclaracionImpuestoType.Isr), ("ORIG-2", DeclaracionImpuestoType.Iva) }, read.Compensaciones.Select(item => (item.FolioOrigen, item.Impuesto)));

        // The re-read DTO keeps saved.Id, so saving it updates the declaration; the list below
        // holds two entries, not three.
        read.ImporteDeclarado = 1800m;
        // Only the ISR compensation is kept, so the IVA total drops to 0 after the update.
        read.Compensaciones = [.. read.Compensaciones.Take(1)];
        await service.SaveAsync(read, "test");
        var later = await service.SaveAsync(new DeclaracionPresentadaDto { EmpresaFiscalId = _empresaId, FolioDeclaracion = "FOL-002", FechaPresentacion = new DateTime(2024, 5, 17), Ejercicio = 2024, Periodo = 4 }, "test");
        var list = await service.GetByEmpresaFiscalIdAsync(_empresaId);
        // The later declaration (period 4, filed 17 May) is listed before the earlier one.
        Assert.Equal(new[] { "FOL-002", "FOL-001" }, list.Select(item => item.FolioDeclaracion));
        // The updated declaration shows the new amount 1800, ISR 400, IVA 0 and a single
        // compensation line.
        Assert.Equal((1800m, 400m, 0m, 1), (list.Last().ImporteDeclarado, list.Last().TotalCompensacionIsr, list.Last().TotalCompensacionIva, list.Last().Compensaciones.Count));

        // Deleting by company and id removes only FOL-001 and leaves FOL-002.
        await service.DeleteAsync(_empresaId, saved.Id, "test");
        Assert.Equal(later.Id, Assert.Single(await service.GetByEmpresaFiscalIdAsync(_empresaId)).Id);
    }


    /// <summary>
    /// Inserts one metadata row for the test company and returns it with its new id. Retentions are
    /// stored as received (Proveedor to company) and CFDI as emitted (company to Proveedor).
    /// Ejercicio and Mes come from the date, so 2024-03-10 gives 2024 and 3.
    /// </summary>
    private async Task<CfdiMetadata> AddMetadataAsync(string uuid, DateTime fecha, decimal total, string estatus = "Vigente", CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var retention = tipoDocumento == CfdiDocumentType.Retencion;
        var metadata = new CfdiMetadata
        {
            EmpresaFiscalId = _empresaId,
            UUID = uuid,
            TipoConsulta = retention ? CfdiSourceType.Recibido : CfdiSourceType.Emitido,
            TipoDocumento = tipoDocumento,
            RFCEmisor = retention ? Proveedor : Rfc,
            RFCReceptor = retention ? Rfc : Proveedor,
            FechaEmision = fecha,
            Total = total,
            EstatusComprobante = estatus,
            Ejercicio = fecha.Year,
            Mes = fecha.Month,
            OrigenDescarga = DownloadOriginType.Mock,
            FechaImportacion = DateTime.Now,
            CreatedAt = DateTime.Now,
            CreatedBy = "test"
        };
        // The id returned by the insert is copied back so callers can link XML rows and look the
        // row up by id.
        metadata.Id = await _metadataRepository.CreateAsync(metadata);
        return metadata;
    }

    /// <summary>
    /// Writes the XML text to UUID.xml in the test folder and registers a CfdiXml row linked to the
    /// metadata, with the same issue date and status. The row stays unprocessed until
    /// ProcessXmlAsync runs.
    /// </summary>
    private async Task AddXmlAsync(CfdiMetadata metadata, string content)
    {
        var path = _db.PathFor(metadata.UUID + ".xml");
        await File.WriteAllTextAsync(path, content);
        await _xmlRepository.CreateAsync(new CfdiXml { EmpresaFiscalId = _empresaId, CfdiMetadataId = metadata.Id, UUID = metadata.UUID, RutaXml = path, FechaEmision = metadata.FechaEmision, EstadoCfdi = metadata.EstatusComprobante, CreatedAt = DateTime.Now, CreatedBy = "test" });
    }

    /// <summary>
    /// Builds a processing service over fresh repositories on the same database and processes every
    /// pending XML row as user "test".
    /// </summary>
    private Task ProcessXmlAsync() => new XmlProcessingService(
        _xmlRepository,
        new CfdiConceptoRepository(_db.Factory),
        new CfdiImpuestoRepository(_db.Factory),
        new CfdiRelacionadoRepository(_db.Factory),
        new CfdiComplementoRepository(_db.Factory),
        new CfdiParteRepository(_db.Factory),
        new ErrorSistemaRepository(_db.Factory),
        _processLogService).ProcessPendingAsync("test");
}
