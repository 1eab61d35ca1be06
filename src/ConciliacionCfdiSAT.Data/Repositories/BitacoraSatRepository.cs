/*
 * Inserts one SAT log row, tied to a download request through SolicitudDescargaId, into
 * BitacoraSat and returns its generated key, with a connection opened and disposed per call.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class BitacoraSatRepository(IDbConnectionFactory dbConnectionFactory) : DapperRepositoryBase(dbConnectionFactory), IBitacoraSatRepository
{
    public async Task<long> CreateAsync(BitacoraSat entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = """
            INSERT INTO BitacoraSat (SolicitudDescargaId, Modulo, Proceso, Resultado, Mensaje, FechaInicio, FechaFin, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            VALUES (@SolicitudDescargaId, @Modulo, @Proceso, @Resultado, @Mensaje, @FechaInicio, @FechaFin, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
            SELECT last_insert_rowid();
            """;

        // Dapper binds each @name to the entity property of that name; the trailing
        // last_insert_rowid() on the same connection supplies the returned key.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }
}
