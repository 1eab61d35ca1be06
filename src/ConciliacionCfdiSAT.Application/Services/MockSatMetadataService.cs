/*
 * Produces fake SAT metadata that depends only on the query, so the same company, source, document
 * type and days always return the same UUIDs and amounts. It writes a "~" payload in
 * MetadataHeader order, one line per selected day. It then parses that payload with
 * MetadataDownloadService.ParseMetadataText, so the records are what a real payload with the same
 * text would give.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class MockSatMetadataService : ISatMetadataService
{
    private static readonly string[] Contrapartes = ["CAC010101AB1", "MOB020202CD2", "PRU030303EF3", "SEM040404GH4"];

    public Task<SatMetadataResponseDto> QueryMetadataAsync(MetadataQueryDto query, CancellationToken cancellationToken = default)
    {
        var rfc = query.RfcEmpresa.Trim().ToUpperInvariant();
        var emitido = query.TipoConsulta == CfdiSourceType.Emitido;
        var payload = new StringBuilder(MetadataDownloadService.MetadataHeader).AppendLine();

        // Each day of the range yields the same records for the same company, source and document type.
        for (var day = query.FechaInicial.Date; day <= query.FechaFinal.Date; day = day.AddDays(1))
        {
            var seed = SHA256.HashData(Encoding.UTF8.GetBytes($"{rfc}|{query.TipoConsulta}|{query.TipoDocumento}|{day:yyyyMMdd}"));
            // A day gets a line only when the first hash byte is divisible by 3, roughly one day
            // in three, and never more than one line per day.
            if (seed[0] % 3 != 0)
                continue;

            // With no RfcFiltro, a hash byte picks the counterparty from Contrapartes. With a
            // filter, every line uses the filter's RFC, so a filtered query never comes back empty
            // for lack of a match.
            var contraparte = string.IsNullOrWhiteSpace(query.RfcFiltro) ? Contrapartes[seed[1] % Contrapartes.Length] : query.RfcFiltro.Trim().ToUpperInvariant();
            var nombreContraparte = $"{(emitido ? "CLIENTE" : "PROVEEDOR")} MOCK {contraparte}";
            // Emission times fall between 08:00 and 17:59.
            var fecha = day.AddHours(8 + seed[2] % 10).AddMinutes(seed[3] % 60);
            // By operator precedence this is 500 + (0..39999) + (0..99)/100, so totals range from
            // 500.00 to 40499.99.
            var total = 500m + BitConverter.ToUInt16(seed, 4) % 40000 + seed[6] % 100 / 100m;
            var cancelado = seed[7] % 5 == 0;
            // A cancelled line gets status "0" and a cancellation three days after emission.
            // Retention documents get an empty effect, the others "E" or "I".
            var efecto = query.TipoDocumento == CfdiDocumentType.Retencion ? string.Empty : seed[8] % 5 == 0 ? "E" : "I";
            payload.AppendLine(string.Join('~',
                new Guid(seed.AsSpan(16, 16)).ToString().ToUpperInvariant(),
                emitido ? rfc : contraparte,
                emitido ? query.NombreEmpresa : nombreContraparte,
                emitido ? contraparte : rfc,
                emitido ? nombreContraparte : query.NombreEmpresa,
                "SAT970701NN3",
                fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                fecha.AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                total.ToString("0.00", CultureInfo.InvariantCulture),
                efecto,
                cancelado ? "0" : "1",
                cancelado ? fecha.AddDays(3).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty));
        }

        var text = payload.ToString();
        var records = MetadataDownloadService.ParseMetadataText(text, query.TipoConsulta, query.TipoDocumento);
        return Task.FromResult(new SatMetadataResponseDto
        {
            IsMock = true,
            Message = $"Metadata simulada: {records.Count} registros.",
            SourcePayload = text,
            Records = records
        });
    }
}
