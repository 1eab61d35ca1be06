/*
 * Keeps at most one accounting reclassification per CFDI metadata row, which moves the document to
 * another year and month for period queries. GetCandidatesAsync lists documents by their original
 * period and returns both the original and the applied period. UpsertAsync creates or replaces the
 * reclassification, and DeleteAsync removes it so period queries fall back to the original year
 * and month. Each method uses its own connection, disposed in a finally block.
 */
using Dapper;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiReclasificacionContableRepository : DapperRepositoryBase, ICfdiReclasificacionContableRepository
{
    public CfdiReclasificacionContableRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Candidates are chosen by the original Ejercicio and Mes, not the applied ones. A document
    /// already moved out of the period therefore still appears, with EjercicioAplicacion,
    /// MesAplicacion and MotivoReclasificacion filled in; those three are null when no
    /// reclassification exists. Mes 0 means the whole year, and a null tipoConsulta means every
    /// query type.
    /// </summary>
    public async Task<IReadOnlyCollection<CfdiReclasificacionItemDto>> GetCandidatesAsync(
        long empresaFiscalId,
        int ejercicio,
        int mes,
        CfdiSourceType? tipoConsulta,
        CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            // DescripcionPrincipal is the description of the concept with the lowest Id among the
            // XMLs linked to the document. It is an empty string when there is no XML or no
            // concept.
            const string sql = @"SELECT
    m.Id AS CfdiMetadataId,
    m.UUID,
    m.TipoConsulta,
    m.FechaEmision,
    m.RFCEmisor,
    m.NombreEmisor,
    m.RFCReceptor,
    m.NombreReceptor,
    IFNULL((
        SELECT c.Descripcion
        FROM CfdiXml x
        INNER JOIN CfdiConceptos c ON c.CfdiXmlId = x.Id
        WHERE x.CfdiMetadataId = m.Id
        ORDER BY c.Id
        LIMIT 1
    ), '') AS DescripcionPrincipal,
    m.Total,
    m.Ejercicio AS EjercicioOriginal,
    m.Mes AS MesOriginal,
    rc.EjercicioAplicacion,
    rc.MesAplicacion,
    rc.Motivo AS MotivoReclasificacion
FROM CfdiMetadata m
LEFT JOIN CfdiReclasificacionContable rc ON rc.CfdiMetadataId = m.Id
WHERE m.EmpresaFiscalId = @EmpresaFiscalId
  AND m.Ejercicio = @Ejercicio
  AND (@Mes = 0 OR m.Mes = @Mes)
  AND (@TipoConsulta IS NULL OR m.TipoConsulta = @TipoConsulta)
ORDER BY m.FechaEmision DESC, m.UUID;";

            var rows = await connection.QueryAsync<CfdiReclasificacionItemDto>(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                Ejercicio = ejercicio,
                Mes = mes,
                TipoConsulta = tipoConsulta
            }, cancellationToken: cancellationToken));

            return rows.ToArray();
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// ON CONFLICT(CfdiMetadataId) makes a second save for the same document update the existing
    /// row instead of adding another. CreatedAt and CreatedBy are left out of the update and keep
    /// their first values.
    /// </summary>
    public async Task UpsertAsync(CfdiReclasificacionContable entity, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"INSERT INTO CfdiReclasificacionContable
(
    EmpresaFiscalId,
    CfdiMetadataId,
    UUID,
    EjercicioAplicacion,
    MesAplicacion,
    Motivo,
    CreatedAt,
    CreatedBy,
    UpdatedAt,
    UpdatedBy
)
VALUES
(
    @EmpresaFiscalId,
    @CfdiMetadataId,
    @UUID,
    @EjercicioAplicacion,
    @MesAplicacion,
    @Motivo,
    @CreatedAt,
    @CreatedBy,
    @UpdatedAt,
    @UpdatedBy
)
ON CONFLICT(CfdiMetadataId) DO UPDATE SET
    EmpresaFiscalId = excluded.EmpresaFiscalId,
    UUID = excluded.UUID,
    EjercicioAplicacion = excluded.EjercicioAplicacion,
    MesAplicacion = excluded.MesAplicacion,
    Motivo = excluded.Motivo,
    UpdatedAt = excluded.UpdatedAt,
    UpdatedBy = excluded.UpdatedBy;";

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Both ids must match, so a reclassification is never removed through another company's id. If
    /// no row matches, nothing is deleted.
    /// </summary>
    public async Task DeleteAsync(long empresaFiscalId, long cfdiMetadataId, CancellationToken cancellationToken = default)
    {
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            const string sql = @"DELETE FROM CfdiReclasificacionContable
WHERE EmpresaFiscalId = @EmpresaFiscalId
  AND CfdiMetadataId = @CfdiMetadataId;";

            await connection.ExecuteAsync(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                CfdiMetadataId = cfdiMetadataId
            }, cancellationToken: cancellationToken));
        }
        finally
        {
            connection.Dispose();
        }
    }
}
