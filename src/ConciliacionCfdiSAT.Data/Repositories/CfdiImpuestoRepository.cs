/*
 * Writes and reads the tax rows of CFDI documents in a SQLite database, judging by its use of
 * last_insert_rowid and strftime. Each method opens its own connection from the base class and
 * disposes it before returning, so calls share no state and need no set order. The write path
 * inserts one tax row or deletes every row of one XML document. Both read paths add up only the
 * document-level tax rows, those with no CfdiConceptoId, grouped by tax code and by traslado or
 * retencion. They filter documents by fiscal entity, year, month and source type, and a
 * reclassification row, when one exists, replaces the year and month taken from the issue date.
 */
using System.Data;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiImpuestoRepository : DapperRepositoryBase, ICfdiImpuestoRepository
{
    public CfdiImpuestoRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// The entity's properties are bound by name to the @ parameters, so they must keep the column
    /// names. A row with a null CfdiConceptoId is one the read queries below count, and a row with
    /// a concept id is ignored by them.
    /// </summary>
    public async Task<long> CreateAsync(CfdiImpuesto entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // last_insert_rowid is tracked per connection, so the SELECT has to run in the same
        // command and on the same connection as the INSERT to return this row's id.
        const string sql = @"INSERT INTO CfdiImpuestos (CfdiXmlId, CfdiConceptoId, TipoImpuesto, Impuesto, TipoFactor, TasaOCuota, Base, Importe)
VALUES (@CfdiXmlId, @CfdiConceptoId, @TipoImpuesto, @Impuesto, @TipoFactor, @TasaOCuota, @Base, @Importe);
SELECT last_insert_rowid();";
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Removes both document-level and concept-level rows of the document. Matching no rows is not
    /// an error, and the affected count is discarded.
    /// </summary>
    public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = "DELETE FROM CfdiImpuestos WHERE CfdiXmlId = @CfdiXmlId;";
        await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId }, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Returns one row per document of the period, including documents with no tax rows, whose
    /// amounts come back as 0. A mes of 0 means every month of the year, and a null tipoDocumento
    /// turns off the document-type filter.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiTaxBreakdownDto>> GetBreakdownByPeriodAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default,
        CfdiDocumentType? tipoDocumento = null)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // The metadata row is found through the foreign key when the XML has one (m). Otherwise it
        // is found by entity and case-insensitive UUID (mu), and COALESCE picks whichever matched.
        // If neither matches, TipoConsulta is null and the document is dropped. Example: a
        // document issued 2023-12-15 with a reclassification of 2024/1 is counted under ejercicio
        // 2024 and mes 1. Without a reclassification it is counted under 2023 and 12. When a
        // retention is requested, any XML whose TipoComprobante is 'R' also passes, whatever type
        // its metadata holds. Unlike the dashboard query, this one does not filter on XmlValido,
        // EstadoCfdi or TipoComprobante 'N'.
        const string sql = @"SELECT
    x.UUID,
    x.Subtotal,
    IFNULL(SUM(CASE
        WHEN i.CfdiConceptoId IS NULL
         AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'traslado'
         AND i.Impuesto = '002'
        THEN i.Importe ELSE 0 END), 0) AS IvaTrasladado,
    IFNULL(SUM(CASE
        WHEN i.CfdiConceptoId IS NULL
         AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'retencion'
         AND i.Impuesto = '002'
        THEN i.Importe ELSE 0 END), 0) AS IvaRetenido,
    IFNULL(SUM(CASE
        WHEN i.CfdiConceptoId IS NULL
         AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'traslado'
         AND i.Impuesto = '001'
        THEN i.Importe ELSE 0 END), 0) AS IsrTrasladado,
    IFNULL(SUM(CASE
        WHEN i.CfdiConceptoId IS NULL
         AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'retencion'
         AND i.Impuesto = '001'
        THEN i.Importe ELSE 0 END), 0) AS IsrRetenido,
    IFNULL(SUM(CASE
        WHEN i.CfdiConceptoId IS NULL
         AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'traslado'
         AND i.Impuesto = '003'
        THEN i.Importe ELSE 0 END), 0) AS IepsTrasladado
