/*
 * Fetches SAT metadata for a period: it registers a request, polls it, and once the request is
 * finished downloads each package, reads its texts and parses them into records. A process-wide
 * static map from query key to SAT request id lets a later call with the same query resume polling
 * instead of submitting again. Rejected, pending and failed states come back as a message-only
 * response rather than as exceptions.
 */
using System.Collections.Concurrent;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class RealSatMetadataService : ISatMetadataService
{
    // SAT refuses an identical request again (5005): a request still in process is followed up on the next call.
    private static readonly ConcurrentDictionary<string, string> PendingRequests = new();

    private readonly ICredencialSatRepository _credencialSatRepository;
    private readonly Func<string, string> _unprotectPassword;
    private readonly SatServiceOptions _options;

    public RealSatMetadataService(ICredencialSatRepository credencialSatRepository, Func<string, string> unprotectPassword, SatServiceOptions options)
    {
        _credencialSatRepository = credencialSatRepository;
        _unprotectPassword = unprotectPassword;
        _options = options;
    }

    public async Task<SatMetadataResponseDto> QueryMetadataAsync(MetadataQueryDto query, CancellationToken cancellationToken = default)
    {
        using var client = await SatDescargaMasivaClient.OpenAsync(_credencialSatRepository, _unprotectPassword, _options, query.EmpresaFiscalId, query.TipoDocumento == CfdiDocumentType.Retencion, cancellationToken).ConfigureAwait(false);
        // The key joins company, query type, document type, both dates as yyyyMMdd and the RFC
        // filter trimmed and upper-cased. Filters that differ only in case or surrounding spaces
        // therefore share one pending request, and a null filter leaves the last segment empty.
        var key = $"{query.EmpresaFiscalId}|{query.TipoConsulta}|{query.TipoDocumento}|{query.FechaInicial:yyyyMMdd}|{query.FechaFinal:yyyyMMdd}|{query.RfcFiltro?.Trim().ToUpperInvariant()}";
        if (!PendingRequests.TryGetValue(key, out var idSolicitud))
        {
            // The end is widened to 23:59:59 of FechaFinal so the whole final day is included. Any
            // status code other than 5000 returns at once and stores no pending id.
            var (id, codEstatus, mensaje) = await client.RequestAsync(query.TipoConsulta, query.RfcEmpresa, query.RfcFiltro, query.FechaInicial.Date, query.FechaFinal.Date.AddDays(1).AddSeconds(-1), "Metadata", cancellationToken).ConfigureAwait(false);
            if (codEstatus != "5000")
                return new SatMetadataResponseDto { Message = $"No fue posible registrar la solicitud de metadata en el SAT: {codEstatus} {mensaje}".Trim() };

            idSolicitud = id;
        }

        var verification = await client.PollAsync(idSolicitud, cancellationToken).ConfigureAwait(false);
        // Accepted or in-process requests are stored (or kept) under the key and reported as
        // pending. The caller must repeat the same query later to pick the request up again.
        if (verification.Estatus is SatRequestStatus.Aceptada or SatRequestStatus.EnProceso)
        {
            PendingRequests[key] = idSolicitud;
            return new SatMetadataResponseDto { Message = $"La solicitud de metadata {idSolicitud} sigue en proceso en el SAT; vuelve a consultar mas tarde. {verification.Message}" };
        }

        // Every other status clears the key, so the next call submits a new request. Only
        // Finalizada goes on to download.
        PendingRequests.TryRemove(key, out _);
        if (verification.Estatus != SatRequestStatus.Finalizada)
            return new SatMetadataResponseDto { Message = "No fue posible obtener la metadata del SAT. " + verification.Message };

        var texts = new List<string>();
        // Packages are downloaded one after another in the order SAT lists them, and each may
        // yield several texts.
        foreach (var paquete in verification.Paquetes)
            texts.AddRange(SatDescargaMasivaClient.ReadTexts(await client.DownloadAsync(paquete, cancellationToken).ConfigureAwait(false)));

        var records = texts.SelectMany(text => MetadataDownloadService.ParseMetadataText(text, query.TipoConsulta, query.TipoDocumento)).ToArray();
        // SourcePayload joins all raw texts with newlines, or is null when no package produced
        // text. The record count can be zero even when packages were downloaded.
        return new SatMetadataResponseDto
        {
            Message = $"Metadata SAT: {records.Length} registros en {verification.Paquetes.Count} paquete(s). {verification.Message}",
            SourcePayload = texts.Count == 0 ? null : string.Join(Environment.NewLine, texts),
            Records = records
        };
    }
}
