/*
 * Creates and looks up local user rows in UsuariosLocales through Dapper. Each call opens and
 * disposes its own connection, and inserts return the new Id from last_insert_rowid().
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories
{
    public sealed class UsuarioLocalRepository : DapperRepositoryBase, IUsuarioLocalRepository
    {
        public UsuarioLocalRepository(IDbConnectionFactory dbConnectionFactory)
            : base(dbConnectionFactory)
        {
        }

        public async Task<long> CreateAsync(UsuarioLocal entity, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            const string sql = @"INSERT INTO UsuariosLocales (NombreUsuario, NombreCompleto, Activo, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@NombreUsuario, @NombreCompleto, @Activo, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";

            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        public async Task<UsuarioLocal?> GetByUserNameAsync(string userName, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            // Matches the user name exactly as given, with no trimming. LIMIT 1 keeps duplicate
            // names from raising an error, and null means no user has that name.
            const string sql = "SELECT * FROM UsuariosLocales WHERE NombreUsuario = @NombreUsuario LIMIT 1;";
            return await connection.QuerySingleOrDefaultAsync<UsuarioLocal>(new CommandDefinition(sql, new { NombreUsuario = userName }, cancellationToken: cancellationToken));
        }
    }
}
