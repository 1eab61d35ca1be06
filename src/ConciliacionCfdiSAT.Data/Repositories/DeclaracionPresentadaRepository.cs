/*
 * Stores DeclaracionesPresentadas rows with their child DeclaracionCompensaciones rows through
 * Dapper, and reads and writes each declaration together with its children as one aggregate. Reads
 * load the parents first, then attach the children to each parent's Compensaciones, so callers get
 * a filled collection rather than null. Writes run in one transaction on one connection: SaveAsync
 * inserts or updates the parent and then replaces all of its child rows, and DeleteAsync removes
 * the children before the parent. Each method opens and disposes its own connection, so calls
 * share no state.
 */
using System.Collections.Generic;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class DeclaracionPresentadaRepository : DapperRepositoryBase, IDeclaracionPresentadaRepository
{
    public DeclaracionPresentadaRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Uses two queries no matter how many declarations match. The first fetches every declaration
    /// of the company, newest FechaPresentacion first with Id breaking ties. The second fetches all
    /// of their compensations at once, and the children are matched to their parents in memory.
    /// </summary>
    public async Task<IReadOnlyCollection<DeclaracionPresentada>> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);

        var parents = (await connection.QueryAsync<DeclaracionPresentada>(new CommandDefinition(
            """
            SELECT *
            FROM DeclaracionesPresentadas
            WHERE EmpresaFiscalId = @EmpresaFiscalId
            ORDER BY FechaPresentacion DESC, Id DESC;
            """,
            new { EmpresaFiscalId = empresaFiscalId },
            cancellationToken: cancellationToken))).ToArray();

        // With no declarations there are no ids to look up, so the empty array is returned and the
        // child query is skipped.
        if (parents.Length == 0)
        {
            return parents;
        }

        var parentIds = parents.Select(item => item.Id).ToArray();
        // Dapper expands the Ids array in the IN clause into one parameter per element, so every
        // parent's children come back in this single query.
        var compensaciones = (await connection.QueryAsync<DeclaracionCompensacion>(new CommandDefinition(
            """
            SELECT *
            FROM DeclaracionCompensaciones
            WHERE DeclaracionPresentadaId IN @Ids
            ORDER BY Id;
            """,
            new { Ids = parentIds },
            cancellationToken: cancellationToken))).ToArray();

        // GroupBy keeps source order within each group, so each parent's children stay in
        // ascending Id order. For children 1 → parent 7, 2 → parent 5 and 3 → parent 7, the lookup
        // holds 7 → [1, 3] and 5 → [2].
        var lookup = compensaciones
            .GroupBy(item => item.DeclaracionPresentadaId)
            .ToDictionary(group => group.Key, group => (IReadOnlyCollection<DeclaracionCompensacion>)group.ToArray());

        foreach (var parent in parents)
        {
            // Declarations with no compensations get an empty array, so Compensaciones is never
            // left null on the returned items.
            parent.Compensaciones = lookup.TryGetValue(parent.Id, out var items) ? items : Array.Empty<DeclaracionCompensacion>();
        }

        return parents;
    }

    /// <summary>
    /// Returns null when no declaration has this id; otherwise it returns the declaration with its
    /// compensations in Id order.
    /// </summary>
    public async Task<DeclaracionPresentada?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);

        // LIMIT 1 caps the result at one row, which QuerySingleOrDefaultAsync needs in order to
        // return a value instead of throwing on several rows.
        var parent = await connection.QuerySingleOrDefaultAsync<DeclaracionPresentada>(new CommandDefinition(
            """
            SELECT * FROM DeclaracionesPresentadas WHERE Id = @Id LIMIT 1;
            """,
            new { Id = id },
            cancellationToken: cancellationToken));

        // For a missing parent the child query is skipped entirely.
        if (parent is null)
        {
            return null;
        }

        var compensaciones = await connection.QueryAsync<DeclaracionCompensacion>(new CommandDefinition(
            """
            SELECT * FROM DeclaracionCompensaciones WHERE DeclaracionPresentadaId = @Id ORDER BY Id;
            """,
            new { Id = id },
            cancellationToken: cancellationToken));

        parent.Compensaciones = compensaciones.ToArray();
        return parent;
    }

    /// <summary>
    /// Returns the declaration's Id, which for a new entity is the one just generated. An Id of 0
    /// marks the entity as new; any other value is treated as an existing row to overwrite.
    /// </summary>
    public async Task<long> SaveAsync(DeclaracionPresentada entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        // The parent and child statements share this transaction, so a failure at any step leaves
        // neither a half-written declaration nor a partial set of compensations.
        using var transaction = connection.BeginTransaction();
        try
        {
            if (entity.Id == 0)
            {
                // last_insert_rowid() is SQLite's id for the row just inserted on this connection.
                // Running it in the same command and transaction gives the declaration's new Id,
                // which the child rows below need.
                entity.Id = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                    """
                    INSERT INTO DeclaracionesPresentadas
                    (
                        EmpresaFiscalId,
                        FolioDeclaracion,
                        FechaPresentacion,
                        Ejercicio,
                        Periodo,
                        IvaFavor,
                        IvaContra,
                        IsrPagar,
                        IepsPagar,
                        TotalCompensacionIsr,
                        TotalCompensacionIva,
                        IsrRemanente,
                        IvaRemanente,
                        Observaciones,
                        CreatedAt,
                        CreatedBy,
                        UpdatedAt,
                        UpdatedBy
                    )
                    VALUES
                    (
                        @EmpresaFiscalId,
                        @FolioDeclaracion,
                        @FechaPresentacion,
                        @Ejercicio,
                        @Periodo,
                        @IvaFavor,
                        @IvaContra,
                        @IsrPagar,
                        @IepsPagar,
                        @TotalCompensacionIsr,
                        @TotalCompensacionIva,
                        @IsrRemanente,
                        @IvaRemanente,
                        @Observaciones,
                        @CreatedAt,
                        @CreatedBy,
                        @UpdatedAt,
                        @UpdatedBy
                    );
                    SELECT last_insert_rowid();
                    """,
                    entity,
                    transaction,
                    cancellationToken: cancellationToken));
            }
            else
            {
                // EmpresaFiscalId, CreatedAt and CreatedBy are left out of the SET list, so an
                // update cannot move a declaration to another company or change its creation data.
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE DeclaracionesPresentadas
                    SET FolioDeclaracion = @FolioDeclaracion,
                        FechaPresentacion = @FechaPresentacion,
                        Ejercicio = @Ejercicio,
                        Periodo = @Periodo,
                        IvaFavor = @IvaFavor,
                        IvaContra = @IvaContra,
                        IsrPagar = @IsrPagar,
                        IepsPagar = @IepsPagar,
                        TotalCompensacionIsr = @TotalCompensacionIsr,
                        TotalCompensacionIva = @TotalCompensacionIva,
                        IsrRemanente = @IsrRemanente,
                        IvaRemanente = @IvaRemanente,
                        Observaciones = @Observaciones,
                        UpdatedAt = @UpdatedAt,
                        UpdatedBy = @UpdatedBy
                    WHERE Id = @Id;
                    """,
                    entity,
                    transaction,
                    cancellationToken: cancellationToken));

                // All existing compensations are deleted so the inserts below can write the
                // entity's current list. Children dropped from Compensaciones disappear from the
                // table, and the ones kept are stored again as new rows.
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    DELETE FROM DeclaracionCompensaciones WHERE DeclaracionPresentadaId = @DeclaracionPresentadaId;
                    """,
                    new { DeclaracionPresentadaId = entity.Id },
                    transaction,
                    cancellationToken: cancellationToken));
            }

            foreach (var compensacion in entity.Compensaciones)
            {
                // Stamps the parent Id on each child. For a new declaration that Id is only known
                // after the insert above.
                compensacion.DeclaracionPresentadaId = entity.Id;
                await connection.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO DeclaracionCompensaciones
                    (
                        DeclaracionPresentadaId,
                        Impuesto,
                        FolioOrigen,
                        ImporteAplicado,
                        RemanentePosterior,
                        Observaciones,
                        CreatedAt,
                        CreatedBy,
                        UpdatedAt,
                        UpdatedBy
                    )
                    VALUES
                    (
                        @DeclaracionPresentadaId,
                        @Impuesto,
                        @FolioOrigen,
                        @ImporteAplicado,
                        @RemanentePosterior,
                        @Observaciones,
                        @CreatedAt,
                        @CreatedBy,
                        @UpdatedAt,
                        @UpdatedBy
                    );
                    """,
                    compensacion,
                    transaction,
                    cancellationToken: cancellationToken));
            }

            // Committing last makes the parent and its children visible together.
            transaction.Commit();
            return entity.Id;
        }
        catch
        {
            // Any failure, including cancellation, undoes every statement of this call before the
            // exception is rethrown unchanged.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deleting an id that does not exist affects no rows and raises no error.
    /// </summary>
    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        try
        {
            // Children are deleted first so no compensation is left pointing at a removed
            // declaration; both deletes commit or roll back together.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                DELETE FROM DeclaracionCompensaciones WHERE DeclaracionPresentadaId = @Id;
                """,
                new { Id = id },
                transaction,
                cancellationToken: cancellationToken));

            await connection.ExecuteAsync(new CommandDefinition(
                """
                DELETE FROM DeclaracionesPresentadas WHERE Id = @Id;
                """,
                new { Id = id },
                transaction,
                cancellationToken: cancellationToken));

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }
}
