/*
 * Checks that the database schema is created and that pending XML files are turned into parsed
 * records. Each test works on its own TestDatabase, and every repository and service is built on
 * that database's factory, so all writes land in one SQLite file. The processing test first
 * registers each document as a file on disk plus a metadata row and a CfdiXml row. It then runs
 * ProcessPendingAsync once and checks the parsed fields, the per-period tax breakdown, the child
 * rows, the recorded errors and the process log entry.
 */
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Connections;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;

namespace ConciliacionCfdiSAT.Tests;

public sealed class DatabaseAndXmlProcessingTests
{
    [Fact]
    public void EnsureCreated_CreatesSchemaAndRunsAgainOnTheSameFile()
    {
        using var database = new TestDatabase();

        DatabaseInitializer.EnsureCreated(database.Options);

        using var connection = database.Factory.CreateConnection();
        // Table names come from SQLite's own catalog, so the check does not depend on any
        // repository.
        var tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToArray();
        Assert.Contains("CfdiXml", tables);
        Assert.Contains("DeclaracionCompensaciones", tables);
        var columns = connection.Query<string>("SELECT name FROM pragma_table_info('CredencialesSat')").ToArray();
        Assert.Contains("RfcAcceso", columns);
    }

    [Fact]
    public async Task ProcessPendingAsync_StoresCfdiAndRetentionAndRecordsTheMalformedFile()
    {
        using var database = new TestDatabase();
        var empresaId = database.CreateCompany();
        var factory = database.Factory;
        var xmlRepository = new CfdiXmlRepository(factory);
        var processLog = new ProcessLogService(new BitacoraProcesoRepository(factory));
        // The service takes one repository per child table plus the error repository and the log
        // service, all sharing the same factory.
        var service = new XmlProcessingService(xmlRepository, new CfdiConceptoRepository(factory),
            new CfdiImpuestoRepository(factory), new CfdiRelacionadoRepository(factory),
            new CfdiComplementoRepository(factory), new CfdiParteRepository(factory),
            new ErrorSistemaRepository(factory), processLog);
        // A fixed date in March 2025 makes the later breakdown queries for year 2025, month 3 find
        // these documents.
        var fecha = new DateTime(2025, 3, 10, 12, 0, 0);
        const string cfdiUuid = "11111111-2222-3333-4444-555555555555";
        const string retencionUuid = "66666666-7777-8888-9999-000000000000";

        await RegisterAsync(database, empresaId, cfdiUuid, TestCfdi.Cfdi(cfdiUuid, "AAA010101AAA", "BBB010101BBB", fecha, 1000m), fecha, CfdiDocumentType.Cfdi);
        await RegisterAsync(database, empresaId, retencionUuid, TestCfdi.Retencion(retencionUuid, "CCC010101CCC", "AAA010101AAA", fecha, 5000m, 500m), fecha, CfdiDocumentType.Retencion);
        // This content is a bare opening tag that cannot be parsed, so it is the one document
        // expected to fail.
        await RegisterAsync(database, empresaId, "99999999-0000-0000-0000-000000000000", "<cfdi:Comprobante", fecha, CfdiDocumentType.Cfdi);
        const string cfdi33Uuid = "33333333-3333-3333-3333-333333333333";
        // The 3.3 document is made from the 4.0 template by swapping the namespace segment and the
        // Version attribute.
        await RegisterAsync(database, empresaId, cfdi33Uuid, TestCfdi.Cfdi(cfdi33Uuid, "AAA010101AAA", "BBB010101BBB", fecha, 500m).Replace("cfd/4", "cfd/3").Replace("Version=\"4.0\"", "Version=\"3.3\""), fecha, CfdiDocumentType.Cfdi);

        var result = await service.ProcessPendingAsync("test");

        // Four rows were pending: the 4.0 CFDI, the retention and the 3.3 CFDI are processed, and
        // the truncated file is the single error.
        Assert.Equal((4, 3, 1), (result.TotalPendientes, result.TotalProcesados, result.TotalConError));
        var cfdi = await xmlRepository.GetByUuidAsync(cfdiUuid);
        Assert.True(cfdi!.Procesado && cfdi.XmlValido);
        // The expected total of 1060 agrees with the breakdown below: 1000 plus 160 of IVA
        // trasladado less 100 of ISR retenido.
        Assert.Equal(("4.0", "I", "PUE", 1060m), (cfdi.VersionCfdi, cfdi.TipoComprobante, cfdi.MetodoPago, cfdi.Total));

        var breakdown = (await new CfdiImpuestoRepository(factory).GetBreakdownByPeriodAsync(empresaId, 2025, 3, CfdiSourceType.Emitido)).Single(row => row.UUID == cfdiUuid);
        Assert.Equal((160m, 100m), (breakdown.IvaTrasladado, breakdown.IsrRetenido));
        // Retention rows only appear when CfdiDocumentType.Retencion is passed; the argument
        // before it is left at its default.
        var retencion = (await new CfdiImpuestoRepository(factory).GetBreakdownByPeriodAsync(empresaId, 2025, 3, CfdiSourceType.Emitido, default, CfdiDocumentType.Retencion)).Single(row => row.UUID == retencionUuid);
        Assert.Equal(500m, retencion.IsrRetenido);

        using var connection = factory.CreateConnection();
        // The 4.0 CFDI yields exactly one concept row.
        Assert.Equal(1, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM CfdiConceptos c JOIN CfdiXml x ON x.Id = c.CfdiXmlId WHERE x.UUID = @cfdiUuid", new { cfdiUuid }));
        // A CFDI 3.3 keeps its concepts and taxes under its own namespace.
        Assert.Equal((1, 4), (connection.ExecuteScalar<int>("SELECT COUNT(*) FROM CfdiConceptos c JOIN CfdiXml x ON x.Id = c.CfdiXmlId WHERE x.UUID = @cfdi33Uuid", new { cfdi33Uuid }), connection.ExecuteScalar<int>("SELECT COUNT(*) FROM CfdiImpuestos i JOIN CfdiXml x ON x.Id = i.CfdiXmlId WHERE x.UUID = @cfdi33Uuid", new { cfdi33Uuid })));
        // The same CFDI yields four tax rows in CfdiImpuestos.
        Assert.Equal(4, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM CfdiImpuestos i JOIN CfdiXml x ON x.Id = i.CfdiXmlId WHERE x.UUID = @cfdiUuid", new { cfdiUuid }));
        Assert.Equal("TimbreFiscalDigital", connection.ExecuteScalar<string>("SELECT c.NombreComplemento FROM CfdiComplementos c JOIN CfdiXml x ON x.Id = c.CfdiXmlId WHERE x.UUID = @cfdiUuid", new { cfdiUuid }));
        // The malformed file keeps its CfdiXml row, marked invalid and carrying an error message,
        // instead of being removed.
        Assert.Equal(1, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM CfdiXml WHERE XmlValido = 0 AND MensajeError IS NOT NULL"));
        // Exactly one system error is written, matching the single failed file.
        Assert.Equal(1, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM ErroresSistema"));

        // A single run writes one log entry, and the one failure makes its result ConAdvertencias
        // rather than a plain success.
        var log = Assert.Single(await processLog.GetLatestAsync(10));
        Assert.Equal(ProcessResultType.ConAdvertencias, log.Resultado);
        Assert.Contains("Con error: 1", log.Mensaje);
    }

    /// <summary>
    /// Writes the XML content to a file, then adds a metadata row and a CfdiXml row that points to
    /// that file. Procesado is left unset, and the processing run counts these rows as pending.
    /// </summary>
    private static async Task RegisterAsync(TestDatabase database, long empresaId, string uuid, string content, DateTime fecha, CfdiDocumentType tipoDocumento)
    {
        var ruta = database.PathFor(uuid + ".xml");
        await File.WriteAllTextAsync(ruta, content);
        // The metadata RFCs are fixed for every document, whatever the XML content says;
        // CreateManyAsync is given a one-element collection.
        await (new CfdiMetadataRepository(database.Factory).CreateManyAsync([new CfdiMetadata
        {
            EmpresaFiscalId = empresaId, UUID = uuid, TipoConsulta = CfdiSourceType.Emitido, TipoDocumento = tipoDocumento,
            RFCEmisor = "AAA010101AAA", RFCReceptor = "BBB010101BBB", FechaEmision = fecha, Ejercicio = fecha.Year, Mes = fecha.Month,
            OrigenDescarga = DownloadOriginType.Manual, FechaImportacion = DateTime.Now, CreatedAt = DateTime.Now, CreatedBy = "test"
        }]));
        await new CfdiXmlRepository(database.Factory).CreateAsync(new CfdiXml
        {
            EmpresaFiscalId = empresaId, UUID = uuid, RutaXml = ruta, FechaEmision = fecha, XmlValido = true,
            CreatedAt = DateTime.Now, CreatedBy = "test"
        });
    }
}
