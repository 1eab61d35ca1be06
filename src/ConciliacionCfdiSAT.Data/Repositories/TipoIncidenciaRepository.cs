/*
 * Stores and reads incident type rows in TiposIncidencia through Dapper. Each method opens and
 * disposes its own connection through the base class.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories
{
    public sealed class TipoIncidenciaRepository : DapperRepositoryBase, ITipoIncidenciaRepository
    {
        public TipoIncidenciaRepository(IDbConnectionFactory dbConnectionFactory)
            : base(dbConnectionFactory)
        {
        }

        /// <summary>
        /// Entity properties bind to the parameters by name. The new Id comes from
        /// last_insert_rowid(), which runs in the same command and on the same connection as the
        /// insert.
        /// </summary>
        public async Task<long> CreateAsync(TipoIncidencia entity, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            const string sql = @"INSERT INTO TiposIncidencia (Clave, Nombre, Descripcion, Activo, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@Clave, @Nombre, @Descripcion, @Activo, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";

            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        public async Task<IReadOnlyCollection<TipoIncidencia>> GetActiveAsync(CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            // Only rows with Activo = 1 are returned, sorted by Nombre; an empty table gives an
            // empty array.
            const string sql = "SELECT * FROM TiposIncidencia WHERE Activo = 1 ORDER BY Nombre;";
            var items = await connection.QueryAsync<TipoIncidencia>(new CommandDefinition(sql, cancellationToken: cancellationToken));
            return items.ToArray();
        }

        public async Task<TipoIncidencia?> GetByClaveAsync(string clave, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            // LIMIT 1 keeps QuerySingleOrDefaultAsync from failing if several rows share a Clave;
            // in that case the row returned is whichever the database yields first. Null means no
            // match.
            const string sql = "SELECT * FROM TiposIncidencia WHERE Clave = @Clave LIMIT 1;";
            return await connection.QuerySingleOrDefaultAsync<TipoIncidencia>(new CommandDefinition(sql, new { Clave = clave }, cancellationToken: cancellationToken));
        }
    }
}
