/*
 * xUnit tests of the configuration, SAT credential, incidence-type seeding and licence services,
 * each on its own TestDatabase that Dispose releases. The configuration test chains saves and
 * activations, checking that one company stays active and that saving a known RFC again updates
 * that company. The licence tests point a LicenseManagementService at a loopback port. On that
 * port either the LicenseServer stub runs, refusing every call, or nothing listens. The tests read
 * or write the licencia.json cache file that the service is given.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Services;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Dtos;
using Xunit;

namespace ConciliacionCfdiSAT.Tests;

public sealed class ConfigurationAndLicenseTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task SaveAndActivateCompanies_KeepsOneActiveAndUpdatesSameRfc()
    {
        var service = new ConfigurationService(new EmpresaFiscalRepository(_db.Factory), new ConfiguracionSistemaRepository(_db.Factory));

        var first = await service.SaveAsync(Company(0, "AAA010101AAA", "Primera"), Config("/datos/a"), "tester");
        var current = await service.GetCurrentAsync();
        Assert.Equal(first.EmpresaFiscalId, current.EmpresaFiscalId);
        // Config("/datos/a") appends /xml to the root; the year 2025 and the Mock environment also
        // come from Config.
        Assert.Equal("/datos/a/xml", current.RutaXml);
        Assert.Equal(2025, current.EjercicioActivo);
        Assert.Equal("Mock", current.AmbienteSat);

        // A different RFC creates a second company, and the current configuration moves to it.
        var second = await service.SaveAsync(Company(0, "BBB010101BBB", "Segunda"), Config("/datos/b"), "tester");
        Assert.NotEqual(first.EmpresaFiscalId, second.EmpresaFiscalId);
        Assert.Equal(second.EmpresaFiscalId, (await service.GetCurrentAsync()).EmpresaFiscalId);

        await service.ActivateCompanyAsync(first.EmpresaFiscalId, "tester");
        Assert.Equal(first.EmpresaFiscalId, (await service.GetCurrentAsync()).EmpresaFiscalId);
        Assert.Single(await service.GetCompaniesAsync(), item => item.Activa);

        await service.ActivateCompanyAsync(second.EmpresaFiscalId, "tester");
        // The first company's RFC in lower case with spaces, saved while the second company is
        // active. The asserts expect the service to trim and upper-case it, reuse the first
        // company's ids, store the new path and name, and make that company the only active one.
        var again = await service.SaveAsync(Company(0, " aaa010101aaa ", "Primera Renombrada"), Config("/datos/a2"), "tester");
        Assert.Equal(first.EmpresaFiscalId, again.EmpresaFiscalId);
        Assert.Equal(first.Id, again.Id);
        Assert.Equal("/datos/a2/xml", (await service.GetByEmpresaFiscalIdAsync(first.EmpresaFiscalId)).RutaXml);
        var companies = await service.GetCompaniesAsync();
        Assert.Equal(2, companies.Count);
        var active = Assert.Single(companies, item => item.Activa);
        Assert.Equal(("AAA010101AAA", "Primera Renombrada"), (active.Rfc, active.RazonSocial));
    }

    [Fact]
    public async Task SaveCredential_ReadsActiveBackAndUpdatesIt()
    {
        var empresaId = _db.CreateCompany();
        var service = new CredentialSatService(new CredencialSatRepository(_db.Factory));

        var saved = await service.SaveAsync(new CredencialSatDto
        {
            EmpresaFiscalId = empresaId,
            RfcAcceso = "aaa010101aaa",
            RutaCer = "/efirma/a.cer",
            RutaKey = "/efirma/a.key",
            VigenciaHasta = new DateTime(2029, 1, 31),
            ValidadoLocalmente = true,
            Activa = true
        }, "cHJvdGVnaWRv", "tester");
        // The second save leaves out VigenciaHasta, ValidadoLocalmente and Activa and gives the
        // RFC in upper case. The asserts expect the same row to be updated with the new paths and
        // to stay active.
        var resaved = await service.SaveAsync(new CredencialSatDto { EmpresaFiscalId = empresaId, RfcAcceso = "AAA010101AAA", RutaCer = "/efirma/b.cer", RutaKey = "/efirma/b.key" }, "b3Rybw==", "tester");

        var active = await service.GetActiveAsync(empresaId);
        Assert.Equal(saved.Id, resaved.Id);
        Assert.Equal(("AAA010101AAA", "/efirma/b.cer", "/efirma/b.key", true), (active.RfcAcceso, active.RutaCer, active.RutaKey, active.Activa));
        // A company id that has no credential reads back as null.
        Assert.Null(await service.GetActiveAsync(empresaId + 1));
    }

    [Fact]
    public async Task SeedIncidenceTypes_IsIdempotent()
    {
        var repository = new TipoIncidenciaRepository(_db.Factory);
        var service = new CatalogSeedService(repository);

        // Run twice so that a second run must add no duplicates: the sorted active keys must be
        // exactly the six constants.
        await service.EnsureDefaultIncidenceTypesAsync("tester");
        await service.EnsureDefaultIncidenceTypesAsync("tester");

        var claves = (await repository.GetActiveAsync()).Select(item => item.Clave).OrderBy(item => item).ToArray();
        Assert.Equal(new[] { CatalogSeedService.Cancelado, CatalogSeedService.DiferenciaImporte, CatalogSeedService.Duplicado,
            CatalogSeedService.SinMetadata, CatalogSeedService.SinXml, CatalogSeedService.XmlInvalido }.Order(), claves);
    }

    [Fact]
    public async Task License_RefusedByServer_KeepsAccessClosed()
    {
        var port = FreePort();
        using var server = LicenseServer.Start(port);
        // The asserted texts are the ones the stub returns per path. ActivateAsync gets the
        // /activate text, the trial (activar-prueba.php, neither activate nor validate) gets the
        // trial text, and EvaluateAsync gets the /validate text.
        var service = License(port, enabled: false);

        var activation = await service.ActivateAsync("ABCD-1234");
        var trial = await service.ActivateTrialAsync(new TrialActivationRequestDto { FullName = "Ana", CompanyName = "Primera", Email = "ana@example.com", AcceptedPrivacy = true });
        var evaluation = await service.EvaluateAsync();

        Assert.False(activation.IsOperationalAccessAllowed);
        Assert.Contains("clave no corresponde", activation.Message);
        Assert.False(trial.IsSuccess);
        Assert.Contains("Prueba rechazada", trial.Message);
        Assert.False(evaluation.IsOperationalAccessAllowed);
        Assert.Contains("no tiene una licencia vigente", evaluation.Message);
        Assert.False((await service.GetCachedStatusAsync()).IsOperationalAccessAllowed);
    }

    [Fact]
    public async Task License_NoServer_NoAccessAndCachedStatusIsLastEvaluation()
    {
        // Nothing in this test listens on the port, so each licence call fails to connect.
        var service = License(FreePort());

        var evaluation = await service.EvaluateAsync();
        var cached = await service.GetCachedStatusAsync();

        Assert.False(evaluation.IsOperationalAccessAllowed);
        Assert.Contains("No fue posible validar la licencia", evaluation.Message);
        // The cached status must equal the failed evaluation just made.
        Assert.Equal((evaluation.Status, evaluation.Message, false), (cached.Status, cached.Message, cached.IsOperationalAccessAllowed));
    }

    [Fact]
    public async Task License_NoServer_CachedPositiveAnswerOnlyInsideGrace()
    {
        var service = License(FreePort());
        // The hash is taken from the service before any cache file exists, so the first two
        // written caches belong to this machine.
        var machineHash = (await service.GetCachedStatusAsync()).MachineHash;

        // With OfflineGraceDaysFallback 7, a validation 2 days old falls inside the grace period.
        // One 8 days old falls outside, and a cache for another machine hash is refused even if
        // validated now.
        WriteCache(new LicenseStatusDto { Status = "ACTIVE", LicenseKey = "K", MachineHash = machineHash, IsActivated = true, IsOperationalAccessAllowed = true, LastValidatedAt = DateTime.Now.AddDays(-2) });
        var inside = await service.EvaluateAsync();
        WriteCache(new LicenseStatusDto { Status = "ACTIVE", LicenseKey = "K", MachineHash = machineHash, IsActivated = true, IsOperationalAccessAllowed = true, LastValidatedAt = DateTime.Now.AddDays(-8) });
        var outside = await service.EvaluateAsync();
        WriteCache(new LicenseStatusDto { Status = "ACTIVE", LicenseKey = "K", MachineHash = "OTRO", IsActivated = true, IsOperationalAccessAllowed = true, LastValidatedAt = DateTime.Now });
        var otherMachine = await service.EvaluateAsync();

        Assert.True(inside.IsOperationalAccessAllowed && inside.IsWithinGracePeriod);
        Assert.Equal("K", inside.LicenseKey);
        Assert.False(outside.IsOperationalAccessAllowed);
        Assert.False(otherMachine.IsOperationalAccessAllowed);
    }

    /// <summary>
    /// Both licence URLs use the same port. The cache file lives in the test database folder, which
    /// is where WriteCache writes.
    /// </summary>
    private LicenseManagementService License(int port, bool enabled = true) => new(new LicenseOptions
    {
        Enabled = enabled,
        ProductCode = "PRIDALIXAX",
        ApiBaseUrl = $"http://127.0.0.1:{port}/api/v1",
        TrialActivationUrl = $"http://127.0.0.1:{port}/api/activar-prueba.php",
        OfflineGraceDaysFallback = 7,
        TimeoutSeconds = 5
    }, _db.PathFor("licencia.json"));

    /// <summary>
    /// Web defaults write camel-case property names.
    /// </summary>
    private void WriteCache(LicenseStatusDto status) =>
        File.WriteAllText(_db.PathFor("licencia.json"), JsonSerializer.Serialize(status, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    /// <summary>
    /// Port 0 lets the system choose a free port. The listener is stopped at once, so the port is
    /// only known to have been free at that moment.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Tests pass id 0 for a new company; NombreCorto repeats the business name.
    /// </summary>
    private static EmpresaFiscalDto Company(long id, string rfc, string razonSocial) =>
        new() { Id = id, Rfc = rfc, RazonSocial = razonSocial, NombreCorto = razonSocial, Activa = true };

    private static ConfiguracionSistemaDto Config(string root) => new()
    {
        RutaXml = $"{root}/xml",
        RutaZip = $"{root}/zip",
        RutaExcel = $"{root}/excel",
        RutaLogs = $"{root}/logs",
        EjercicioActivo = 2025,
        MesActivo = 6,
        AmbienteSat = "Mock"
    };
}
