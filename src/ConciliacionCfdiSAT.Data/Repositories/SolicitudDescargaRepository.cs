/*
 * Saves and reads download request rows in SolicitudesDescarga through Dapper. Each method opens
 * its own connection through the base class and disposes it when the method ends. Entity
 * properties bind to the SQL parameters by matching names, and inserts return the new Id from
 * SQLite's last_insert_rowid().
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Data.Abstractions;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;
using Dapper;

namespace ConciliacionCfdiSAT.Data.Repositories
{
    public sealed class SolicitudDescargaRepository : DapperRepositoryBase, ISolicitudDescargaRepository
    {
        public SolicitudDescargaRepository(IDbConnectionFactory dbConnectionFactory)
            : base(dbConnectionFactory)
        {
        }

        public async Task<long> CreateAsync(SolicitudDescarga entity, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            // The INSERT and the SELECT run in one command on the same connection, so
            // last_insert_rowid() returns the row just inserted.
            const string sql = @"INSERT INTO SolicitudesDescarga (EmpresaFiscalId, TipoSolicitud, TipoConsulta, IncluyeRetenciones, FechaInicial, FechaFinal, RfcFiltro, SolicitudSatId, EstatusSolicitud, FechaSolicitud, FechaActualizacion, MensajeSat, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
VALUES (@EmpresaFiscalId, @TipoSolicitud, @TipoConsulta, @IncluyeRetenciones, @FechaInicial, @FechaFinal, @RfcFiltro, @SolicitudSatId, @EstatusSolicitud, @FechaSolicitud, @FechaActualizacion, @MensajeSat, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy);
SELECT last_insert_rowid();";

            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Changes only the SAT response fields and the update audit fields; the company, dates,
        /// filters and creation audit stay as first inserted. If no row has the entity's Id,
        /// nothing is updated and no error is raised.
        /// </summary>
        public async Task UpdateAsync(SolicitudDescarga entity, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            const string sql = @"UPDATE SolicitudesDescarga
SET SolicitudSatId = @SolicitudSatId,
    EstatusSolicitud = @EstatusSolicitud,
    FechaActualizacion = @FechaActualizacion,
    MensajeSat = @MensajeSat,
    UpdatedAt = @UpdatedAt,
    UpdatedBy = @UpdatedBy
WHERE Id = @Id;";

            await connection.ExecuteAsync(new CommandDefinition(sql, entity, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns null when no row has that Id.
        /// </summary>
        public async Task<SolicitudDescarga?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            const string sql = "SELECT * FROM SolicitudesDescarga WHERE Id = @Id LIMIT 1;";
            return await connection.QuerySingleOrDefaultAsync<SolicitudDescarga>(new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns the newest request, by highest Id, whose criteria all match exactly, or null if
        /// none do.
        /// </summary>
        public async Task<SolicitudDescarga?> GetLatestByCriteriaAsync(
            long empresaFiscalId,
            SatRequestType tipoSolicitud,
            CfdiSourceType tipoConsulta,
            DateTime fechaInicial,
            DateTime fechaFinal,
            string rfcFiltro,
            CancellationToken cancellationToken = default,
            bool incluyeRetenciones = false)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            const string sql = @"SELECT *
FROM SolicitudesDescarga
WHERE EmpresaFiscalId = @EmpresaFiscalId
  AND TipoSolicitud = @TipoSolicitud
  AND TipoConsulta = @TipoConsulta
  AND IncluyeRetenciones = @IncluyeRetenciones
  AND FechaInicial = @FechaInicial
  AND FechaFinal = @FechaFinal
  AND IFNULL(RfcFiltro, '') = IFNULL(@RfcFiltro, '')
ORDER BY Id DESC
LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<SolicitudDescarga>(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                TipoSolicitud = tipoSolicitud,
                TipoConsulta = tipoConsulta,
                IncluyeRetenciones = incluyeRetenciones,
                FechaInicial = fechaInicial.Date,
                FechaFinal = fechaFinal.Date,
                RfcFiltro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant()
            }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns requests whose whole range lies inside the given range, newest FechaSolicitud
        /// first. Unlike GetLatestByCriteriaAsync, the dates are passed with their time of day.
        /// </summary>
        public async Task<IReadOnlyCollection<SolicitudDescarga>> GetByPeriodAsync(long empresaFiscalId, DateTime fechaInicial, DateTime fechaFinal, SatRequestType tipoSolicitud, CancellationToken cancellationToken = default)
        {
            using var connection = await OpenConnectionAsync(cancellationToken);

            const string sql = @"SELECT *
FROM SolicitudesDescarga
WHERE EmpresaFiscalId = @EmpresaFiscalId
  AND TipoSolicitud = @TipoSolicitud
  AND FechaInicial >= @FechaInicial
  AND FechaFinal <= @FechaFinal
ORDER BY FechaSolicitud DESC;";

            var items = await connection.QueryAsync<SolicitudDescarga>(new CommandDefinition(sql, new
            {
                EmpresaFiscalId = empresaFiscalId,
                FechaInicial = fechaInicial,
                FechaFinal = fechaFinal,
                TipoSolicitud = tipoSolicitud
            }, cancellationToken: cancellationToken));

            // The result is copied into an array so the method returns an IReadOnlyCollection.
            return items.ToArray();
        }
    }
}
