/*
 * Reads and writes EmpresasFiscales rows through Dapper, with a short-lived connection for each
 * call. Besides create, update and lookup by id, it finds a company by its normalized Rfc and
 * works with the Activa flag. GetActiveAsync returns the newest flagged row, and
 * DeactivateAllAsync clears the flag on every row.
 */
using System.Collections.Generic;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class EmpresaFiscalRepository : DapperRepositoryBase, IEmpresaFiscalRepository
{
    public EmpresaFiscalRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Returns the new row's Id from SQLite's last_insert_rowid(); entity.Id itself is not set
    /// here.
    /// </summary>
    public async Task<long> CreateAsync(EmpresaFiscal entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO EmpresasFiscales (Rfc, RazonSocial, NombreCorto, Activa, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            VALUES (@Rfc, @RazonSocial, @NombreCorto, @Activa, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
            SELECT last_insert_rowid();
            """,
            entity,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Rfc is stored exactly as the entity holds it. The trimming and upper-casing in GetByRfcAsync
    /// apply only to the search value.
    /// </summary>
    public async Task UpdateAsync(EmpresaFiscal entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE EmpresasFiscales
            SET Rfc = @Rfc,
                RazonSocial = @RazonSocial,
                NombreCorto = @NombreCorto,
                Activa = @Activa,
                UpdatedAt = @UpdatedAt,
                UpdatedBy = @UpdatedBy
            WHERE Id = @Id;
            """,
            entity,
            cancellationToken: cancellationToken));
    }

    public async Task<EmpresaFiscal?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<EmpresaFiscal>(new CommandDefinition(
            "SELECT * FROM EmpresasFiscales WHERE Id = @Id LIMIT 1;",
            new { Id = id },
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The argument is trimmed and upper-cased first, so " abc123 " is searched as "ABC123". When
    /// several rows share that Rfc, the one with the highest Id is returned; when none match, the
    /// result is null.
    /// </summary>
    public async Task<EmpresaFiscal?> GetByRfcAsync(string rfc, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<EmpresaFiscal>(new CommandDefinition(
            "SELECT * FROM EmpresasFiscales WHERE Rfc = @Rfc ORDER BY Id DESC LIMIT 1;",
            new { Rfc = rfc.Trim().ToUpperInvariant() },
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Sorting by Activa DESC puts rows with Activa = 1 ahead of those with 0, then orders by
    /// NombreCorto and Rfc.
    /// </summary>
    public async Task<IReadOnlyCollection<EmpresaFiscal>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        var rows = await connection.QueryAsync<EmpresaFiscal>(new CommandDefinition(
            "SELECT * FROM EmpresasFiscales ORDER BY Activa DESC, NombreCorto ASC, Rfc ASC;",
            cancellationToken: cancellationToken));
        return rows.ToArray();
    }

    /// <summary>
    /// If more than one row is flagged active, the highest Id wins; the result is null when none is
    /// flagged.
    /// </summary>
    public async Task<EmpresaFiscal?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<EmpresaFiscal>(new CommandDefinition(
            "SELECT * FROM EmpresasFiscales WHERE Activa = 1 ORDER BY Id DESC LIMIT 1;",
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Clears Activa on every row with no filter. After this, GetActiveAsync returns null until
    /// some row is flagged again.
    /// </summary>
    public async Task DeactivateAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        await connection.ExecuteAsync(new CommandDefinition("UPDATE EmpresasFiscales SET Activa = 0;", cancellationToken: cancellationToken));
    }
}
