/*
 * Exports the SQLite data for companies, configuration, SAT credentials, CFDI metadata and CFDI
 * XML rows into a zip that holds a JSON entry and copies of the XML files, and merges such a
 * package back into a database. Import runs in one transaction. Companies are matched by RFC, and
 * each table's source ids are remapped to target ids through dictionaries that are built table by
 * table, so companies are mapped before any row that refers to them. InsertAsync and UpdateAsync
 * write only the columns the target table actually has. Each completed operation is recorded
 * through the process log.
 */
using System.IO.Compression;
using System.Text.Json;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Application.Support;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class DataTransferService : IDataTransferService
{
    private const string DataEntryName = "datos.json";
    /// <summary>
    /// Export reads the tables in this order and writes them under these names, and Import expects
    /// each of these names in the package.
    /// </summary>
    private static readonly string[] Tables = ["EmpresasFiscales", "ConfiguracionSistema", "CredencialesSat", "CfdiMetadata", "CfdiXml"];
    private readonly string _connectionString;
    private readonly IProcessLogService _processLogService;

    public DataTransferService(string connectionString, IProcessLogService processLogService)
    {
        _connectionString = connectionString;
        _processLogService = processLogService;
    }

    public async Task<DataTransferExportResultDto> ExportAsync(string packagePath, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var data = new Dictionary<string, List<IDictionary<string, object>>>();
        using (var connection = new SqliteConnection(_connectionString))
        {
            foreach (var table in Tables)
                data[table] = (await connection.QueryAsync($"SELECT * FROM {table} ORDER BY Id;")).Cast<IDictionary<string, object>>().ToList();
        }

        // The exported credentials carry an empty PasswordKey and a cleared validation flag.
        foreach (var credencial in data["CredencialesSat"])
        {
            credencial["PasswordKey"] = string.Empty;
            credencial["ValidadoLocalmente"] = 0L;
        }

        var files = 0;
        using (var zip = new ZipArchive(File.Create(packagePath), ZipArchiveMode.Create))
        {
            // A file is added only when the row's RutaXml exists on disk, and its entry is named
            // after the row's source Id, which is how Import finds it. Rows without a file are
            // still exported as data.
            foreach (var xml in data["CfdiXml"].Where(xml => File.Exists(xml["RutaXml"] as string)))
            {
                zip.CreateEntryFromFile((string)xml["RutaXml"], $"xml/{xml["Id"]}.xml");
                files++;
            }

            // The data entry is written after the XML entries; disposing the archive at the end of
            // this block finishes the zip.
            await using var entry = zip.CreateEntry(DataEntryName).Open();
            await JsonSerializer.SerializeAsync(entry, data, cancellationToken: cancellationToken);
        }

        var message = $"Empresas: {data["EmpresasFiscales"].Count}. Metadata: {data["CfdiMetadata"].Count}. XML: {data["CfdiXml"].Count}. Archivos: {files}. Paquete: {packagePath}";
        await _processLogService.RegisterAsync(SystemModuleType.Configuracion, "Exportacion de datos", ProcessResultType.Exitoso, message, startedAt, DateTime.Now, usuario, cancellationToken);
        // TotalArchivos counts only the files actually added, which can be fewer than the XML
        // rows.
        return new DataTransferExportResultDto { TotalEmpresas = data["EmpresasFiscales"].Count, TotalArchivos = files, PackagePath = packagePath, Message = message };
    }

    public async Task<DataTransferImportResultDto> ImportAsync(string packagePath, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var result = new DataTransferImportResultDto();
        using var zip = ZipFile.OpenRead(packagePath);
        Dictionary<string, List<Dictionary<string, object?>>> data;
        // A zip without the data entry is rejected before the database is touched.
        await using (var entry = (zip.GetEntry(DataEntryName) ?? throw new InvalidOperationException("El archivo no es un paquete de transferencia de datos.")).Open())
        {
            var json = await JsonSerializer.DeserializeAsync<Dictionary<string, List<Dictionary<string, JsonElement>>>>(entry, cancellationToken: cancellationToken);
            // Each JSON value is turned into a plain object by Value so that Dapper can bind it as
            // a parameter.
            data = json!.ToDictionary(table => table.Key, table => table.Value.Select(row => row.ToDictionary(column => column.Key, column => Value(column.Value))).ToList());
        }

        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var empresas = new Dictionary<long, (long Id, string Rfc)>();
        // Keeps at most one newly imported company active. If the database already has an active
        // company, new companies are inserted inactive. Otherwise the first active one in the
        // package stays active and later ones are deactivated: with A and B both active and none
        // in the database, A stays active and B is inserted inactive.
        var hasActive = await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM EmpresasFiscales WHERE Activa = 1;", transaction: transaction) > 0;
        foreach (var empresa in data["EmpresasFiscales"])
        {
            var sourceId = (long)empresa["Id"]!;
            // The whole row is passed as parameters, and Dapper binds @Rfc from it; the match
            // ignores case.
            var id = await connection.ExecuteScalarAsync<long?>("SELECT Id FROM EmpresasFiscales WHERE UPPER(Rfc) = UPPER(@Rfc) LIMIT 1;", empresa, transaction);
            if (id is null)
            {
                if (hasActive)
                    empresa["Activa"] = 0L;
                hasActive |= (long)empresa["Activa"]! == 1;
                id = await InsertAsync(connection, transaction, "EmpresasFiscales", empresa, usuario);
                result.EmpresasAgregadas++;
            }
            else
            {
                // A matched company keeps its existing row unchanged; only its id is used for the
                // rows that follow.
                result.EmpresasFusionadas++;
            }

            // Later loops index this map directly, so a child row that refers to a company missing
            // from the package throws, and the transaction is disposed without Commit.
            empresas[sourceId] = (id.Value, (string)empresa["Rfc"]!);
        }

        foreach (var configuracion in data["ConfiguracionSistema"])
        {
            var (empresaId, rfc) = empresas[(long)configuracion["EmpresaFiscalId"]!];
            // A company that already has configuration keeps it, and the imported configuration is
            // skipped.
            if (await connection.ExecuteScalarAsync<long?>("SELECT Id FROM ConfiguracionSistema WHERE EmpresaFiscalId = @empresaId LIMIT 1;", new { empresaId }, transaction) is not null)
                continue;

            // The imported configuration is pointed at the default directories for the RFC instead
            // of the paths stored in the package.
            var layout = CompanyDirectoryLayout.CreateDefault(rfc);
            configuracion["EmpresaFiscalId"] = empresaId;
            configuracion["RutaXml"] = layout.XmlDirectory;
            configuracion["RutaZip"] = layout.ZipDirectory;
            configuracion["RutaExcel"] = layout.ExcelDirectory;
            configuracion["RutaLogs"] = layout.LogsDirectory;
            await InsertAsync(connection, transaction, "ConfiguracionSistema", configuracion, usuario);
        }

        foreach (var credencial in data["CredencialesSat"])
        {
            var empresaId = empresas[(long)credencial["EmpresaFiscalId"]!].Id;
            // Credentials are inserted only for companies that have none; each inserted credential
            // counts as needing review.
            if (await connection.ExecuteScalarAsync<long?>("SELECT Id FROM CredencialesSat WHERE EmpresaFiscalId = @empresaId LIMIT 1;", new { empresaId }, transaction) is not null)
                continue;

            credencial["EmpresaFiscalId"] = empresaId;
            // The password and validation state are cleared again, so every imported credential
            // must be validated on this side.
            credencial["PasswordKey"] = string.Empty;
            credencial["ValidadoLocalmente"] = 0L;
            credencial["UltimaValidacion"] = null;
            await InsertAsync(connection, transaction, "CredencialesSat", credencial, usuario);
            result.CredencialesRequierenRevision++;
        }

        var metadataIds = new Dictionary<long, long>();
        foreach (var metadata in data["CfdiMetadata"])
        {
            var sourceId = (long)metadata["Id"]!;
            metadata["EmpresaFiscalId"] = empresas[(long)metadata["EmpresaFiscalId"]!].Id;
            // Matched on company, UUID ignoring case, and TipoConsulta; a match is updated from
            // the package instead of being duplicated.
            var id = await connection.ExecuteScalarAsync<long?>("SELECT Id FROM CfdiMetadata WHERE EmpresaFiscalId = @EmpresaFiscalId AND UPPER(UUID) = UPPER(@UUID) AND TipoConsulta = @TipoConsulta LIMIT 1;", metadata, transaction);
            if (id is null)
            {
                id = await InsertAsync(connection, transaction, "CfdiMetadata", metadata, usuario);
                result.MetadataInsertada++;
            }
            else
            {
                await UpdateAsync(connection, transaction, "CfdiMetadata", id.Value, metadata, usuario);
                result.MetadataActualizada++;
            }

            // Maps source metadata ids to target ids so that XML rows can be relinked below.
            metadataIds[sourceId] = id.Value;
        }

        var xmlDirectories = new Dictionary<long, string>();
        // Resolves each source company's XML folder from the target configuration, whether it
        // existed already or was inserted above, and falls back to the default layout when none is
        // set.
        foreach (var (sourceId, (empresaId, rfc)) in empresas)
        {
            var rutaXml = await connection.ExecuteScalarAsync<string?>("SELECT RutaXml FROM ConfiguracionSistema WHERE EmpresaFiscalId = @empresaId LIMIT 1;", new { empresaId }, transaction);
            xmlDirectories[sourceId] = string.IsNullOrWhiteSpace(rutaXml) ? CompanyDirectoryLayout.CreateDefault(rfc).XmlDirectory : rutaXml;
        }

        foreach (var xml in data["CfdiXml"])
        {
            var sourceEmpresaId = (long)xml["EmpresaFiscalId"]!;
            var file = zip.GetEntry($"xml/{xml["Id"]}.xml");
            if (file is not null)
            {
                // Only the file name of the stored path is kept. Backslashes are turned into
                // slashes so that a path such as C:\x\a.xml yields a.xml on any platform.
                var destination = Path.Combine(xmlDirectories[sourceEmpresaId], Path.GetFileName(((string)xml["RutaXml"]!).Replace('\\', '/')));
                // An existing file is not overwritten, but the row still points at it.
                if (!File.Exists(destination))
                {
                    Directory.CreateDirectory(xmlDirectories[sourceEmpresaId]);
                    file.ExtractToFile(destination);
                    result.ArchivosCopiados++;
                }

                xml["RutaXml"] = destination;
            }

            xml["EmpresaFiscalId"] = empresas[sourceEmpresaId].Id;
            // The metadata link is remapped; a link to an id that is not in the package becomes
            // null.
            xml["CfdiMetadataId"] = xml["CfdiMetadataId"] is long metadataId && metadataIds.TryGetValue(metadataId, out var targetMetadataId) ? targetMetadataId : null;
            // Imported XML are reset to unprocessed, whether they are inserted or update an
            // existing row.
            xml["Procesado"] = 0L;
            // XML rows are matched on company and UUID only, unlike metadata, which also compares
            // TipoConsulta.
            var id = await connection.ExecuteScalarAsync<long?>("SELECT Id FROM CfdiXml WHERE EmpresaFiscalId = @EmpresaFiscalId AND UPPER(UUID) = UPPER(@UUID) LIMIT 1;", xml, transaction);
            if (id is null)
            {
                await InsertAsync(connection, transaction, "CfdiXml", xml, usuario);
                result.XmlInsertados++;
            }
            else
            {
                await UpdateAsync(connection, transaction, "CfdiXml", id.Value, xml, usuario);
                result.XmlActualizados++;
            }
        }

        // Nothing written to the database persists unless every table above is merged without an
        // exception.
        transaction.Commit();
        result.Message = $"Empresas agregadas: {result.EmpresasAgregadas}. Empresas fusionadas: {result.EmpresasFusionadas}. Metadata insertada: {result.MetadataInsertada}. Metadata actualizada: {result.MetadataActualizada}. XML insertados: {result.XmlInsertados}. XML actualizados: {result.XmlActualizados}. Archivos copiados: {result.ArchivosCopiados}. Los XML importados quedan pendientes de procesamiento.";
        await _processLogService.RegisterAsync(SystemModuleType.Configuracion, "Importacion de datos", ProcessResultType.Exitoso, result.Message, startedAt, DateTime.Now, usuario, cancellationToken);
        return result;
    }

    /// <summary>
    /// Modifies the caller's dictionary. It removes Id so that SQLite assigns a new one, stamps the
    /// creation audit fields, drops keys that the table lacks, and returns the new row id from the
    /// same command.
    /// </summary>
    private static Task<long> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string table, Dictionary<string, object?> row, string usuario)
    {
        row.Remove("Id");
        row["CreatedAt"] = DateTime.Now;
        row["CreatedBy"] = usuario;
        row["UpdatedAt"] = null;
        row["UpdatedBy"] = null;
        var columns = row.Keys.Intersect(TableColumns(connection, transaction, table)).ToArray();
        var sql = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(column => "@" + column))}); SELECT last_insert_rowid();";
        return connection.ExecuteScalarAsync<long>(sql, row, transaction);
    }

    private static Task UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, string table, long id, Dictionary<string, object?> row, string usuario)
    {
        // Id, owner and creation audit columns are left out of SET. Columns are taken before Id
        // and the update stamps are added, so UpdatedAt and UpdatedBy are updated only when the
        // package row already had those keys, and they then take the values set below.
        var columns = row.Keys.Where(column => column is not ("Id" or "EmpresaFiscalId" or "CreatedAt" or "CreatedBy")).Intersect(TableColumns(connection, transaction, table)).ToArray();
        row["Id"] = id;
        row["UpdatedAt"] = DateTime.Now;
        row["UpdatedBy"] = usuario;
        return connection.ExecuteAsync($"UPDATE {table} SET {string.Join(", ", columns.Select(column => $"{column} = @{column}"))} WHERE Id = @Id;", row, transaction);
    }

    /// <summary>The table's own columns: only these are taken from a package's rows.</summary>
    private static IEnumerable<string> TableColumns(SqliteConnection connection, SqliteTransaction transaction, string table)
        => connection.Query<string>($"SELECT name FROM pragma_table_info('{table}');", transaction: transaction);

    /// <summary>
    /// Strings stay strings, integral numbers become long and other numbers double; every other
    /// kind, including booleans and JSON null, becomes null.
    /// </summary>
    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var number) ? (object)number : value.GetDouble(),
        _ => null
    };
}
