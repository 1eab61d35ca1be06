/*
 * Builds a new, unopened connection on each call from the configured provider and connection
 * string. An empty provider or Microsoft.Data.Sqlite gives a SqliteConnection, and
 * Microsoft.Data.SqlClient gives a SqlConnection. Any other provider throws.
 */
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Data.Abstractions;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace ConciliacionCfdiSAT.Data.Connections
{
    public sealed class DbConnectionFactory : IDbConnectionFactory
    {
        private readonly DatabaseOptions _databaseOptions;

        public DbConnectionFactory(DatabaseOptions databaseOptions)
        {
            _databaseOptions = databaseOptions ?? throw new ArgumentNullException(nameof(databaseOptions));
        }

        public DbConnection CreateConnection()
        {
            // The connection string is checked on every call rather than in the constructor, so a
            // blank value only fails when a connection is requested.
            if (string.IsNullOrWhiteSpace(_databaseOptions.ConnectionString))
            {
                throw new InvalidOperationException("No se configuró la cadena de conexión a la base de datos.");
            }

            if (string.IsNullOrWhiteSpace(_databaseOptions.ProviderName) ||
                _databaseOptions.ProviderName.Equals("Microsoft.Data.Sqlite", StringComparison.OrdinalIgnoreCase))
            {
                // The caller owns the returned connection and must open and dispose it.
                return new SqliteConnection(_databaseOptions.ConnectionString);
            }

            if (_databaseOptions.ProviderName.Equals("Microsoft.Data.SqlClient", StringComparison.OrdinalIgnoreCase))
            {
                return new SqlConnection(_databaseOptions.ConnectionString);
            }

            throw new InvalidOperationException(
                $"El proveedor '{_databaseOptions.ProviderName}' no es compatible. Este sistema está preparado para SQLite local o SQL Server.");
        }
    }
}
