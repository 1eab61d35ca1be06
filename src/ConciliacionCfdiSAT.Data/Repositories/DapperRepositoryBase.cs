/*
 * Base for the repositories: keeps the connection factory and hands each call a newly created,
 * opened connection.
 */
using ConciliacionCfdiSAT.Data.Abstractions;
using System.Data;

namespace ConciliacionCfdiSAT.Data.Repositories;

public abstract class DapperRepositoryBase
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    protected DapperRepositoryBase(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Opens only when the connection is not already open. The caller owns the result and disposes
    /// it, as every repository does with using.
    /// </summary>
    protected async Task<IDbConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = _dbConnectionFactory.CreateConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        return connection;
    }
}
