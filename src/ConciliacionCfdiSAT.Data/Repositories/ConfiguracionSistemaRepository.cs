/*
 * Stores each company's configuration: folder paths, active fiscal year and month, and SAT
 * environment. A new row is inserted with CreateAsync, and the row is then changed in place by Id
 * with UpdateAsync. Each method opens and disposes its own connection.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class ConfiguracionSistemaRepository : DapperRepositoryBase, IConfiguracionSistemaRepository
{
    public ConfiguracionSistemaRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Returns the id from last_insert_rowid() without setting it on entity. Nothing here prevents
    /// a second row for the same EmpresaFiscalId.
    /// </summary>
    public async Task<long> CreateAsync(ConfiguracionSistema entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"INSERT INTO ConfiguracionSistema (EmpresaFiscalId, RutaXml, RutaZip, RutaExcel, RutaLogs, EjercicioActivo, MesActivo, AmbienteSat, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @RutaXml, @RutaZip, @RutaExcel, @RutaLogs, @EjercicioActivo, @MesActivo, @AmbienteSat, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// EmpresaFiscalId and the Created columns are not updated; a missing Id changes nothing and
    /// raises no error.
    /// </summary>
    public async Task UpdateAsync(ConfiguracionSistema entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"UPDATE ConfiguracionSistema
SET RutaXml = @RutaXml,
    RutaZip = @RutaZip,
    RutaExcel = @RutaExcel,
    RutaLogs = @RutaLogs,
    EjercicioActivo = @EjercicioActivo,
    MesActivo = @MesActivo,
    AmbienteSat = @AmbienteSat,
    UpdatedAt = @UpdatedAt,
    UpdatedBy = @UpdatedBy
WHERE Id = @Id;";
        await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// If a company has more than one configuration row, the highest Id wins. Returns null when the
    /// company has none.
    /// </summary>
    public async Task<ConfiguracionSistema?> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = "SELECT * FROM ConfiguracionSistema WHERE EmpresaFiscalId = @EmpresaFiscalId ORDER BY Id DESC LIMIT 1;";
        return await connection.QuerySingleOrDefaultAsync<ConfiguracionSistema>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId }, cancellationToken: cancellationToken));
    }
}
