/*
 * Stores SAT access credentials per company, such as certificate and key paths, the key password,
 * the validity window, and an Activa flag. Writes pass the entity's properties straight to the SQL
 * parameters. Reads return only the newest active credential of a company. Each call uses its own
 * short-lived connection.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class CredencialSatRepository : DapperRepositoryBase, ICredencialSatRepository
{
    public CredencialSatRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Inserting an active credential does not clear Activa on the company's older rows; callers
    /// that want one active credential must update the others themselves.
    /// </summary>
    public async Task<long> CreateAsync(CredencialSat entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"INSERT INTO CredencialesSat (EmpresaFiscalId, TipoAcceso, RfcAcceso, RutaCer, RutaKey, PasswordKey, VigenciaDesde, VigenciaHasta, ValidadoLocalmente, UltimaValidacion, Activa, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @TipoAcceso, @RfcAcceso, @RutaCer, @RutaKey, @PasswordKey, @VigenciaDesde, @VigenciaHasta, @ValidadoLocalmente, @UltimaValidacion, @Activa, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Overwrites every listed column, including Activa and PasswordKey, with the entity's current
    /// values. EmpresaFiscalId and the Created columns stay unchanged.
    /// </summary>
    public async Task UpdateAsync(CredencialSat entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = @"UPDATE CredencialesSat
SET TipoAcceso = @TipoAcceso,
    RfcAcceso = @RfcAcceso,
    RutaCer = @RutaCer,
    RutaKey = @RutaKey,
    PasswordKey = @PasswordKey,
    VigenciaDesde = @VigenciaDesde,
    VigenciaHasta = @VigenciaHasta,
    ValidadoLocalmente = @ValidadoLocalmente,
    UltimaValidacion = @UltimaValidacion,
    Activa = @Activa,
    UpdatedAt = @UpdatedAt,
    UpdatedBy = @UpdatedBy
WHERE Id = @Id;";
        await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Inactive rows are ignored. When several rows are active, the highest Id is returned. Returns
    /// null when the company has no active credential.
    /// </summary>
    public async Task<CredencialSat?> GetActiveByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        const string sql = "SELECT * FROM CredencialesSat WHERE EmpresaFiscalId = @EmpresaFiscalId AND Activa = 1 ORDER BY Id DESC LIMIT 1;";
        return await connection.QuerySingleOrDefaultAsync<CredencialSat>(new CommandDefinition(sql, new { EmpresaFiscalId = empresaFiscalId }, cancellationToken: cancellationToken));
    }
}
