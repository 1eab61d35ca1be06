/*
 * Gives each test its own database file in a new temporary folder, initialised through
 * DatabaseInitializer and reached through a connection factory built from the same options.
 * Dispose removes the folder afterwards.
 */
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Data.Connections;
using ConciliacionCfdiSAT.Data.Repositories;
using ConciliacionCfdiSAT.Domain.Entities;
using Microsoft.Data.Sqlite;

namespace ConciliacionCfdiSAT.Tests;

/// <summary>A temporary folder with a SQLite database created the way the program creates it.</summary>
public sealed class TestDatabase : IDisposable
{
    public TestDatabase()
    {
        // A GUID in "N" form (no hyphens) keeps folders from separate instances, including tests
        // running in parallel, apart.
        Directory = Path.Combine(Path.GetTempPath(), "cfdisat-tests-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Directory);
        Options = new DatabaseOptions
        {
            ProviderName = "Microsoft.Data.Sqlite",
            ConnectionString = $"Data Source={Path.Combine(Directory, "ConciliacionCfdiSAT.db")};Foreign Keys=True"
        };
        // The schema is created before the factory exists, so every connection it opens sees the
        // tables.
        DatabaseInitializer.EnsureCreated(Options);
        Factory = new DbConnectionFactory(Options);
    }

    public string Directory { get; }
    public DatabaseOptions Options { get; }
    public DbConnectionFactory Factory { get; }

    public string PathFor(params string[] parts) => Path.Combine([Directory, .. parts]);

    /// <summary>Registers an active company and returns its id.</summary>
    public long CreateCompany(string rfc = "AAA010101AAA", string nombre = "Empresa de Prueba")
    {
        // The async repository call is blocked on, so tests can get the id without awaiting.
        return new EmpresaFiscalRepository(Factory).CreateAsync(new EmpresaFiscal
        {
            Rfc = rfc,
            RazonSocial = nombre,
            NombreCorto = nombre,
            Activa = true,
            CreatedAt = DateTime.Now,
            CreatedBy = "test"
        }).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before deleting. A failed delete with IOException is ignored.
        SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}
