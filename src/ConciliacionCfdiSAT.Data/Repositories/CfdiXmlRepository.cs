/*
 * Reads and writes CfdiXml rows with Dapper, and each method opens its own connection through the
 * base class and disposes it when the call ends. Inserts get the new key from SELECT
 * last_insert_rowid() in the same command, a SQLite function. The read queries find the related
 * CfdiMetadata row by the stored CfdiMetadataId or, when that is null, by the same company and a
 * case-insensitive UUID match. Fields are then taken from whichever join matched, using COALESCE.
 * Results are copied to arrays before the connection is disposed.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiXmlRepository : DapperRepositoryBase, ICfdiXmlRepository
{
    public CfdiXmlRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Id is not part of the insert; the database assigns it and the method returns it without
    /// writing it back to entity, while UpdateAsync finds rows by Id.
    /// </summary>
    public async Task<long> CreateAsync(CfdiXml entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // last_insert_rowid() must run on the same connection as the INSERT, which is why both
        // statements share one command.
        const string sql = @"INSERT INTO CfdiXml (EmpresaFiscalId, CfdiMetadataId, UUID, RutaXml, VersionCfdi, Serie, Folio, FechaEmision, Subtotal, Descuento, Total, Moneda, TipoCambio, TipoComprobante, MetodoPago, FormaPago, LugarExpedicion, Exportacion, EstadoCfdi, XmlValido, Procesado, FechaProcesamiento, MensajeError, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @CfdiMetadataId, @UUID, @RutaXml, @VersionCfdi, @Serie, @Folio, @FechaEmision, @Subtotal, @Descuento, @Total, @Moneda, @TipoCambio, @TipoComprobante, @MetodoPago, @FormaPago, @LugarExpedicion, @Exportacion, @EstadoCfdi, @XmlValido, @Procesado, @FechaProcesamiento, @MensajeError, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";

        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// EmpresaFiscalId, CfdiMetadataId, UUID and the Created columns are never changed here. If no
    /// row has the entity's Id, nothing is updated and no error is raised, because the affected-row
    /// count is ignored.
    /// </summary>
    public async Task UpdateAsync(CfdiXml entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"UPDATE CfdiXml
SET RutaXml = @RutaXml,
    VersionCfdi = @VersionCfdi,
    Serie = @Serie,
    Folio = @Folio,
    FechaEmision = @FechaEmision,
    Subtotal = @Subtotal,
    Descuento = @Descuento,
    Total = @Total,
    Moneda = @Moneda,
    TipoCambio = @TipoCambio,
    TipoComprobante = @TipoComprobante,
    MetodoPago = @MetodoPago,
    FormaPago = @FormaPago,
    LugarExpedicion = @LugarExpedicion,
    Exportacion = @Exportacion,
    EstadoCfdi = @EstadoCfdi,
    XmlValido = @XmlValido,
    Procesado = @Procesado,
    FechaProcesamiento = @FechaProcesamiento,
    MensajeError = @MensajeError,
    UpdatedAt = @UpdatedAt,
    UpdatedBy = @UpdatedBy
WHERE Id = @Id;";

        await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    public async Task<CfdiXml?> GetByUuidAsync(string uuid, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // Comparing UPPER on both sides makes the lookup case-insensitive, and it is not limited
        // to one company. LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing on duplicates, and
        // the method returns null when nothing matches.
        const string sql = "SELECT * FROM CfdiXml WHERE UPPER(UUID) = UPPER(@UUID) LIMIT 1;";
        return await connection.QuerySingleOrDefaultAsync<CfdiXml>(new CommandDefinition(sql, new { UUID = uuid }, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Returns unprocessed XML rows (Procesado = 0) of every company, oldest emission first. A null
    /// tipoDocumento returns all of them. Any other value matches the linked metadata's
    /// TipoDocumento. For Retencion, rows whose TipoComprobante is 'R' in any case also match, so
    /// such an XML with no metadata is still included.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiXml>> GetPendingProcessingAsync(CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // The second join (mu) only applies when CfdiMetadataId is null, so at most one of m and
        // mu supplies values for COALESCE.
        const string sql = @"SELECT x.*
FROM CfdiXml x
LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                          AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                          AND UPPER(mu.UUID) = UPPER(x.UUID)
WHERE x.Procesado = 0
  AND (
        @TipoDocumento IS NULL
        OR COALESCE(m.TipoDocumento, mu.TipoDocumento) = @TipoDocumento
        OR (@TipoDocumento = @Retencion AND UPPER(IFNULL(x.TipoComprobante, '')) = 'R')
      )
ORDER BY x.FechaEmision;";
        var result = await connection.QueryAsync<CfdiXml>(new CommandDefinition(sql, new { TipoDocumento = tipoDocumento, Retencion = CfdiDocumentType.Retencion }, cancellationToken: cancellationToken));
        return result.ToArray();
    }

    /// <summary>
    /// The period comes from a CfdiReclasificacionContable row linked to the metadata when there is
    /// one, otherwise from the year and month of the XML's FechaEmision. For example, a December
    /// XML reclassified to year Y+1, month 1 is returned for ejercicio Y+1 and mes 1, not for
    /// December. A mes of 0 returns the whole year. The type filter follows the same rules as
    /// GetPendingProcessingAsync.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiXml>> GetByPeriodAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"SELECT x.*
FROM CfdiXml x
LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                          AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                          AND UPPER(mu.UUID) = UPPER(x.UUID)
LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
WHERE x.EmpresaFiscalId = @EmpresaFiscalId
  AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
  AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) = @Mes)
  AND (
        @TipoDocumento IS NULL
        OR COALESCE(m.TipoDocumento, mu.TipoDocumento) = @TipoDocumento
        OR (@TipoDocumento = @Retencion AND UPPER(IFNULL(x.TipoComprobante, '')) = 'R')
      )
ORDER BY x.FechaEmision DESC;";

        // Retencion is passed as a parameter so the SQL can compare the requested type against it.
        var result = await connection.QueryAsync<CfdiXml>(new CommandDefinition(
            sql,
            new { EmpresaFiscalId = empresaFiscalId, Ejercicio = ejercicio, Mes = mes, TipoDocumento = tipoDocumento, Retencion = CfdiDocumentType.Retencion },
            cancellationToken: cancellationToken));
        return result.ToArray();
    }

    /// <summary>
    /// Filters on the metadata's FechaEmision, TipoConsulta and RFCs, not on the XML's own values,
    /// so XML rows with no matching metadata row fail every COALESCE comparison and are left out.
    /// Unlike the other queries, a Retencion request has no TipoComprobante 'R' fallback here.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiXml>> GetByRangeAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string? rfcFiltro,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = null)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"SELECT x.*
FROM CfdiXml x
LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                          AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                          AND UPPER(mu.UUID) = UPPER(x.UUID)
WHERE x.EmpresaFiscalId = @EmpresaFiscalId
  AND COALESCE(m.FechaEmision, mu.FechaEmision) >= @FechaInicial
  AND COALESCE(m.FechaEmision, mu.FechaEmision) < @FechaFinalExclusiva
  AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
  AND (
        @RfcFiltro IS NULL
        OR COALESCE(m.RFCEmisor, mu.RFCEmisor) = @RfcFiltro
        OR COALESCE(m.RFCReceptor, mu.RFCReceptor) = @RfcFiltro
      )
  AND (@TipoDocumento IS NULL OR COALESCE(m.TipoDocumento, mu.TipoDocumento) = @TipoDocumento)
ORDER BY x.FechaEmision DESC;";

        // Both bounds are cut to whole days and the end is made exclusive at the next midnight. So
        // fechaInicial at 10:30 and fechaFinal on day 15 match from 00:00 of the first day up to,
        // but not including, 00:00 of day 16. A blank RFC disables the filter. Otherwise the RFC
        // is trimmed and upper-cased, then compared exactly against either the emisor or the
        // receptor.
        var result = await connection.QueryAsync<CfdiXml>(new CommandDefinition(
            sql,
            new
            {
                EmpresaFiscalId = empresaFiscalId,
                FechaInicial = fechaInicial.Date,
                FechaFinalExclusiva = fechaFinal.Date.AddDays(1),
                TipoConsulta = tipoConsulta,
                RfcFiltro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant(),
                TipoDocumento = tipoDocumento
            },
            cancellationToken: cancellationToken));

        return result.ToArray();
    }
}
