/*
 * Persistence for SAT download requests: create, update, fetch by id, find the latest match for a
 * set of criteria, and list requests in a date window for one request type.
 */
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface ISolicitudDescargaRepository
{
    Task<long> CreateAsync(SolicitudDescarga entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(SolicitudDescarga entity, CancellationToken cancellationToken = default);

    Task<SolicitudDescarga?> GetByIdAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The criteria are company, request type, source type, both dates and the RFC filter;
    /// incluyeRetenciones defaults to false and sits after the token, so callers pass it by name.
    /// </summary>
    Task<SolicitudDescarga?> GetLatestByCriteriaAsync(
        long empresaFiscalId,
        SatRequestType tipoSolicitud,
        CfdiSourceType tipoConsulta,
        DateTime fechaInicial,
        DateTime fechaFinal,
        string rfcFiltro,
        CancellationToken cancellationToken = default,
        bool incluyeRetenciones = false);

    /// <summary>
    /// Parameter order differs from the lookup above: the dates come before tipoSolicitud, and
    /// there is no source-type or RFC filter.
    /// </summary>
    Task<IReadOnlyCollection<SolicitudDescarga>> GetByPeriodAsync(
        long empresaFiscalId,
        DateTime fechaInicial,
        DateTime fechaFinal,
        SatRequestType tipoSolicitud,
        CancellationToken cancellationToken = default);
}
