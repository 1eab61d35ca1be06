/*
 * Writes and removes the related-CFDI references of one stored CFDI XML, each pairing a relation
 * type with a related UUID. Each method opens its own connection from the base class and disposes
 * it in a finally block.
 */
using Dapper;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiRelacionadoRepository : DapperRepositoryBase, ICfdiRelacionadoRepository
{
    public CfdiRelacionadoRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Returns the new row's Id, read with last_insert_rowid() in the same command and on the same
    /// connection as the insert.
    /// </summary>
    public async Task<long> CreateAsync(CfdiRelacionado entity, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"INSERT INTO CfdiRelacionados (CfdiXmlId, TipoRelacion, UuidRelacionado)
VALUES (@CfdiXmlId, @TipoRelacion, @UuidRelacionado);
SELECT last_insert_rowid();";

            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Deletes every reference of the XML at once. If there are none, it changes nothing.
    /// </summary>
    public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"DELETE FROM CfdiRelacionados WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId }, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }
}
