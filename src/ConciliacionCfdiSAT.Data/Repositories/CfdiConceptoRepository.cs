/*
 * Persists CFDI line items and totals received CFDIs by the first six characters of the SAT
 * product code. GetExpenseGroupsByPeriodAsync gives one total per group, and
 * GetExpenseGroupDetailsByPeriodAsync lists the items behind one code from that result. Both share
 * the same joins, period rules and grouping expression, so a change to one must be mirrored in the
 * other or totals and details disagree.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiConceptoRepository(IDbConnectionFactory dbConnectionFactory) : DapperRepositoryBase(dbConnectionFactory), ICfdiConceptoRepository
{
    public async Task<long> CreateAsync(CfdiConcepto entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = """
            INSERT INTO CfdiConceptos (CfdiXmlId, ClaveProdServ, NoIdentificacion, Cantidad, ClaveUnidad, Unidad, Descripcion, ValorUnitario, Importe, Descuento, ObjetoImpuesto)
            VALUES (@CfdiXmlId, @ClaveProdServ, @NoIdentificacion, @Cantidad, @ClaveUnidad, @Unidad, @Descripcion, @ValorUnitario, @Importe, @Descuento, @ObjetoImpuesto);
            SELECT last_insert_rowid();
            """;

        // Returns the new row id from last_insert_rowid() in the same command.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = "DELETE FROM CfdiConceptos WHERE CfdiXmlId = @CfdiXmlId;";
        // Removes all line items of one XML; zero matches is not an error.
        await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId }, cancellationToken: cancellationToken));
    }

    public async Task<IReadOnlyCollection<ExpenseProductGroupDto>> GetExpenseGroupsByPeriodAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // Group key is the trimmed ClaveProdServ cut to six characters, e.g. ' 43211503' becomes
        // '432115'; null or shorter than six after trimming goes to 'SIN-CLAVE'. Each item adds
        // Importe minus Descuento, a null discount counting as 0, so 100 with 15 off adds 85. A
        // reclassification row, when present, replaces the metadata Ejercicio and Mes; Mes = 0
        // selects the whole year. Type 'N' is excluded in any case, while a null type is kept.
        // GROUP BY repeats the CASE so groups match the selected code.
        const string sql = """
            SELECT
                CASE
                    WHEN c.ClaveProdServ IS NULL OR length(trim(c.ClaveProdServ)) < 6 THEN 'SIN-CLAVE'
                    ELSE substr(trim(c.ClaveProdServ), 1, 6)
                END AS AgrupadorCodigo,
                CASE
                    WHEN c.ClaveProdServ IS NULL OR length(trim(c.ClaveProdServ)) < 6 THEN 'Conceptos sin clave SAT'
                    ELSE 'Agrupador SAT ' || substr(trim(c.ClaveProdServ), 1, 6)
                END AS AgrupadorDescripcion,
                SUM(c.Importe - COALESCE(c.Descuento, 0)) AS Total,
                COUNT(*) AS ConteoConceptos
            FROM CfdiConceptos c
            INNER JOIN CfdiXml x ON x.Id = c.CfdiXmlId
            INNER JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
            LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
            WHERE x.EmpresaFiscalId = @EmpresaFiscalId
              AND m.TipoConsulta = @TipoConsulta
              AND COALESCE(rc.EjercicioAplicacion, m.Ejercicio) = @Ejercicio
              AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, m.Mes) = @Mes)
              AND UPPER(COALESCE(x.TipoComprobante, '')) <> 'N'
            GROUP BY
                CASE
                    WHEN c.ClaveProdServ IS NULL OR length(trim(c.ClaveProdServ)) < 6 THEN 'SIN-CLAVE'
                    ELSE substr(trim(c.ClaveProdServ), 1, 6)
                END
            ORDER BY Total DESC, AgrupadorCodigo;
            """;

        // Only received CFDIs (CfdiSourceType.Recibido) count; rows come highest total first, ties
        // by code.
        return (await connection.QueryAsync<ExpenseProductGroupDto>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId, Ejercicio = ejercicio, Mes = mes, TipoConsulta = (int)CfdiSourceType.Recibido }, cancellationToken: cancellationToken))).ToArray();
    }

    public async Task<IReadOnlyCollection<ExpenseProductGroupDetailDto>> GetExpenseGroupDetailsByPeriodAsync(long empresaFiscalId, int ejercicio, int mes, string agrupadorCodigo, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // Lists the items of one group under the same filters as the summary. 'SIN-CLAVE' matches
        // null or short codes; any other code matches items whose first six trimmed characters
        // equal it. Text columns return '' instead of null, FechaEmision stays as stored, and rows
        // run newest first, then by description.
        const string sql = """
            SELECT
                CASE
                    WHEN c.ClaveProdServ IS NULL OR length(trim(c.ClaveProdServ)) < 6 THEN 'SIN-CLAVE'
                    ELSE substr(trim(c.ClaveProdServ), 1, 6)
                END AS AgrupadorCodigo,
                COALESCE(c.ClaveProdServ, '') AS ClaveProdServ,
                COALESCE(c.Descripcion, '') AS DescripcionConcepto,
                COALESCE(m.UUID, '') AS UUID,
                m.FechaEmision AS FechaEmision,
                COALESCE(m.RFCEmisor, '') AS RFCEmisor,
                COALESCE(m.RFCReceptor, '') AS RFCReceptor,
                (c.Importe - COALESCE(c.Descuento, 0)) AS Importe
            FROM CfdiConceptos c
            INNER JOIN CfdiXml x ON x.Id = c.CfdiXmlId
            INNER JOIN CfdiMetadata m ON m.Id = x.CfdiMetadataId
            LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
            WHERE x.EmpresaFiscalId = @EmpresaFiscalId
              AND m.TipoConsulta = @TipoConsulta
              AND COALESCE(rc.EjercicioAplicacion, m.Ejercicio) = @Ejercicio
              AND (@Mes = 0 OR COALESCE(rc.MesAplicacion, m.Mes) = @Mes)
              AND UPPER(COALESCE(x.TipoComprobante, '')) <> 'N'
              AND (
                    (@AgrupadorCodigo = 'SIN-CLAVE' AND (c.ClaveProdServ IS NULL OR length(trim(c.ClaveProdServ)) < 6))
                    OR substr(trim(COALESCE(c.ClaveProdServ, '')), 1, 6) = @AgrupadorCodigo
                  )
            ORDER BY m.FechaEmision DESC, c.Descripcion;
            """;

        // The code is normalized before binding: null or blank becomes 'SIN-CLAVE', otherwise it
        // is trimmed and upper-cased, so ' sin-clave ' also selects the unkeyed group.
        return (await connection.QueryAsync<ExpenseProductGroupDetailDto>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId, Ejercicio = ejercicio, Mes = mes, TipoConsulta = (int)CfdiSourceType.Recibido, AgrupadorCodigo = string.IsNullOrWhiteSpace(agrupadorCodigo) ? "SIN-CLAVE" : agrupadorCodigo.Trim().ToUpperInvariant() }, cancellationToken: cancellationToken))).ToArray();
    }
}
