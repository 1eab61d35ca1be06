/*
 * Saves reconciliation headers in Conciliaciones and their incident rows in ConciliacionDetalle,
 * and reads them back by company period and document type. Detail rows point to their header
 * through ConciliacionId, and GetDetailsAsync reads them in Id order. Every call opens its own
 * connection and none uses a transaction, so a header and its details are committed separately.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class ConciliacionRepository : DapperRepositoryBase, IConciliacionRepository
{
    public ConciliacionRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Returns the id assigned by SQLite; Id is not written back to entity.
    /// </summary>
    public async Task<long> CreateAsync(Conciliacion entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"INSERT INTO Conciliaciones (EmpresaFiscalId, Ejercicio, Mes, TipoDocumento, Estatus, TotalRegistros, TotalIncidencias, FechaGeneracion, Observaciones, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @Ejercicio, @Mes, @TipoDocumento, @Estatus, @TotalRegistros, @TotalIncidencias, @FechaGeneracion, @Observaciones, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Each detail is a separate insert on its own connection; nothing ties several calls together,
    /// so a failure partway leaves the earlier rows in place.
    /// </summary>
    public async Task<long> CreateDetailAsync(ConciliacionDetalle entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"INSERT INTO ConciliacionDetalle (ConciliacionId, CfdiMetadataId, CfdiXmlId, TipoIncidenciaId, UUID, ImporteMetadata, ImporteXml, Observaciones, Atendida, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@ConciliacionId, @CfdiMetadataId, @CfdiXmlId, @TipoIncidenciaId, @UUID, @ImporteMetadata, @ImporteXml, @Observaciones, @Atendida, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Only status, totals, observations and audit columns change; company, period and document
    /// type stay as inserted.
    /// </summary>
    public async Task UpdateAsync(Conciliacion entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"UPDATE Conciliaciones
SET Estatus = @Estatus,
    TotalRegistros = @TotalRegistros,
    TotalIncidencias = @TotalIncidencias,
    Observaciones = @Observaciones,
    UpdatedAt = @UpdatedAt,
    UpdatedBy = @UpdatedBy
WHERE Id = @Id;";
        await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Several headers can exist for the same period and type; ORDER BY Id DESC LIMIT 1 returns the
    /// most recently inserted one, or null if there is none. When no type is given, it defaults to
    /// Cfdi.
    /// </summary>
    public async Task<Conciliacion?> GetByPeriodAsync(long empresaFiscalId, int ejercicio, int mes, CancellationToken cancellationToken = default, CfdiDocumentType tipoDocumento = CfdiDocumentType.Cfdi)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"SELECT *
FROM Conciliaciones
WHERE EmpresaFiscalId = @EmpresaFiscalId
  AND Ejercicio = @Ejercicio
  AND Mes = @Mes
  AND TipoDocumento = @TipoDocumento
ORDER BY Id DESC
LIMIT 1;";
        return await connection.QuerySingleOrDefaultAsync<Conciliacion>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId, Ejercicio = ejercicio, Mes = mes, TipoDocumento = tipoDocumento }, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Returns an empty array when the header has no details or does not exist.
    /// </summary>
    public async Task<IReadOnlyCollection<ConciliacionDetalle>> GetDetailsAsync(long conciliacionId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = "SELECT * FROM ConciliacionDetalle WHERE ConciliacionId = @ConciliacionId ORDER BY Id;";
        var result = await connection.QueryAsync<ConciliacionDetalle>(new CommandDefinition(sql, new { ConciliacionId = conciliacionId }, cancellationToken: cancellationToken));
        return result.ToArray();
    }
}
