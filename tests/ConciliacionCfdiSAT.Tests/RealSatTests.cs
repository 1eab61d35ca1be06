/*
 * Runs the real SAT authentication, metadata and XML download services against a local HTTP
 * server. SatServer serves the XML files written to a temporary folder. The constructor writes
 * five documents, picks a free port, starts the server, and points all eight service URLs (four
 * for CFDI, four for retentions) at it. Each test builds its company and an e.firma with a
 * self-signed certificate and an encrypted PKCS#8 key, then drives the services through the
 * repositories of one TestDatabase. Dispose stops the server before deleting the database.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Xunit;

namespace ConciliacionCfdiSAT.Tests;

public sealed class RealSatTests : IDisposable
{
    private const string Rfc = "AAA010101AAA";
    /// <summary>
    /// These two are the only emitted CFDI dated inside March 2025, so they are the UUIDs the range
    /// queries should return.
    /// </summary>
    private const string Emitido1 = "11111111-1111-1111-1111-111111111111";
    private const string Emitido2 = "22222222-2222-2222-2222-222222222222";
    private readonly TestDatabase _db = new();
    private readonly SatServiceOptions _options;
    private readonly IDisposable _server;

    public RealSatTests()
    {
        var folder = _db.PathFor("sat");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "e1.xml"), TestCfdi.Cfdi(Emitido1, Rfc, "BBB010101BBB", new DateTime(2025, 3, 5, 10, 0, 0), 1000m));
        File.WriteAllText(Path.Combine(folder, "e2.xml"), TestCfdi.Cfdi(Emitido2, Rfc, "CCC010101CCC", new DateTime(2025, 3, 31, 18, 0, 0), 500m));
        // e3 is dated 1 April, outside the March range; r1 is received rather than emitted and t1
        // is a retention, so none of them should be counted in the emitted CFDI queries.
        File.WriteAllText(Path.Combine(folder, "e3.xml"), TestCfdi.Cfdi("33333333-3333-3333-3333-333333333333", Rfc, "BBB010101BBB", new DateTime(2025, 4, 1, 9, 0, 0), 700m));
        File.WriteAllText(Path.Combine(folder, "r1.xml"), TestCfdi.Cfdi("44444444-4444-4444-4444-444444444444", "DDD010101DDD", Rfc, new DateTime(2025, 3, 10, 9, 0, 0), 300m));
        File.WriteAllText(Path.Combine(folder, "t1.xml"), TestCfdi.Retencion("55555555-5555-5555-5555-555555555555", Rfc, "BBB010101BBB", new DateTime(2025, 3, 12, 9, 0, 0), 1000m, 100m));

        // Port 0 makes the operating system choose a free port; the listener is stopped at once so
        // SatServer can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = SatServer.Start(port, folder);
        var url = $"http://127.0.0.1:{port}";
        // PollIntervalSeconds of 0 makes each of the three verification polls run without waiting.
        _options = new SatServiceOptions
        {
            Environment = "Real", PollAttempts = 3, PollIntervalSeconds = 0, RequestTimeoutSeconds = 30,
            AuthenticationUrl = url + "/Autenticacion/Autenticacion.svc", RequestUrl = url + "/SolicitaDescargaService.svc",
            VerifyUrl = url + "/VerificaSolicitudDescargaService.svc", DownloadUrl = url + "/DescargaMasivaService.svc",
            RetentionAuthenticationUrl = url + "/retenciones/Autenticacion/Autenticacion.svc", RetentionRequestUrl = url + "/retenciones/SolicitaDescargaService.svc",
            RetentionVerifyUrl = url + "/retenciones/VerificaSolicitudDescargaService.svc", RetentionDownloadUrl = url + "/retenciones/DescargaMasivaService.svc"
        };
    }

    public void Dispose()
    {
        _server.Dispose();
        _db.Dispose();
    }

    [Fact]
    public async Task DownloadMetadataAndXml_ThroughSatStandIn_StoresRecordsAndFiles()
    {
        var empresaId = _db.CreateCompany(Rfc);
        var (metadataDownloadService, xmlDownloadService, _, metadataRepository, xmlRepository) = await BuildServicesAsync(empresaId);
        var (desde, hasta) = (new DateTime(2025, 3, 1), new DateTime(2025, 3, 31));

        // Two emitted documents are expected, and both are new rows.
        var metadata = await metadataDownloadService.ExecuteAsync(new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Emitido, FechaInicial = desde, FechaFinal = hasta }, _db.PathFor("SatMetadata"), "tester");
        Assert.Equal((2, 2), (metadata.TotalReceived, metadata.TotalInserted));
        Assert.Equal([Emitido1, Emitido2], (await metadataRepository.GetByRangeAsync(empresaId, desde, hasta, CfdiSourceType.Emitido, null!)).Select(item => item.UUID).Order());

        // Retentions are excluded, and the expected result is one finished request with one
        // package and two registered XML files.
        var xml = await xmlDownloadService.ExecuteAsync(new XmlDownloadQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Emitido, FechaInicial = desde, FechaFinal = hasta, IncludeRetenciones = false }, _db.PathFor("zip"), _db.PathFor("xml"), "tester");
        Assert.Equal((SatRequestStatus.Finalizada, 1, 2), (xml.EstatusSolicitud, xml.TotalPaquetes, xml.TotalXmlRegistrados));
        Assert.Equal(2, Directory.GetFiles(_db.PathFor("xml"), "*.xml", SearchOption.AllDirectories).Length);
        var stored = await xmlRepository.GetByUuidAsync(Emitido1);
        // The stored XML is already processed and valid, so the download service runs the
        // XmlProcessingService it is given.
        Assert.Equal((true, true), (stored!.Procesado, stored.XmlValido));
    }

    [Fact]
    public async Task XmlDownloadedBeforeItsMetadata_IsProcessedAsPendingCfdi()
    {
        var empresaId = _db.CreateCompany(Rfc);
        var (metadataDownloadService, xmlDownloadService, xmlProcessingService, _, xmlRepository) = await BuildServicesAsync(empresaId);
        var (desde, hasta) = (new DateTime(2025, 3, 1), new DateTime(2025, 3, 31));

        // The XML is downloaded before any metadata exists for these UUIDs.
        var xml = await xmlDownloadService.ExecuteAsync(new XmlDownloadQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Emitido, FechaInicial = desde, FechaFinal = hasta, IncludeRetenciones = false }, _db.PathFor("zip"), _db.PathFor("xml"), "tester");
        await metadataDownloadService.ExecuteAsync(new MetadataQueryDto { EmpresaFiscalId = empresaId, RfcEmpresa = Rfc, TipoConsulta = CfdiSourceType.Emitido, FechaInicial = desde, FechaFinal = hasta }, _db.PathFor("SatMetadata"), "tester");
        // The explicit processing run is limited to CFDI documents and is expected to process both
        // files with no errors.
        var processing = await xmlProcessingService.ProcessPendingAsync("tester", null, default, CfdiDocumentType.Cfdi);

        Assert.Equal((2, 2, 0), (xml.TotalXmlRegistrados, processing.TotalProcesados, processing.TotalConError));
        var stored = await xmlRepository.GetByUuidAsync(Emitido1);
        // The stored row has a null CfdiMetadataId: metadata downloaded later does not get linked
        // to an XML row that already exists.
        Assert.Equal((null, true), (stored!.CfdiMetadataId, stored.Procesado));
    }

    [Fact]
    public async Task ValidateCredentials_ReportsWrongPasswordAndRefusedCertificate()
    {
        var credenciales = new CredencialSatRepository(_db.Factory);
        // The unprotect function returns the stored password unchanged, so the PasswordKey saved
        // with the credential is the password used to open the key.
        var service = new RealSatAuthenticationService(credenciales, password => password, _options);
        var valida = _db.CreateCompany(Rfc);
        await SaveEfirmaAsync(credenciales, valida, "clave", DateTime.Now.AddDays(-1), DateTime.Now.AddYears(1), "clave");
        var malaClave = _db.CreateCompany("BBB010101BBB");
        // The key is encrypted with "clave", but "otra" is saved as its password, so opening the
        // key must fail.
        await SaveEfirmaAsync(credenciales, malaClave, "clave", DateTime.Now.AddDays(-1), DateTime.Now.AddYears(1), "otra");
        var caduca = _db.CreateCompany("CCC010101CCC");
        // The certificate's validity period ended a year ago, so it should be refused as expired.
        await SaveEfirmaAsync(credenciales, caduca, "clave", DateTime.Now.AddYears(-2), DateTime.Now.AddYears(-1), "clave");

        Assert.True((await service.ValidateCredentialsAsync(valida)).IsAuthenticated);
        var wrongPassword = await service.ValidateCredentialsAsync(malaClave);
        Assert.False(wrongPassword.IsAuthenticated);
        Assert.Contains("contrasena", wrongPassword.Message);
        var expired = await service.ValidateCredentialsAsync(caduca);
        Assert.False(expired.IsAuthenticated);
        Assert.Contains("Certificado caduco", expired.Message);
    }

    /// <summary>The Real SAT services joined as ShellBootstrapper.Build joins them, for a company with a valid e.firma.</summary>
    private async Task<(MetadataDownloadService, XmlDownloadService, XmlProcessingService, CfdiMetadataRepository, CfdiXmlRepository)> BuildServicesAsync(long empresaId)
    {
        var factory = _db.Factory;
        var credenciales = new CredencialSatRepository(factory);
        await SaveEfirmaAsync(credenciales, empresaId, "clave", DateTime.Now.AddDays(-1), DateTime.Now.AddYears(1), "clave");
        Func<string, string> unprotect = password => password;
        var (metadataRepository, xmlRepository, bitacoraRepository) = (new CfdiMetadataRepository(factory), new CfdiXmlRepository(factory), new BitacoraSatRepository(factory));
        var xmlProcessingService = new XmlProcessingService(xmlRepository, new CfdiConceptoRepository(factory), new CfdiImpuestoRepository(factory), new CfdiRelacionadoRepository(factory),
            new CfdiComplementoRepository(factory), new CfdiParteRepository(factory), new ErrorSistemaRepository(factory), new ProcessLogService(new BitacoraProcesoRepository(factory)));
        return (new MetadataDownloadService(new RealSatMetadataService(credenciales, unprotect, _options), metadataRepository, bitacoraRepository),
            new XmlDownloadService(new RealSatXmlDownloadService(credenciales, unprotect, _options), metadataRepository,
                new SolicitudDescargaRepository(factory), new PaqueteDescargaRepository(factory), xmlRepository, bitacoraRepository, xmlProcessingService),
            xmlProcessingService, metadataRepository, xmlRepository);
    }

    /// <summary>An e.firma as SAT issues it: RFC in x500UniqueIdentifier, .cer in DER, .key as encrypted PKCS#8 DER.</summary>
    private async Task SaveEfirmaAsync(CredencialSatRepository repository, long empresaId, string keyPassword, DateTime desde, DateTime hasta, string savedPassword)
    {
        // The RFC comes from the company row, so the certificate and the credential match the
        // company being tested.
        var rfc = (await new EmpresaFiscalRepository(_db.Factory).GetByIdAsync(empresaId))!.Rfc;
        using var rsa = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName("EMPRESA " + rfc);
        subject.Add("2.5.4.45", $"{rfc} / XAXX010101000");
        // The self-signed certificate is valid only between desde and hasta, which is how the
        // expired case is built.
        using var certificate = new CertificateRequest(subject.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(desde, hasta);
        var (cer, key) = (_db.PathFor(rfc + ".cer"), _db.PathFor(rfc + ".key"));
        File.WriteAllBytes(cer, certificate.Export(X509ContentType.Cert));
        // The key is written as encrypted PKCS#8 with AES-256-CBC and SHA-256 over 2048
        // iterations, protected by keyPassword.
        File.WriteAllBytes(key, rsa.ExportEncryptedPkcs8PrivateKey(keyPassword, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
        // savedPassword, not keyPassword, is stored, so a mismatch between them produces the
        // wrong-password case.
        await repository.CreateAsync(new CredencialSat { EmpresaFiscalId = empresaId, RfcAcceso = rfc, RutaCer = cer, RutaKey = key, PasswordKey = savedPassword, Activa = true, CreatedAt = DateTime.Now, CreatedBy = "test" });
    }
}
