/*
 * Writes and removes the line-item rows in CfdiPartes that belong to one stored CFDI XML through
 * CfdiXmlId. Each method opens its own connection from the base class and disposes it in a finally
 * block.
 */
using Dapper;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiParteRepository : DapperRepositoryBase, ICfdiParteRepository
{
    public CfdiParteRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Inserts one item and returns its new Id. last_insert_rowid() is read in the same command, so
    /// it sees this connection's insert.
    /// </summary>
    public async Task<long> CreateAsync(CfdiParte entity, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"INSERT INTO CfdiPartes (CfdiXmlId, ClaveProdServ, NoIdentificacion, Cantidad, Unidad, Descripcion, ValorUnitario, Importe)
VALUES (@CfdiXmlId, @ClaveProdServ, @NoIdentificacion, @Cantidad, @Unidad, @Descripcion, @ValorUnitario, @Importe);
SELECT last_insert_rowid();";

            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Removes all items of the given XML in one statement. An Id with no items deletes nothing and
    /// does not fail.
    /// </summary>
    public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"DELETE FROM CfdiPartes WHERE CfdiXmlId = @CfdiXmlId;";
            await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId }, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }
}
