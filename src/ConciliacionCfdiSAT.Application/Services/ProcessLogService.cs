/*
 * Records general process runs in the process log repository and reads back the latest ones as
 * one-line summaries. The caller supplies the module and both the start and end times.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class ProcessLogService : IProcessLogService
{
    private readonly IBitacoraProcesoRepository _bitacoraProcesoRepository;

    public ProcessLogService(IBitacoraProcesoRepository bitacoraProcesoRepository)
    {
        _bitacoraProcesoRepository = bitacoraProcesoRepository;
    }

    /// <summary>
    /// The local user is stored as both UsuarioLocal and CreatedBy. CreatedAt is the time of
    /// writing, separate from fechaFin.
    /// </summary>
    public Task<long> RegisterAsync(SystemModuleType modulo, string? proceso, ProcessResultType resultado, string mensaje, DateTime fechaInicio, DateTime fechaFin, string usuarioLocal, CancellationToken cancellationToken = default)
    {
        return _bitacoraProcesoRepository.CreateAsync(new BitacoraProceso
        {
            Modulo = modulo,
            Proceso = proceso,
            Resultado = resultado,
            Mensaje = mensaje,
            FechaInicio = fechaInicio,
            FechaFin = fechaFin,
            UsuarioLocal = usuarioLocal,
            CreatedAt = DateTime.Now,
            CreatedBy = usuarioLocal
        }, cancellationToken);
    }

    /// <summary>
    /// The repository decides which rows and in what order. Each row becomes its result plus a
    /// "yyyy-MM-dd HH:mm | module | process | message" line, and a null Proceso leaves that segment
    /// empty.
    /// </summary>
    public async Task<IReadOnlyCollection<ProcessExecutionResultDto>> GetLatestAsync(int top, CancellationToken cancellationToken = default)
    {
        var items = await _bitacoraProcesoRepository.GetLatestAsync(top, cancellationToken).ConfigureAwait(false);
        return items
            .Select(item => new ProcessExecutionResultDto
            {
                Resultado = item.Resultado,
                Mensaje = $"{item.FechaInicio:yyyy-MM-dd HH:mm} | {item.Modulo} | {item.Proceso} | {item.Mensaje}"
            })
            .ToArray();
    }
}
