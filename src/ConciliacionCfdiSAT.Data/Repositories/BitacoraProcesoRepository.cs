/*
 * Writes process log rows to BitacoraProcesos and reads back the most recent ones with Dapper.
 * Each method opens its own connection from the base class and disposes it on return, so calls
 * share no state.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class BitacoraProcesoRepository(IDbConnectionFactory dbConnectionFactory) : DapperRepositoryBase(dbConnectionFactory), IBitacoraProcesoRepository
{
    public async Task<long> CreateAsync(BitacoraProceso entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = """
            INSERT INTO BitacoraProcesos (Modulo, Proceso, Resultado, Mensaje, FechaInicio, FechaFin, UsuarioLocal, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            VALUES (@Modulo, @Proceso, @Resultado, @Mensaje, @FechaInicio, @FechaFin, @UsuarioLocal, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
            SELECT last_insert_rowid();
            """;

        // The INSERT and the SELECT run as one command on the same connection, so SQLite's
        // last_insert_rowid() yields the key just created and ExecuteScalarAsync returns it.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    public async Task<IReadOnlyCollection<BitacoraProceso>> GetLatestAsync(int top, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // Sorted by FechaInicio, newest first; top caps the count, so top = 20 gives at most 20
        // rows.
        const string sql = "SELECT * FROM BitacoraProcesos ORDER BY FechaInicio DESC LIMIT @Top;";
        return (await connection.QueryAsync<BitacoraProceso>(new CommandDefinition(sql, new { Top = top }, cancellationToken: cancellationToken))).ToArray();
    }
}
