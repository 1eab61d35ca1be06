/*
 * Brings CFDI metadata into the repository from three sources: a SAT metadata service query, local
 * .txt/.zip files, and records already fetched from the portal. Stored metadata can also be read
 * back as record DTOs. Every write path goes through PersistAsync, which drops duplicate UUIDs.
 * For rows already stored under the same company, source type and document type, it changes only
 * status and cancellation date; it bulk-inserts the rest. The raw text is kept on disk as a saved
 * payload or a timestamped file copy, and that path is stored on new rows. ExecuteAsync,
 * ImportFromFilesAsync and PersistPortalRecordsAsync each write one SAT log entry through
 * LogAsync.
 */
using System.Globalization;
using System.IO.Compression;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class MetadataDownloadService : IMetadataDownloadService
{
    /// <summary>
    /// Column names of the "~" layout in the order the mock service writes them. ParseMetadataText
    /// finds columns by name, ignoring case, so text with another column order still parses as long
    /// as it has a Uuid column.
    /// </summary>
    public const string MetadataHeader = "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion";

    private readonly ISatMetadataService _satMetadataService;
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    /// <summary>
    /// Receives the single log entry written by each public download or import call, with its start
    /// and end times.
    /// </summary>
    private readonly IBitacoraSatRepository _bitacoraSatRepository;

    public MetadataDownloadService(
        ISatMetadataService satMetadataService,
        ICfdiMetadataRepository cfdiMetadataRepository,
        IBitacoraSatRepository bitacoraSatRepository)
    {
        _satMetadataService = satMetadataService;
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _bitacoraSatRepository = bitacoraSatRepository;
    }

    /// <summary>
    /// Queries the metadata service, saves its raw payload to storageDirectory when there is one,
    /// and persists the records with origin Mock or SatMetadata according to response.IsMock. The
    /// service's message is put in front of the persistence summary, e.g. "Metadata simulada: 3
    /// registros. Recibidos: 3. Nuevos: 1. ...".
    /// </summary>
    public async Task<MetadataDownloadResultDto> ExecuteAsync(MetadataQueryDto query, string storageDirectory, string usuario, CancellationToken cancellationToken = default)
    {
        // Taken before the query so the log entry's FechaInicio covers the whole download,
        // including the SAT call.
        var startedAt = DateTime.Now;
        try
        {
            var response = await _satMetadataService.QueryMetadataAsync(query, cancellationToken);
            var sourceFile = SavePayload(storageDirectory, query, response.SourcePayload);
            var result = await PersistAsync(query, response.Records, response.IsMock ? DownloadOriginType.Mock : DownloadOriginType.SatMetadata, sourceFile, usuario, cancellationToken);
            result.IsMock = response.IsMock;
            // Trim drops the joining space when the service returned an empty message.
            result.Message = $"{response.Message} {result.Message}".Trim();
            await LogAsync("Descarga metadata SAT", ProcessResultType.Exitoso, result.Message, startedAt, usuario, cancellationToken);
            return result;
        }
        catch (Exception ex)
        {
            // CancellationToken.None keeps an already cancelled token from also cancelling the
            // error entry. The exception is then rethrown unchanged to the caller.
            await LogAsync("Descarga metadata SAT", ProcessResultType.Error, "No fue posible descargar metadata SAT: " + ex.Message, startedAt, usuario, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Folders in selectedPaths are searched recursively, and only paths ending in .txt or .zip
    /// (any case) are kept. Other paths are dropped without counting as unreadable. Each file is
    /// parsed, filtered to the query, copied into storageDirectory and persisted by its own
    /// PersistAsync call before the next file is read.
    /// </summary>
    public async Task<MetadataDownloadResultDto> ImportFromFilesAsync(MetadataQueryDto query, IReadOnlyCollection<string> selectedPaths, string storageDirectory, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var files = selectedPaths
            .SelectMany(path => Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : [path])
            .Where(path => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var records = new List<SatMetadataRecordDto>();
        var copies = new List<string>();
        // Totals are summed across files. unreadable counts files that threw IOException,
        // InvalidDataException (such as a corrupt ZIP) or UnauthorizedAccessException; any other
        // exception leaves the method before the log entry is written.
        int inserted = 0, updated = 0, skipped = 0, unreadable = 0;

        foreach (var file in files)
        {
            try
            {
                // A ZIP contributes every .txt entry inside it, and a plain file is read as one
                // text. Rows are labelled with the query's source and document type, not with
                // anything in the file.
                var texts = file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? ReadZipTexts(file) : [File.ReadAllText(file)];
                var fileRecords = texts
                    .SelectMany(text => ParseMetadataText(text, query.TipoConsulta, query.TipoDocumento))
                    .Where(record => BelongsToQuery(query, record))
                    .ToArray();
                // Files with no matching rows are neither copied nor persisted, and they are left
                // out of the file count in the message.
                if (fileRecords.Length == 0)
                    continue;

                Directory.CreateDirectory(storageDirectory);
                // The millisecond timestamp prefix keeps copies of same-named files from different
                // folders apart. If two copies still get the same name, overwrite=true replaces
                // the earlier one.
                var copy = Path.Combine(storageDirectory, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Path.GetFileName(file)}");
                File.Copy(file, copy, true);
                copies.Add(copy);
                var partial = await PersistAsync(query, fileRecords, DownloadOriginType.ImportacionLocal, copy, usuario, cancellationToken);
                // Duplicates are removed only within a file. A UUID present in two files therefore
                // appears twice in records and TotalReceived; the second PersistAsync finds it
                // already stored and counts it as updated or unchanged.
                records.AddRange(partial.Records);
                inserted += partial.TotalInserted;
                updated += partial.TotalUpdated;
                skipped += partial.TotalSkipped;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                unreadable++;
            }
        }

        var message = $"Se importaron {inserted} registros nuevos de {records.Count} leidos en {copies.Count} archivo(s) de metadata. Actualizados: {updated}. Sin cambios: {skipped}. Archivos no legibles: {unreadable}.";
        // Any unreadable file turns the log result into ConAdvertencias, even if other files were
        // imported.
        await LogAsync("Importacion metadata local", unreadable == 0 ? ProcessResultType.Exitoso : ProcessResultType.ConAdvertencias, message, startedAt, usuario, cancellationToken);
        // SourceFilePath is the one copy when a single file was imported, the storage directory
        // when several were, and null when none matched.
        return new MetadataDownloadResultDto
        {
            Records = records,
            TotalReceived = records.Count,
            TotalInserted = inserted,
            TotalUpdated = updated,
            TotalSkipped = skipped,
            SourceFilePath = copies.Count == 1 ? copies[0] : copies.Count > 1 ? storageDirectory : null,
            Message = message
        };
    }

    /// <summary>
    /// Takes records the caller has already parsed, saves sourcePayload with the same naming as
    /// ExecuteAsync, and stores new rows with origin PortalCiec.
    /// </summary>
    public async Task<MetadataDownloadResultDto> PersistPortalRecordsAsync(MetadataQueryDto query, IReadOnlyCollection<SatMetadataRecordDto> records, string storageDirectory, string usuario, string sourcePayload, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var sourceFile = SavePayload(storageDirectory, query, sourcePayload);
        var result = await PersistAsync(query, records, DownloadOriginType.PortalCiec, sourceFile, usuario, cancellationToken);
        result.Message = "Metadata del portal SAT guardada. " + result.Message;
        await LogAsync("Metadata portal SAT", ProcessResultType.Exitoso, result.Message, startedAt, usuario, cancellationToken);
        return result;
    }

    /// <summary>
    /// Passes every filter to the repository as given and maps each stored row through ToRecord.
    /// tipoDocumento defaults to Cfdi.
    /// </summary>
    public async Task<IReadOnlyCollection<SatMetadataRecordDto>> GetStoredAsync(long empresaFiscalId, DateTime fechaInicial, DateTime fechaFinal, CfdiSourceType tipoConsulta, string rfcFiltro, CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = CfdiDocumentType.Cfdi)
    {
        var items = await _cfdiMetadataRepository.GetByRangeAsync(empresaFiscalId, fechaInicial, fechaFinal, tipoConsulta, rfcFiltro, cancellationToken, tipoDocumento);
        return items.Select(ToRecord).ToArray();
    }

    /// <summary>Parses SAT metadata text (the "~" layout of web-service packages and portal downloads), columns found by header name.</summary>
    public static IReadOnlyList<SatMetadataRecordDto> ParseMetadataText(string text, CfdiSourceType tipoConsulta, CfdiDocumentType tipoDocumento)
    {
        // Trimming also strips the '\r' of CRLF text. The BOM is removed from each line so that a
        // UTF-8 BOM before the header cannot hide the Uuid column. Blank lines are dropped.
        var lines = text.Split('\n').Select(line => line.Trim().TrimStart('\uFEFF')).Where(line => line.Length > 0).ToArray();
        var header = lines.FirstOrDefault()?.Split('~').Select(name => name.Trim()).ToArray() ?? [];
        // Only the first non-blank line is taken as the header. Text without a Uuid column in any
        // case yields no records instead of an error.
        if (!header.Contains("Uuid", StringComparer.OrdinalIgnoreCase))
            return [];

        var records = new List<SatMetadataRecordDto>();
        foreach (var line in lines.Skip(1))
        {
            var values = line.Split('~');
            // Matches cells to header names by position. Missing trailing cells become empty,
            // extra cells are ignored, and a repeated column name keeps its first occurrence. E.g.
            // header "Uuid~Monto" with row "abc" gives Uuid=abc, Monto="".
            var row = header.Select((name, index) => (name, value: index < values.Length ? values[index].Trim() : string.Empty))
                .DistinctBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(item => item.name, item => item.value, StringComparer.OrdinalIgnoreCase);
            // FechaEmision is required, so rows without a UUID or with an emission date that does
            // not parse are skipped without error.
            if (Field(row, "Uuid") is not { } uuid || ParseDate(Field(row, "FechaEmision")) is not { } fechaEmision)
                continue;

            // UUID and RFCs are upper-cased, and empty fields become null (RFCs become an empty
            // string). Monto has "$" removed and is parsed invariantly with NumberStyles.Any, so
            // "$1,234.50" gives 1234.50; an amount that does not parse becomes 0.
            records.Add(new SatMetadataRecordDto
            {
                TipoConsulta = tipoConsulta,
                TipoDocumento = tipoDocumento,
                UUID = uuid.ToUpperInvariant(),
                RFCEmisor = Field(row, "RfcEmisor")?.ToUpperInvariant() ?? string.Empty,
                NombreEmisor = Field(row, "NombreEmisor"),
                RFCReceptor = Field(row, "RfcReceptor")?.ToUpperInvariant() ?? string.Empty,
                NombreReceptor = Field(row, "NombreReceptor"),
                PacCertifico = Field(row, "RfcPac"),
                FechaEmision = fechaEmision,
                FechaCertificacion = ParseDate(Field(row, "FechaCertificacionSat")),
                Total = decimal.TryParse(Field(row, "Monto")?.Replace("$", string.Empty), NumberStyles.Any, CultureInfo.InvariantCulture, out var total) ? total : 0m,
                EfectoComprobante = Field(row, "EfectoComprobante"),
                EstatusComprobante = NormalizeStatus(Field(row, "Estatus")),
                FechaCancelacion = ParseDate(Field(row, "FechaCancelacion"))
            });
        }

        return records;
    }

    /// <summary>SAT encodes the status as 1 (vigente) / 0 (cancelado); stored as "Vigente" / "Cancelado".</summary>
    public static string? NormalizeStatus(string? estatus) => estatus?.Trim() switch
    {
        null or "" => null,
        "1" => "Vigente",
        "0" => "Cancelado",
        var value when value.StartsWith("cancel", StringComparison.OrdinalIgnoreCase) => "Cancelado",
        var value when value.StartsWith("vigente", StringComparison.OrdinalIgnoreCase) => "Vigente",
        var value => value
    };

    /// <summary>
    /// Copies an entity's fields one-to-one into a record DTO. It is visible to other classes in
    /// the assembly.
    /// </summary>
    internal static SatMetadataRecordDto ToRecord(CfdiMetadata item) => new()
    {
        TipoConsulta = item.TipoConsulta,
        TipoDocumento = item.TipoDocumento,
        UUID = item.UUID,
        RFCEmisor = item.RFCEmisor,
        RFCReceptor = item.RFCReceptor,
        NombreEmisor = item.NombreEmisor,
        NombreReceptor = item.NombreReceptor,
        FechaEmision = item.FechaEmision,
        FechaCertificacion = item.FechaCertificacion,
        PacCertifico = item.PacCertifico,
        Total = item.Total,
        EfectoComprobante = item.EfectoComprobante,
        EstatusComprobante = item.EstatusComprobante,
        FechaCancelacion = item.FechaCancelacion
    };

    /// <summary>
    /// Blank UUIDs are dropped, and duplicates keep their first occurrence when compared trimmed
    /// and upper-cased. Existing rows are loaded 500 UUIDs per repository call. Matching records
    /// can change only status and cancellation date, and the rest go into one CreateManyAsync call.
    /// Unchanged = unique − new − updated, e.g. 10 unique, 4 new, 1 changed gives 5 unchanged.
    /// </summary>
    private async Task<MetadataDownloadResultDto> PersistAsync(MetadataQueryDto query, IEnumerable<SatMetadataRecordDto> records, DownloadOriginType origen, string? sourceFile, string usuario, CancellationToken cancellationToken)
    {
        var unique = records.Where(record => !string.IsNullOrWhiteSpace(record.UUID)).DistinctBy(record => record.UUID.Trim().ToUpperInvariant()).ToArray();
        var existing = new Dictionary<string, CfdiMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in unique.Chunk(500))
        {
            // The lookup uses the query's TipoConsulta and TipoDocumento, not the records' own. A
            // UUID stored under another source or document type is therefore treated as new here.
            var stored = await _cfdiMetadataRepository.GetByUuidsAsync(query.EmpresaFiscalId, chunk.Select(record => record.UUID), query.TipoConsulta, cancellationToken, query.TipoDocumento);
            foreach (var item in stored)
                existing[item.UUID.Trim()] = item;
        }

        var actualizados = 0;
        foreach (var record in unique.Where(record => existing.ContainsKey(record.UUID.Trim())))
        {
            var item = existing[record.UUID.Trim()];
            var estatus = NormalizeStatus(record.EstatusComprobante);
            // An existing row stays as it is when the incoming status is missing, or when status
            // and cancellation date both already match. A changed cancellation date alone is
            // enough to trigger an update. Each update is a separate UpdateAsync call.
            if (estatus is null || (estatus == item.EstatusComprobante && record.FechaCancelacion == item.FechaCancelacion))
                continue;

            item.EstatusComprobante = estatus;
            item.FechaCancelacion = record.FechaCancelacion;
            item.UpdatedAt = DateTime.Now;
            item.UpdatedBy = usuario;
            await _cfdiMetadataRepository.UpdateAsync(item, cancellationToken);
            actualizados++;
        }

        // New rows store the UUID and RFCs trimmed and upper-cased, take Ejercicio and Mes from
        // FechaEmision, and carry the origin, the source file path and the user.
        var nuevos = unique.Where(record => !existing.ContainsKey(record.UUID.Trim())).Select(record => new CfdiMetadata
        {
            EmpresaFiscalId = query.EmpresaFiscalId,
            UUID = record.UUID.Trim().ToUpperInvariant(),
            TipoConsulta = query.TipoConsulta,
            TipoDocumento = query.TipoDocumento,
            RFCEmisor = record.RFCEmisor.Trim().ToUpperInvariant(),
            NombreEmisor = record.NombreEmisor,
            RFCReceptor = record.RFCReceptor.Trim().ToUpperInvariant(),
            NombreReceptor = record.NombreReceptor,
            FechaEmision = record.FechaEmision,
            FechaCertificacion = record.FechaCertificacion,
            PacCertifico = record.PacCertifico,
            Total = record.Total,
            EfectoComprobante = record.EfectoComprobante,
            EstatusComprobante = NormalizeStatus(record.EstatusComprobante),
            FechaCancelacion = record.FechaCancelacion,
            Ejercicio = record.FechaEmision.Year,
            Mes = record.FechaEmision.Month,
            OrigenDescarga = origen,
            FechaImportacion = DateTime.Now,
            ArchivoFuente = sourceFile,
            CreatedAt = DateTime.Now,
            CreatedBy = usuario
        }).ToArray();

        // The repository is not called when every record was already stored.
        if (nuevos.Length > 0)
            await _cfdiMetadataRepository.CreateManyAsync(nuevos, cancellationToken);

        return new MetadataDownloadResultDto
        {
            Records = unique,
            TotalReceived = unique.Length,
            TotalInserted = nuevos.Length,
            TotalUpdated = actualizados,
            TotalSkipped = unique.Length - nuevos.Length - actualizados,
            SourceFilePath = sourceFile,
            Message = $"Recibidos: {unique.Length}. Nuevos: {nuevos.Length}. Actualizados: {actualizados}. Sin cambios: {unique.Length - nuevos.Length - actualizados}."
        };
    }

    /// <summary>
    /// Every entry is filed under the DescargaMetadata module. FechaFin is taken when the entry is
    /// built, so the recorded span runs from startedAt to the end of the work being logged.
    /// </summary>
    private Task<long> LogAsync(string proceso, ProcessResultType resultado, string mensaje, DateTime startedAt, string usuario, CancellationToken cancellationToken)
    {
        return _bitacoraSatRepository.CreateAsync(new BitacoraSat
        {
            Modulo = SystemModuleType.DescargaMetadata,
            Proceso = proceso,
            Resultado = resultado,
            Mensaje = mensaje,
            FechaInicio = startedAt,
            FechaFin = DateTime.Now,
            CreatedAt = DateTime.Now,
            CreatedBy = usuario
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null without touching disk when the payload is null or blank, which leaves
    /// ArchivoFuente null on new rows. The name joins the upper-cased RFC, source, document type,
    /// the query range as yyyyMMdd and a millisecond timestamp. Each save gets its own file unless
    /// two happen in the same millisecond.
    /// </summary>
    private static string? SavePayload(string storageDirectory, MetadataQueryDto query, string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;

        Directory.CreateDirectory(storageDirectory);
        var path = Path.Combine(storageDirectory, $"Metadata_{query.RfcEmpresa.Trim().ToUpperInvariant()}_{query.TipoConsulta}_{query.TipoDocumento}_{query.FechaInicial:yyyyMMdd}_{query.FechaFinal:yyyyMMdd}_{DateTime.Now:yyyyMMddHHmmssfff}.txt");
        File.WriteAllText(path, payload);
        return path;
    }

    /// <summary>
    /// Reads every entry whose full path ends in .txt, including entries in folders inside the
    /// archive, as one string. StreamReader detects a BOM and otherwise assumes UTF-8. ToArray
    /// reads all entries before the archive is disposed.
    /// </summary>
    private static string[] ReadZipTexts(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        return zip.Entries
            .Where(entry => entry.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .Select(entry => { using var reader = new StreamReader(entry.Open()); return reader.ReadToEnd(); })
            .ToArray();
    }

    /// <summary>
    /// The company's own RFC is the issuer for Emitido queries and the receiver otherwise, and the
    /// counterparty is the other party. Ordinal comparisons run against the trimmed, upper-cased
    /// query values. The upper bound is midnight after FechaFinal's date, exclusive, so a
    /// FechaFinal of 15:00 still admits records up to the end of that day.
    /// </summary>
    private static bool BelongsToQuery(MetadataQueryDto query, SatMetadataRecordDto record)
    {
        var emitido = query.TipoConsulta == CfdiSourceType.Emitido;
        var propio = emitido ? record.RFCEmisor : record.RFCReceptor;
        var contraparte = emitido ? record.RFCReceptor : record.RFCEmisor;
        return propio == query.RfcEmpresa.Trim().ToUpperInvariant()
            && record.FechaEmision >= query.FechaInicial.Date
            && record.FechaEmision < query.FechaFinal.Date.AddDays(1)
            && (string.IsNullOrWhiteSpace(query.RfcFiltro) || contraparte == query.RfcFiltro.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// A missing column and an empty cell both come back as null.
    /// </summary>
    private static string? Field(Dictionary<string, string> row, string name) =>
        row.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

    /// <summary>
    /// Parses with the invariant culture and no style flags, which accepts forms like "yyyy-MM-dd
    /// HH:mm:ss" and "yyyy-MM-ddTHH:mm:ss". Null, blank or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
