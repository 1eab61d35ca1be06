/*
 * Stores complements parsed from a CFDI XML in CfdiComplementos and deletes them by parent XML id.
 * Every row carries CfdiXmlId, so one delete clears all complements of a document.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CfdiComplementoRepository(IDbConnectionFactory dbConnectionFactory) : DapperRepositoryBase(dbConnectionFactory), ICfdiComplementoRepository
{
    public async Task<long> CreateAsync(CfdiComplemento entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = """
            INSERT INTO CfdiComplementos (CfdiXmlId, NombreComplemento, VersionComplemento, Resumen, XmlComplemento)
            VALUES (@CfdiXmlId, @NombreComplemento, @VersionComplemento, @Resumen, @XmlComplemento);
            SELECT last_insert_rowid();
            """;

        // Returns the new row id from last_insert_rowid(), run in the same command as the INSERT.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    public async Task DeleteByCfdiXmlIdAsync(long cfdiXmlId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = "DELETE FROM CfdiComplementos WHERE CfdiXmlId = @CfdiXmlId;";
        // Deletes every complement of that XML; an id with no rows affects nothing and raises no
        // error.
        await connection.ExecuteAsync(new CommandDefinition(sql, new { CfdiXmlId = cfdiXmlId }, cancellationToken: cancellationToken));
    }
}
