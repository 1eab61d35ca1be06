/*
 * Stores and reads CFDI metadata rows through Dapper, keeping one row per document for each
 * company and query type. Every method gets a connection from the base class's OpenConnectionAsync
 * and disposes it in a finally block, so no connection is shared between calls. Writes bind the
 * entity's properties by name to the SQL parameters. Reads filter by company id, query type and
 * document type; the document type defaults to Cfdi, and passing null drops that filter. Period
 * lookups prefer the applied year and month of an accounting reclassification over the original
 * ones.
 */
using Dapper;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiMetadataRepository : DapperRepositoryBase, ICfdiMetadataRepository
{
    public CfdiMetadataRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Inserts every column except Id and returns the new Id from last_insert_rowid(). That
    /// function reports the last insert on the same connection, so the INSERT and the SELECT must
    /// stay in one command on this connection.
    /// </summary>
    public async Task<long> CreateAsync(CfdiMetadata entity, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"INSERT INTO CfdiMetadata (EmpresaFiscalId, UUID, TipoConsulta, TipoDocumento, RFCEmisor, NombreEmisor, RFCReceptor, NombreReceptor, FechaEmision, FechaCertificacion, PacCertifico, Total, EfectoComprobante, EstatusComprobante, FechaCancelacion, Ejercicio, Mes, OrigenDescarga, FechaImportacion, ArchivoFuente, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @UUID, @TipoConsulta, @TipoDocumento, @RFCEmisor, @NombreEmisor, @RFCReceptor, @NombreReceptor, @FechaEmision, @FechaCertificacion, @PacCertifico, @Total, @EfectoComprobante, @EstatusComprobante, @FechaCancelacion, @Ejercicio, @Mes, @OrigenDescarga, @FechaImportacion, @ArchivoFuente, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";

            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Overwrites the descriptive, fiscal and audit fields of the row with the entity's Id.
    /// EmpresaFiscalId, UUID, TipoConsulta, CreatedAt and CreatedBy are not in the SET list, so
    /// they keep the values they got at insert. An Id that matches no row updates nothing and
    /// raises no error.
    /// </summary>
    public async Task UpdateAsync(CfdiMetadata entity, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"UPDATE CfdiMetadata
SET RFCEmisor = @RFCEmisor,
    TipoDocumento = @TipoDocumento,
    NombreEmisor = @NombreEmisor,
    RFCReceptor = @RFCReceptor,
    NombreReceptor = @NombreReceptor,
    FechaEmision = @FechaEmision,
    FechaCertificacion = @FechaCertificacion,
    PacCertifico = @PacCertifico,
    Total = @Total,
    EfectoComprobante = @EfectoComprobante,
    EstatusComprobante = @EstatusComprobante,
    FechaCancelacion = @FechaCancelacion,
    Ejercicio = @Ejercicio,
    Mes = @Mes,
    OrigenDescarga = @OrigenDescarga,
    FechaImportacion = @FechaImportacion,
    ArchivoFuente = @ArchivoFuente,
    UpdatedAt = @UpdatedAt,
    UpdatedBy = @UpdatedBy
WHERE Id = @Id;";

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no row has the Id. LIMIT 1 means QuerySingleOrDefault never sees more than
    /// one row.
    /// </summary>
    public async Task<CfdiMetadata?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"SELECT *
FROM CfdiMetadata
WHERE Id = @Id
LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<CfdiMetadata>(new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Dapper runs the INSERT once for each element of items and returns the sum of affected rows,
    /// so three entities give 3. The generated Ids are not returned.
    /// </summary>
    public async Task<int> CreateManyAsync(IEnumerable<CfdiMetadata> items, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"INSERT INTO CfdiMetadata (EmpresaFiscalId, UUID, TipoConsulta, TipoDocumento, RFCEmisor, NombreEmisor, RFCReceptor, NombreReceptor, FechaEmision, FechaCertificacion, PacCertifico, Total, EfectoComprobante, EstatusComprobante, FechaCancelacion, Ejercicio, Mes, OrigenDescarga, FechaImportacion, ArchivoFuente, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @UUID, @TipoConsulta, @TipoDocumento, @RFCEmisor, @NombreEmisor, @RFCReceptor, @NombreReceptor, @FechaEmision, @FechaCertificacion, @PacCertifico, @Total, @EfectoComprobante, @EstatusComprobante, @FechaCancelacion, @Ejercicio, @Mes, @OrigenDescarga, @FechaImportacion, @ArchivoFuente, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);";

            return await connection.ExecuteAsync(new CommandDefinition(sql, items, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    public async Task<CfdiMetadata?> GetByUuidAsync(
        long empresaFiscalId,
        string uuid,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"SELECT m.*
FROM CfdiMetadata m
WHERE m.EmpresaFiscalId = @EmpresaFiscalId
  AND UUID = @UUID
  AND TipoConsulta = @TipoConsulta
  AND (@TipoDocumento IS NULL OR TipoDocumento = @TipoDocumento)
LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<CfdiMetadata>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId, UUID = uuid, TipoConsulta = tipoConsulta, TipoDocumento = tipoDocumento }, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    public async Task<IReadOnlyCollection<CfdiMetadata>> GetByUuidsAsync(
        long empresaFiscalId,
        IEnumerable<string> uuids,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
    {
        // Drops blank entries, trims and upper-cases the rest, and removes duplicates, so [' abc
        // ', 'ABC', ''] becomes ['ABC']. Stored UUIDs are then compared with this upper-case form.
        var normalizedUuids = uuids
            .Where(uuid => !string.IsNullOrWhiteSpace(uuid))
            .Select(uuid => uuid.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // When nothing is left to look up, returns an empty collection without opening a
        // connection.
        if (normalizedUuids.Length == 0)
        {
            return [];
        }

        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            // Dapper expands @Uuids into one parameter per array element for the IN list.
            const string sql = @"SELECT m.*
FROM CfdiMetadata m
WHERE m.EmpresaFiscalId = @EmpresaFiscalId
  AND m.UUID IN @Uuids
  AND m.TipoConsulta = @TipoConsulta
  AND (@TipoDocumento IS NULL OR m.TipoDocumento = @TipoDocumento);";

            var rows = await connection.QueryAsync<CfdiMetadata>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId, Uuids = normalizedUuids, TipoConsulta = tipoConsulta, TipoDocumento = tipoDocumento }, cancellationToken: cancellationToken));
            return rows.ToArray();
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// A row belongs to the requested period by its applied year and month. When a
    /// CfdiReclasificacionContable row exists, its EjercicioAplicacion and MesAplicacion win, each
    /// falling back on its own to the original column through COALESCE. A document from year Y,
    /// month 12 that was reclassified to year Y+1, month 1 is returned for (Y+1, 1) and no longer
    /// for (Y, 12). Mes 0 returns the whole year, and results come newest first.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiMetadata>> GetByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            // The upsert keys on CfdiMetadataId, which SQLite needs to be unique, so the LEFT JOIN
            // adds at most one row per document and creates no duplicates.
            const string sql = @"SELECT m.*
FROM CfdiMetadata m
LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
WHERE m.EmpresaFiscalId = @EmpresaFiscalId
  AND COALESCE(rc.EjercicioAplicacion, m.Ejercicio) = @Ejercicio
  AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, m.Mes) = @Mes)
  AND m.TipoConsulta = @TipoConsulta
  AND (@TipoDocumento IS NULL OR m.TipoDocumento = @TipoDocumento)
ORDER BY m.FechaEmision DESC;";

            var rows = await connection.QueryAsync<CfdiMetadata>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId, Ejercicio = ejercicio, Mes = mes, TipoConsulta = tipoConsulta, TipoDocumento = tipoDocumento }, cancellationToken: cancellationToken));
            return rows.ToArray();
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Filters on the original FechaEmision only, ignoring reclassifications. It can also filter on
    /// an RFC that may be either the issuer or the receiver.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiMetadata>> GetByRangeAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string? rfcFiltro,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"SELECT *
FROM CfdiMetadata
WHERE EmpresaFiscalId = @EmpresaFiscalId
  AND FechaEmision >= @FechaInicial
  AND FechaEmision < @FechaFinalExclusiva
  AND TipoConsulta = @TipoConsulta
  AND (@TipoDocumento IS NULL OR TipoDocumento = @TipoDocumento)
  AND (
        @RfcFiltro IS NULL
        OR RFCEmisor = @RfcFiltro
        OR RFCReceptor = @RfcFiltro
      )
ORDER BY FechaEmision DESC;";

            // Both bounds are cut to midnight, and the end moves to the next day and is used
            // exclusively, so the whole final day is included. For example, a range from the 5th
            // at 10:30 to the 7th at 08:00 becomes >= 5th 00:00 and < 8th 00:00. A blank rfcFiltro
            // becomes null and disables the RFC filter; otherwise it is trimmed and upper-cased.
            var rows = await connection.QueryAsync<CfdiMetadata>(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                FechaInicial = fechaInicial.Date,
                FechaFinalExclusiva = fechaFinal.Date.AddDays(1),
                TipoConsulta = tipoConsulta,
                TipoDocumento = tipoDocumento,
                RfcFiltro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant()
            }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }
        finally
        {
            connection.Dispose();
        }
    }
}
