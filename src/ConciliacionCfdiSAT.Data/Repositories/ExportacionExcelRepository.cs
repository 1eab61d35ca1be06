/*
 * Records one Excel export per call in ExportacionesExcel, with the report type, file path and
 * parameter JSON taken as given from the entity, and returns the new row's Id.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class ExportacionExcelRepository : DapperRepositoryBase, IExportacionExcelRepository
{
    public ExportacionExcelRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Uses its own connection and no transaction, since only a single insert plus
    /// last_insert_rowid() runs. entity.Id is left unchanged.
    /// </summary>
    public async Task<long> CreateAsync(ExportacionExcel entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO ExportacionesExcel (EmpresaFiscalId, TipoReporte, RutaArchivo, FechaExportacion, ParametrosJson, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            VALUES (@EmpresaFiscalId, @TipoReporte, @RutaArchivo, @FechaExportacion, @ParametrosJson, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
            SELECT last_insert_rowid();
            """,
            entity,
            cancellationToken: cancellationToken));
    }
}
