/*
 * Appends one error record to ErroresSistema through Dapper and returns the Id SQLite assigned to
 * it; no read, update or delete is offered.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class ErrorSistemaRepository : DapperRepositoryBase, IErrorSistemaRepository
{
    public ErrorSistemaRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// The entity is inserted as given and its Id property is not set, so callers that need the key
    /// use the return value.
    /// </summary>
    public async Task<long> CreateAsync(ErrorSistema entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO ErroresSistema (Modulo, Proceso, Mensaje, Detalle, StackTrace, FechaError, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            VALUES (@Modulo, @Proceso, @Mensaje, @Detalle, @StackTrace, @FechaError, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
            SELECT last_insert_rowid();
            """,
            entity,
            cancellationToken: cancellationToken));
    }
}
