using ConciliacionCfdiSAT.Application.Configuration;
using Microsoft.Data.Sqlite;
using System.Reflection;
using System.Text;

namespace ConciliacionCfdiSAT.Data.Connections
{
    public static class DatabaseInitializer
    {
        private const string SqliteProvider = "Microsoft.Data.Sqlite";
        private const string SchemaResourceName = "ConciliacionCfdiSAT.Data.Scripts.001_Create_ConciliacionCfdiSATDB.sqlite.sql";

        public static void EnsureCreated(DatabaseOptions databaseOptions)
        {
            ArgumentNullException.ThrowIfNull(databaseOptions);

            // An empty provider name counts as SQLite, the same default DbConnectionFactory uses;
            // any other named provider returns without opening a connection.
            if (!string.IsNullOrWhiteSpace(databaseOptions.ProviderName) && !string.Equals(databaseOptions.ProviderName, SqliteProvider, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var connectionStringBuilder = new SqliteConnectionStringBuilder(databaseOptions.ConnectionString);

            if (string.IsNullOrWhiteSpace(connectionStringBuilder.DataSource))
            {
                throw new InvalidOperationException("La cadena de conexión SQLite no contiene Data Source.");
            }

            // For example "Data/app.db" yields "Data", which is created; a bare file name yields
            // an empty directory, so nothing is created and the file lands in the working
            // directory.
            var directoryPath = Path.GetDirectoryName(connectionStringBuilder.DataSource);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            using var connection = new SqliteConnection(connectionStringBuilder.ConnectionString);
            connection.Open();

            using (var pragmaCommand = connection.CreateCommand())
            {
                // SQLite keeps foreign key enforcement per connection, so this setting covers only
                // this connection while the script and column additions run.
                pragmaCommand.CommandText = "PRAGMA foreign_keys = ON;";
                pragmaCommand.ExecuteNonQuery();
            }

            // The name must match the script's embedded resource path in this assembly; otherwise
            // the stream is null and startup fails here.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResourceName)
                ?? throw new InvalidOperationException($"No se encontró el recurso embebido {SchemaResourceName}.");

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var script = reader.ReadToEnd();

            using var command = connection.CreateCommand();
            command.CommandText = script;
            // The whole script text goes in a single command, so every statement it contains runs
            // on this connection.
            command.ExecuteNonQuery();

            // SQLite requires a default when ALTER TABLE adds a NOT NULL column; existing rows
            // receive that default, for example 1 for TipoDocumento.
            EnsureColumnExists(connection, "CfdiMetadata", "TipoDocumento", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumnExists(connection, "SolicitudesDescarga", "IncluyeRetenciones", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumnExists(connection, "CredencialesSat", "TipoAcceso", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumnExists(connection, "CredencialesSat", "RfcAcceso", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(connection, "Conciliaciones", "TipoDocumento", "INTEGER NOT NULL DEFAULT 1");
        }

        private static void EnsureColumnExists(SqliteConnection connection, string tableName, string columnName, string columnDefinition)
        {
            using var pragmaCommand = connection.CreateCommand();
            pragmaCommand.CommandText = $"PRAGMA table_info('{tableName}');";

            using var reader = pragmaCommand.ExecuteReader();
            while (reader.Read())
            {
                var existingColumnName = reader["name"]?.ToString();
                if (string.Equals(existingColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            using var alterCommand = connection.CreateCommand();
            alterCommand.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
            alterCommand.ExecuteNonQuery();
        }
    }
}
