/*
 * Covers two services that use the same seeded company. PDF generation should write one PDF for
 * each stored CFDI. Data transfer should export a company with its rows and XML files to a zip
 * package, and importing that package into an empty database should recreate them. A second import
 * of the same package should merge into the existing rows instead of duplicating them. SeedAsync
 * builds the company, its configuration, its credential and two received March invoices with files
 * on disk.
 */
using System.Text;
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Application.Support;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;
using Xunit;

namespace ConciliacionCfdiSAT.Tests;

public sealed class PdfAndTransferTests
{
    /// <summary>
    /// The RFC, Desde and Hasta are shared by the seed data and every range query, so the two
    /// seeded CFDI dated 5 and 10 March fall inside the range.
    /// </summary>
    private const string Rfc = "TRF010101TR1";
    private static readonly DateTime Desde = new(2025, 3, 1);
    private static readonly DateTime Hasta = new(2025, 3, 31);

    [Fact]
    public async Task GenerateAsync_WritesOnePdfPerStoredCfdi()
    {
        using var db = new TestDatabase();
        var empresaId = await SeedAsync(db);
        var configurationService = new ConfigurationService(new EmpresaFiscalRepository(db.Factory), new ConfiguracionSistemaRepository(db.Factory));
        var service = new CfdiPdfGenerationService(new CfdiXmlRepository(db.Factory), configurationService, new ProcessLogService(new BitacoraProcesoRepository(db.Factory)));

        // Received documents are requested; the last filter argument is passed as null!, as in the
        // repository range queries below.
        var result = await service.GenerateAsync(empresaId, Rfc, Desde, Hasta, CfdiSourceType.Recibido, null!, "test");

        Assert.Equal(2, result.TotalGenerados);
        var pdfs = Directory.GetFiles(db.PathFor("Empresa", "Pdf"), "*.pdf");
        Assert.Equal(2, pdfs.Length);
        // Each file must start with the ASCII bytes "%PDF", the signature every PDF file begins
        // with.
        Assert.All(pdfs, pdf => Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4)));
    }

    [Fact]
    public async Task ImportAsync_BringsExportedDataIntoEmptyDatabase_AndSecondImportAddsNothing()
    {
        using var source = new TestDatabase();
        // Two separate databases, so the import lands in a database that has never seen the
        // exported data.
        using var target = new TestDatabase();
        await SeedAsync(source);
        // The package carries a column this database lacks (as from a newer version): only known columns are written.
        using (var connection = source.Factory.CreateConnection())
            connection.Execute("ALTER TABLE CfdiMetadata ADD COLUMN Nota TEXT;");
        var package = source.PathFor("paquete.zip");
        // The export is expected to contain one company and two files, the two seeded XML files.
        var exported = await new DataTransferService(source.Options.ConnectionString, new ProcessLogService(new BitacoraProcesoRepository(source.Factory))).ExportAsync(package, "test");
        Assert.Equal((1, 2), (exported.TotalEmpresas, exported.TotalArchivos));

        // Imported XML files go under this company root, which lies outside the test database
        // folder, so the finally block below has to delete it.
        var companyRoot = CompanyDirectoryLayout.CreateDefault(Rfc).RootDirectory;
        try
        {
            var service = new DataTransferService(target.Options.ConnectionString, new ProcessLogService(new BitacoraProcesoRepository(target.Factory)));
            var first = await service.ImportAsync(package, "test");
            // The first import adds the company, inserts 2 metadata rows and 2 XML rows, and
            // copies 2 files. It also flags the one credential for review.
            Assert.Equal((1, 0, 2, 0, 2, 0, 2, 1), (first.EmpresasAgregadas, first.EmpresasFusionadas, first.MetadataInsertada, first.MetadataActualizada, first.XmlInsertados, first.XmlActualizados, first.ArchivosCopiados, first.CredencialesRequierenRevision));

            var empresa = await new EmpresaFiscalRepository(target.Factory).GetByRfcAsync(Rfc);
            Assert.True(empresa!.Activa);
            Assert.Equal(2, (await new CfdiMetadataRepository(target.Factory).GetByRangeAsync(empresa.Id, Desde, Hasta, CfdiSourceType.Recibido, null!)).Count);
            var xml = await new CfdiXmlRepository(target.Factory).GetByRangeAsync(empresa.Id, Desde, Hasta, CfdiSourceType.Recibido, null!);
            Assert.Equal(2, xml.Count);
            // Each imported path must exist and be under the company root. Procesado comes back
            // false even though the source rows were processed.
            Assert.All(xml, item => Assert.True(File.Exists(item.RutaXml) && item.RutaXml.StartsWith(companyRoot) && !item.Procesado));
            var credencial = await new CredencialSatRepository(target.Factory).GetActiveByEmpresaFiscalIdAsync(empresa.Id);
            // The stored key password is not carried over: it arrives empty and no longer
            // validated, which is why the credential needs review.
            Assert.Equal((string.Empty, false), (credencial!.PasswordKey, credencial.ValidadoLocalmente));

            var second = await service.ImportAsync(package, "test");
            // Importing again merges into the existing company and updates the 2 metadata and 2
            // XML rows. It inserts nothing, copies no file and flags no credential.
            Assert.Equal((0, 1, 0, 2, 0, 2, 0, 0), (second.EmpresasAgregadas, second.EmpresasFusionadas, second.MetadataInsertada, second.MetadataActualizada, second.XmlInsertados, second.XmlActualizados, second.ArchivosCopiados, second.CredencialesRequierenRevision));
            Assert.Single(await new EmpresaFiscalRepository(target.Factory).GetAllAsync());
        }
        finally
        {
            if (Directory.Exists(companyRoot))
                Directory.Delete(companyRoot, true);
            // The parent folder is removed only when it is empty, so entries that belong to
            // anything else are kept.
            var parent = Path.GetDirectoryName(companyRoot)!;
            if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                Directory.Delete(parent);
        }
    }

    /// <summary>A company with its configuration and credential, and two received CFDI of March 2025 with metadata and XML files.</summary>
    private static async Task<long> SeedAsync(TestDatabase db)
    {
        var empresaId = db.CreateCompany(Rfc);
        var xmlDirectory = Directory.CreateDirectory(db.PathFor("Empresa", "Xml")).FullName;
        // The configured XML directory is the real folder where the seed writes its files; the
        // other paths only sit under the test folder.
        await new ConfiguracionSistemaRepository(db.Factory).CreateAsync(new ConfiguracionSistema { EmpresaFiscalId = empresaId, RutaXml = xmlDirectory, RutaZip = db.PathFor("Empresa", "Zip"), RutaExcel = db.PathFor("Empresa", "Excel"), RutaLogs = db.PathFor("Empresa", "Logs"), EjercicioActivo = 2025, MesActivo = 3, CreatedAt = DateTime.Now, CreatedBy = "test" });
        // The credential is active, validated and has a non-empty PasswordKey, so the import test
        // can see both values being reset.
        await new CredencialSatRepository(db.Factory).CreateAsync(new CredencialSat { EmpresaFiscalId = empresaId, RfcAcceso = Rfc, RutaCer = "fiel.cer", RutaKey = "fiel.key", PasswordKey = "protegida", ValidadoLocalmente = true, Activa = true, CreatedAt = DateTime.Now, CreatedBy = "test" });
        for (var i = 1; i <= 2; i++)
        {
            // With i at 1 and 2, the UUIDs end in 1 and 2, the dates are 5 and 10 March, and the
            // totals are 1060 and 2120.
            var uuid = $"7B1C2D3E-0000-4000-8000-00000000000{i}";
            var fecha = new DateTime(2025, 3, 5 * i, 10, 0, 0);
            var rutaXml = Path.Combine(xmlDirectory, uuid + ".xml");
            File.WriteAllText(rutaXml, TestCfdi.Cfdi(uuid, "EMI010101AB1", Rfc, fecha, 1000m * i));
            var metadataId = await new CfdiMetadataRepository(db.Factory).CreateAsync(new CfdiMetadata { EmpresaFiscalId = empresaId, UUID = uuid, TipoConsulta = CfdiSourceType.Recibido, RFCEmisor = "EMI010101AB1", RFCReceptor = Rfc, FechaEmision = fecha, Total = 1060m * i, EstatusComprobante = "Vigente", Ejercicio = 2025, Mes = 3, OrigenDescarga = DownloadOriginType.Mock, FechaImportacion = DateTime.Now, CreatedAt = DateTime.Now, CreatedBy = "test" });
            // Each XML row is linked to the metadata row just created and marked as processed and
            // valid.
            await new CfdiXmlRepository(db.Factory).CreateAsync(new CfdiXml { EmpresaFiscalId = empresaId, CfdiMetadataId = metadataId, UUID = uuid, RutaXml = rutaXml, FechaEmision = fecha, Subtotal = 1000m * i, Total = 1060m * i, TipoCambio = 1m, TipoComprobante = "I", EstadoCfdi = "Vigente", XmlValido = true, Procesado = true, CreatedAt = DateTime.Now, CreatedBy = "test" });
        }

        return empresaId;
    }
}
