/*
 * Persists PaquetesDescarga rows, each tied to a SolicitudDescargaId, through Dapper with one
 * connection per call. CreateAsync inserts a package and returns its Id. UpdateAsync rewrites its
 * status, paths, XML count and download date. GetBySolicitudIdAsync lists all packages that belong
 * to one request.
 */
using System.Collections.Generic;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories;

public sealed class PaqueteDescargaRepository : DapperRepositoryBase, IPaqueteDescargaRepository
{
    public PaqueteDescargaRepository(IDbConnectionFactory dbConnectionFactory)
        : base(dbConnectionFactory)
    {
    }

    /// <summary>
    /// Returns the Id from last_insert_rowid() without writing it back to entity.Id.
    /// </summary>
    public async Task<long> CreateAsync(PaqueteDescarga entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO PaquetesDescarga (SolicitudDescargaId, IdentificadorPaquete, EstatusPaquete, RutaZip, RutaDescompresion, TotalArchivosXml, FechaDescarga, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            VALUES (@SolicitudDescargaId, @IdentificadorPaquete, @EstatusPaquete, @RutaZip, @RutaDescompresion, @TotalArchivosXml, @FechaDescarga, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
            SELECT last_insert_rowid();
            """,
            entity,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// SolicitudDescargaId and IdentificadorPaquete are not in the SET list, so a package keeps its
    /// request and identifier. The row is matched by entity.Id, and an unknown Id updates nothing.
    /// </summary>
    public async Task UpdateAsync(PaqueteDescarga entity, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE PaquetesDescarga
            SET EstatusPaquete = @EstatusPaquete,
                RutaZip = @RutaZip,
                RutaDescompresion = @RutaDescompresion,
                TotalArchivosXml = @TotalArchivosXml,
                FechaDescarga = @FechaDescarga,
                UpdatedAt = @UpdatedAt,
                UpdatedBy = @UpdatedBy
            WHERE Id = @Id;
            """,
            entity,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The newest packages (highest Id) come first; a request with no packages yields an empty
    /// array, not null.
    /// </summary>
    public async Task<IReadOnlyCollection<PaqueteDescarga>> GetBySolicitudIdAsync(long solicitudDescargaId, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        var rows = await connection.QueryAsync<PaqueteDescarga>(new CommandDefinition(
            "SELECT * FROM PaquetesDescarga WHERE SolicitudDescargaId = @SolicitudDescargaId ORDER BY Id DESC;",
            new { SolicitudDescargaId = solicitudDescargaId },
            cancellationToken: cancellationToken));
        return rows.ToArray();
    }
}
