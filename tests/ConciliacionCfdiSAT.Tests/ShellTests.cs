/*
 * Tests the application as it starts. ShellBootstrapper builds the shell from an appsettings.json
 * written to a temporary folder, with the Mock SAT environment and a licence server on a local
 * port. Each test finds modules by their navigation title, sets view-model properties, runs
 * commands and polls for results with WaitUntilAsync. Some tests then read the SQLite file
 * directly to check what was or was not stored.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Modules;
using ConciliacionCfdiSAT.ViewModels.Navigation;
using ConciliacionCfdiSAT.ViewModels.Startup;
using Dapper;

namespace ConciliacionCfdiSAT.Tests;

/// <summary>The program as it starts: ShellBootstrapper.Build on a temporary appsettings.json, Mock SAT, licence stand-in.</summary>
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// Only its temporary paths and cleanup are used here. The application's own SQLite file is
    /// configured inside this folder.
    /// </summary>
    private readonly TestDatabase _folder = new();
    private readonly IDisposable _licenseServer;
    private readonly string _configurationPath;

    public ShellTests()
    {
        // Binding port 0 gets a free loopback port from the system. The listener is stopped at
        // once so the licence server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The shell's licence check below ends rejected when it runs against this server.
        _licenseServer = LicenseServer.Start(port);
        _configurationPath = _folder.PathFor("config", "appsettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_configurationPath)!);
        // The configuration points the database, storage folders and licence URLs at the temporary
        // folder and local port, and selects the Mock SAT environment.
        File.WriteAllText(_configurationPath, JsonSerializer.Serialize(new
        {
            Database = new { ProviderName = "Microsoft.Data.Sqlite", ConnectionString = $"Data Source={_folder.PathFor("config", "app.db")};Foreign Keys=True" },
            Storage = new { XmlDirectory = _folder.PathFor("xml"), ZipDirectory = _folder.PathFor("zip"), ExcelDirectory = _folder.PathFor("excel"), LogsDirectory = _folder.PathFor("logs") },
            Sat = new { Environment = "Mock" },
            License = new { ProductCode = "PRIDALIXAX", ApiBaseUrl = $"http://127.0.0.1:{port}/api/v1", TrialActivationUrl = $"http://127.0.0.1:{port}/api/activar-prueba.php", TimeoutSeconds = 5, OfflineGraceDaysFallback = 7 }
        }));
    }

    [Fact]
    public void Build_StartsWithFoldersNavigationAndLicenceClosed()
    {
        // Build creates the storage folders and the database file named in the configuration.
        var shell = new ShellBootstrapper().Build(_configurationPath);

        Assert.True(Directory.Exists(_folder.PathFor("xml")) && File.Exists(_folder.PathFor("config", "app.db")));
        // After Build, the configuration file still holds its License section.
        Assert.Contains("\"License\"", File.ReadAllText(_configurationPath));
        Assert.Contains(shell.NavigationItems, item => item.Title == "Declaraciones" && item.Module is DeclarationsModuleViewModel);
        // The first navigation item is selected at start, and the current module is the dashboard
        // workspace.
        Assert.Same(shell.NavigationItems[0], shell.SelectedNavigationItem);
        Assert.IsType<DashboardWorkspaceViewModel>(shell.CurrentModule);
        // With the licence rejected, operations are not allowed and the message says so.
        Assert.False(shell.IsOperationalLicenseAllowed);
        Assert.Contains("rechazada", shell.LicenseMessage);
    }

    [Fact]
    public async Task ConfigurationSave_MakesTheCompanyActiveAndTheDashboardShowsIt()
    {
        var shell = new ShellBootstrapper().Build(_configurationPath);
        // Saving a company makes it the active one.
        var configuration = await SaveCompanyAsync(shell);

        Assert.Contains("guardada", configuration.FeedbackMessage);
        var dashboard = Module<DashboardWorkspaceViewModel>(shell, "Dashboard").SummaryModule;
        // The dashboard updates asynchronously, so the test waits for the RFC before reading the
        // other fields.
        await WaitUntilAsync(() => dashboard.Rfc == "XAXX010101ABC");
        Assert.Equal("Comercializadora de Prueba SA de CV", dashboard.EmpresaActiva);
        Assert.Contains("XAXX010101ABC", shell.CompanySummary);

        // Deselecting one month of the whole year keeps the other eleven.
        dashboard.AvailableMonths.Single(month => month.Value == 0).IsSelected = true;
        dashboard.AvailableMonths.Single(month => month.Value == 3).IsSelected = false;
        // The whole-year entry (value 0) is excluded from the count; months 1 to 12 without March
        // leave 11.
        Assert.Equal(11, dashboard.AvailableMonths.Count(month => month.Value != 0 && month.IsSelected));
    }

    [Fact]
    public async Task GatedJobs_StopAtTheLicenceWithoutCallingServices()
    {
        var shell = new ShellBootstrapper().Build(_configurationPath);
        var configuration = await SaveCompanyAsync(shell);
        // The first tab of the CFDI workspace holds the operations module.
        var cfdi = (CfdiOperationsModuleViewModel)Module<CfdiWorkspaceViewModel>(shell, "CFDI").Tabs[0].ContentViewModel;

        // A download and an export are both attempted while the licence is rejected.
        cfdi.ExecuteDownloadCommand.Execute(null);
        await configuration.ExportDataAsync(_folder.PathFor("export.zip"));

        Assert.Equal("Licencia requerida", cfdi.StatusLabel);
        Assert.Contains("La licencia no permite ejecutar el flujo CFDI", cfdi.FeedbackMessage);
        Assert.Contains("no permite exportar", configuration.FeedbackMessage);
        // The export writes no file.
        Assert.False(File.Exists(_folder.PathFor("export.zip")));
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_folder.PathFor("config", "app.db")}");
        // The metadata, download-request and SAT-log tables together hold no rows, so no service
        // work was done.
        Assert.Equal(0, connection.ExecuteScalar<int>("SELECT (SELECT COUNT(*) FROM CfdiMetadata) + (SELECT COUNT(*) FROM SolicitudesDescarga) + (SELECT COUNT(*) FROM BitacoraSat)"));
    }

    [Fact]
    public async Task DeclarationsReportsAndBitacora_WorkThroughTheirModules()
    {
        var shell = new ShellBootstrapper().Build(_configurationPath);
        // Keeps the id of the saved company so rows can be inserted for it directly.
        var empresaId = (await SaveCompanyAsync(shell)).SelectedEmpresa!.Id;

        var declarations = Module<DeclarationsModuleViewModel>(shell, "Declaraciones");
        declarations.FolioDeclaracion = "DEC-2025-03";
        declarations.IsrPagar = 1500m;
        declarations.SaveCommand.Execute(null);
        // The save command runs asynchronously; the test waits for the list to show the new
        // declaration.
        await WaitUntilAsync(() => declarations.Declarations.Count == 1);
        Assert.Equal("DEC-2025-03", declarations.Declarations[0].FolioDeclaracion);

        // A second factory on the same database file inserts a March 2025 CFDI emitted by the
        // saved company, bypassing the UI.
        var factory = new Data.Connections.DbConnectionFactory(new Application.Configuration.DatabaseOptions
        {
            ProviderName = "Microsoft.Data.Sqlite",
            ConnectionString = $"Data Source={_folder.PathFor("config", "app.db")};Foreign Keys=True"
        });
        await new CfdiMetadataRepository(factory).CreateManyAsync([new CfdiMetadata
        {
            EmpresaFiscalId = empresaId, UUID = Guid.NewGuid().ToString().ToUpperInvariant(), TipoConsulta = CfdiSourceType.Emitido,
            RFCEmisor = "XAXX010101ABC", RFCReceptor = "BBB010101BBB", FechaEmision = new DateTime(2025, 3, 5), Total = 1160m,
            EstatusComprobante = "Vigente", Ejercicio = 2025, Mes = 3, OrigenDescarga = DownloadOriginType.Manual,
            FechaImportacion = DateTime.Now, CreatedAt = DateTime.Now, CreatedBy = "test"
        }]);
        var reports = Module<ReportsModuleViewModel>(shell, "Reportes y Excel");
        reports.Ejercicio = 2025;
        reports.Mes = 3;
        reports.LoadReportCommand.Execute(null);
        // The report for 2025/3 loads the single inserted row with its total.
        await WaitUntilAsync(() => reports.Rows.Count == 1);
        Assert.Equal(1160m, reports.Rows[0].Total);
        // Exporting after choosing another period exports that period, not the report loaded before.
        reports.Mes = 4;
        // Export runs with month 4 selected, and the test waits until a file path is set.
        reports.ExportExcelCommand.Execute(null);
        await WaitUntilAsync(() => reports.LastFilePath.Length > 0);
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_folder.PathFor("config", "app.db")}"))
            Assert.Contains("\"Registros\":0", connection.ExecuteScalar<string>("SELECT ParametrosJson FROM ExportacionesExcel"));

        var bitacora = Module<BitacoraModuleViewModel>(shell, "Bitacora");
        // The log view is refreshed and should show an entry from the declaration save.
        bitacora.RefreshCommand.Execute(null);
        await WaitUntilAsync(() => bitacora.Items.Count > 0);
        Assert.Contains(bitacora.Items, item => item.Mensaje.Contains("Declaraciones") || item.Mensaje.Contains("DEC-2025-03"));
    }

    /// <summary>
    /// Fills the configuration tab with a company, active period and folders, then saves it. It
    /// waits until a company is selected and the view model is no longer busy, and returns the
    /// tab's view model.
    /// </summary>
    private async Task<ConfigurationModuleViewModel> SaveCompanyAsync(ShellViewModel shell)
    {
        var configuration = (ConfigurationModuleViewModel)Module<ConfigurationWorkspaceViewModel>(shell, "Configuracion").Tabs[0].ContentViewModel;
        configuration.Rfc = "XAXX010101ABC";
        configuration.RazonSocial = "Comercializadora de Prueba SA de CV";
        configuration.NombreCorto = "Comercializadora";
        configuration.EjercicioActivo = 2025;
        configuration.MesActivo = 3;
        configuration.RutaXml = _folder.PathFor("empresa", "Xml");
        configuration.RutaZip = _folder.PathFor("empresa", "Zip");
        configuration.RutaExcel = _folder.PathFor("empresa", "Excel");
        configuration.RutaLogs = _folder.PathFor("empresa", "Logs");
        configuration.SaveCommand.Execute(null);
        await WaitUntilAsync(() => configuration.SelectedEmpresa is not null && !configuration.IsBusy);
        return configuration;
    }

    /// <summary>
    /// Finds a navigation item by its exact title. Single throws if the title is missing or
    /// repeated, and the module is cast to the requested type through object.
    /// </summary>
    private static T Module<T>(ShellViewModel shell, string title) => (T)(object)shell.NavigationItems.Single(item => item.Title == title).Module;

    /// <summary>
    /// Polls the condition up to 100 times, 50 ms apart (about 5 seconds), then asserts it. A
    /// condition that never holds fails the test instead of hanging.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // The licence server is stopped before the temporary folder is removed.
        _licenseServer.Dispose();
        _folder.Dispose();
    }
}