FROM CfdiXml x
LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                          AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                          AND UPPER(mu.UUID) = UPPER(x.UUID)
LEFT JOIN CfdiImpuestos i ON i.CfdiXmlId = x.Id
LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
WHERE x.EmpresaFiscalId = @EmpresaFiscalId
  AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
  AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) = @Mes)
  AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
  AND (
        @TipoDocumento IS NULL
        OR COALESCE(m.TipoDocumento, mu.TipoDocumento) = @TipoDocumento
        OR (@TipoDocumento = @Retencion AND UPPER(IFNULL(x.TipoComprobante, '')) = 'R')
      )
GROUP BY x.UUID, x.Subtotal
ORDER BY x.FechaEmision DESC;";

        // Dapper sends enum values as their underlying integers. Passing Retencion as a parameter
        // lets the SQL compare against it without writing the number into the query text.
        var rows = await connection.QueryAsync(new CommandDefinition(sql, new
        {
            EmpresaFiscalId = empresaFiscalId,
            Ejercicio = ejercicio,
            Mes = mes,
            TipoConsulta = tipoConsulta,
            TipoDocumento = tipoDocumento,
            Retencion = CfdiDocumentType.Retencion
        }, cancellationToken: cancellationToken));

        // The query is read as dynamic rows, and SQLite can return a sum as an integer or a real
        // depending on the stored values. For example, IFNULL(..., 0) over no matching rows yields
        // an integer 0, so every amount goes through ToDecimal.
        return rows.Select(item => new CfdiTaxBreakdownDto
        {
            UUID = item.UUID,
            Subtotal = ToDecimal(item.Subtotal),
            IvaTrasladado = ToDecimal(item.IvaTrasladado),
            IvaRetenido = ToDecimal(item.IvaRetenido),
            IsrTrasladado = ToDecimal(item.IsrTrasladado),
            IsrRetenido = ToDecimal(item.IsrRetenido),
            IepsTrasladado = ToDecimal(item.IepsTrasladado)
        }).ToArray();
    }

    /// <summary>
    /// Produces a single row of seven totals for the given months of one year. Only valid,
    /// non-cancelled documents whose TipoComprobante is not 'N' are counted.
    /// </summary>
    public async Task<DashboardFiscalTotalsDto> GetDashboardTotalsAsync(
        long empresaFiscalId,
        int ejercicio,
        int[] meses,
        CfdiSourceType tipoConsulta,
        CancellationToken cancellationToken = default)
    {
        // Normalizing first ensures IN @Meses never gets an empty list. Dapper expands the array
        // into one parameter per month.
        var selectedMonths = NormalizeMonths(meses);
        using var connection = await OpenConnectionAsync(cancellationToken);
        // Each column is an independent scalar subquery that repeats the same document filters. A
        // change to one filter must be copied to all seven. Subtotal and Total add up XML rows.
        // The tax columns join tax rows through an INNER JOIN and keep only document-level rows.
        // strftime('%m') yields '01' to '12', and the cast turns these into 1 to 12 to match the
        // normalized months. SQLite's LIKE ignores ASCII case by default, so 'Cancel%' also
        // matches 'cancelado'.
        const string sql = @"SELECT
    IFNULL((
        SELECT SUM(x.Subtotal)
        FROM CfdiXml x
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
    ), 0) AS Subtotal,
    IFNULL((
        SELECT SUM(i.Importe)
        FROM CfdiImpuestos i
        INNER JOIN CfdiXml x ON x.Id = i.CfdiXmlId
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
          AND i.CfdiConceptoId IS NULL
          AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'traslado'
          AND i.Impuesto = '002'
    ), 0) AS IvaTrasladado,
    IFNULL((
        SELECT SUM(i.Importe)
        FROM CfdiImpuestos i
        INNER JOIN CfdiXml x ON x.Id = i.CfdiXmlId
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
          AND i.CfdiConceptoId IS NULL
          AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'traslado'
          AND i.Impuesto = '001'
    ), 0) AS IsrTrasladado,
    IFNULL((
        SELECT SUM(i.Importe)
        FROM CfdiImpuestos i
        INNER JOIN CfdiXml x ON x.Id = i.CfdiXmlId
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
          AND i.CfdiConceptoId IS NULL
          AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'traslado'
          AND i.Impuesto = '003'
    ), 0) AS IepsTrasladado,
    IFNULL((
        SELECT SUM(i.Importe)
        FROM CfdiImpuestos i
        INNER JOIN CfdiXml x ON x.Id = i.CfdiXmlId
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
          AND i.CfdiConceptoId IS NULL
          AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'retencion'
          AND i.Impuesto = '001'
    ), 0) AS RetencionIsr,
    IFNULL((
        SELECT SUM(i.Importe)
        FROM CfdiImpuestos i
        INNER JOIN CfdiXml x ON x.Id = i.CfdiXmlId
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
          AND i.CfdiConceptoId IS NULL
          AND LOWER(IFNULL(i.TipoImpuesto, '')) = 'retencion'
          AND i.Impuesto = '002'
    ), 0) AS RetencionIva,
    IFNULL((
        SELECT SUM(x.Total)
        FROM CfdiXml x
        LEFT JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
        LEFT JOIN CfdiMetadata mu ON x.CfdiMetadataId IS NULL
                                  AND mu.EmpresaFiscalId = x.EmpresaFiscalId
                                  AND UPPER(mu.UUID) = UPPER(x.UUID)
        LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = COALESCE(m.Id, mu.Id)
        WHERE x.EmpresaFiscalId = @EmpresaFiscalId
          AND COALESCE(rc.EjercicioAplicacion, CAST(strftime('%Y', x.FechaEmision) AS INTEGER)) = @Ejercicio
          AND COALESCE(rc.MesAplicacion, CAST(strftime('%m', x.FechaEmision) AS INTEGER)) IN @Meses
          AND COALESCE(m.TipoConsulta, mu.TipoConsulta) = @TipoConsulta
          AND x.XmlValido = 1
          AND IFNULL(x.EstadoCfdi, '') NOT LIKE 'Cancel%'
          AND IFNULL(x.TipoComprobante, '') <> 'N'
    ), 0) AS Total;";

        // The outer SELECT has no FROM, so it always yields exactly one row, which is what
        // QuerySingleAsync needs. Column aliases map to DTO properties by name, and IFNULL turns
        // an empty sum into 0.
        return await connection.QuerySingleAsync<DashboardFiscalTotalsDto>(new CommandDefinition(sql, new
        {
            EmpresaFiscalId = empresaFiscalId,
            Ejercicio = ejercicio,
            Meses = selectedMonths,
            TipoConsulta = tipoConsulta
        }, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Keeps distinct months from 1 to 12 in ascending order. For example, [3, 3, 13, 1] becomes
    /// [1, 3].
    /// </summary>
    private static int[] NormalizeMonths(IEnumerable<int> meses)
    {
        var normalized = (meses ?? Array.Empty<int>())
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .OrderBy(month => month)
            .ToArray();

        // A null list, an empty list or one with no valid month, such as [0, 13], selects the
        // whole year (1 to 12) rather than nothing.
        return normalized.Length > 0 ? normalized : Enumerable.Range(1, 12).ToArray();
    }

    /// <summary>
    /// Maps whatever numeric type the provider returned to decimal. A null value becomes 0, and
    /// integers widen implicitly.
    /// </summary>
    private static decimal ToDecimal(object? value)
    {
        return value switch
        {
            null => 0m,
            decimal decimalValue => decimalValue,
            double doubleValue => Convert.ToDecimal(doubleValue),
            float floatValue => Convert.ToDecimal(floatValue),
            long longValue => longValue,
            int intValue => intValue,
            short shortValue => shortValue,
            byte byteValue => byteValue,
            string stringValue when decimal.TryParse(stringValue, out var parsed) => parsed,
            _ => Convert.ToDecimal(value)
        };
    }
}
