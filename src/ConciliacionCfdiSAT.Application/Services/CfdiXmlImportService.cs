/*
 * Imports CFDI XML files from a local folder tree, including XML entries inside ZIP archives.
 * ReadCandidates yields each candidate's name and bytes lazily. ImportDirectoryAsync parses each
 * candidate and skips UUIDs already stored and files for another RFC. It writes the bytes as
 * UUID.xml into the destination folder and creates a pending CfdiXml row, linked to matching
 * metadata when there is one. Every candidate found but not imported counts as omitted in the log
 * entry and the returned totals.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class CfdiXmlImportService : ICfdiXmlImportService
{
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly IProcessLogService _processLogService;

    public CfdiXmlImportService(
        ICfdiXmlRepository cfdiXmlRepository,
        ICfdiMetadataRepository cfdiMetadataRepository,
        IProcessLogService processLogService)
    {
        _cfdiXmlRepository = cfdiXmlRepository;
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _processLogService = processLogService;
    }

    public async Task<XmlImportResultDto> ImportDirectoryAsync(long empresaFiscalId, string sourceDirectory, string destinationXmlDirectory, CfdiSourceType tipoConsulta, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var emitido = tipoConsulta == CfdiSourceType.Emitido;
        // Kept once a non-null RFC is found. While the lookup yields null, it is tried again for
        // the next file without metadata.
        string? rfcEmpresa = null;
        int found = 0, imported = 0;
        Directory.CreateDirectory(destinationXmlDirectory);

        foreach (var (name, content) in ReadCandidates(sourceDirectory))
        {
            found++;
            try
            {
                var descriptor = XmlDocumentInspector.Inspect(XDocument.Load(new MemoryStream(content)), name);
                // The lookup takes only the UUID, with no company id. A hit skips the file, which
                // then counts as omitted.
                if (await _cfdiXmlRepository.GetByUuidAsync(descriptor.Uuid, cancellationToken) is not null)
                    continue;

                var metadata = await _cfdiMetadataRepository.GetByUuidAsync(empresaFiscalId, descriptor.Uuid, tipoConsulta, cancellationToken, null);
                if (metadata is null)
                {
                    // The company RFC is not a parameter: it is taken from the company's stored metadata of that source.
                    rfcEmpresa ??= (await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, descriptor.FechaEmision.Year, 0, tipoConsulta, cancellationToken, null))
                        .Select(item => emitido ? item.RFCEmisor : item.RFCReceptor).FirstOrDefault();
                    // If no RFC is known yet, the file is accepted. Otherwise an emitted file must
                    // carry that RFC as issuer and a received file as receiver, compared without
                    // regard to case.
                    if (rfcEmpresa is not null && !rfcEmpresa.Equals(emitido ? descriptor.RfcEmisor : descriptor.RfcReceptor, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                var rutaXml = Path.Combine(destinationXmlDirectory, descriptor.Uuid + ".xml");
                // The file is written before its row is created, so a stored RutaXml points to a
                // file already on disk.
                await File.WriteAllBytesAsync(rutaXml, content, cancellationToken);
                await _cfdiXmlRepository.CreateAsync(NewPendingXml(empresaFiscalId, metadata, descriptor, rutaXml, usuario), cancellationToken);
                imported++;
            }
            catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException)
            {
            }
        }

        // For example, 12 found and 9 imported gives Omitidos 3 and a ConAdvertencias log entry.
        // An empty folder gives 0 of 0 and Exitoso.
        var message = $"Se importaron {imported} XML de {found} encontrados. Omitidos: {found - imported}.";
        await _processLogService.RegisterAsync(SystemModuleType.DescargaXml, "Importacion local XML", found == imported ? ProcessResultType.Exitoso : ProcessResultType.ConAdvertencias, message, startedAt, DateTime.Now, usuario, cancellationToken);
        return new XmlImportResultDto
        {
            TotalEncontrados = found,
            TotalImportados = imported,
            TotalOmitidos = found - imported,
            SourceDirectory = sourceDirectory,
            Message = message
        };
    }

    /// <summary>A new pending CfdiXml row for a CFDI or retention file (XmlProcessingService fills the rest).</summary>
    internal static CfdiXml NewPendingXml(long empresaFiscalId, CfdiMetadata? metadata, XmlDocumentDescriptor descriptor, string rutaXml, string usuario) => new()
    {
        EmpresaFiscalId = empresaFiscalId,
        CfdiMetadataId = metadata?.Id,
        UUID = descriptor.Uuid,
        RutaXml = rutaXml,
        VersionCfdi = descriptor.VersionCfdi,
        FechaEmision = descriptor.FechaEmision,
        Subtotal = descriptor.Subtotal,
        Total = descriptor.Total,
        Moneda = descriptor.Moneda,
        TipoCambio = descriptor.TipoCambio,
        TipoComprobante = descriptor.TipoComprobante,
        EstadoCfdi = MetadataDownloadService.NormalizeStatus(metadata?.EstatusComprobante) ?? "Vigente",
        XmlValido = true,
        Procesado = false,
        CreatedAt = DateTime.Now,
        CreatedBy = usuario
    };

    /// <summary>
    /// This is an iterator, so files are read only as the caller enumerates, and each ZIP stays
    /// open until all its XML entries are yielded. Files and entries with other extensions are
    /// ignored and never counted.
    /// </summary>
    private static IEnumerable<(string Name, byte[] Content)> ReadCandidates(string sourceDirectory)
    {
        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                yield return (file, File.ReadAllBytes(file));
            else if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = TryOpenZip(file);
                if (zip is null)
                {
                    // A damaged archive is counted and then omitted like an unreadable XML.
                    yield return (file, []);
                    continue;
                }

                foreach (var entry in zip.Entries.Where(entry => entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    using var stream = new MemoryStream();
                    // Each entry is copied fully into memory before the yield, so the caller gets
                    // a standalone byte array after the entry stream is closed.
                    using (var entryStream = entry.Open())
                        entryStream.CopyTo(stream);
                    // The name joins the archive path and the entry path, and is only used as the
                    // name passed to XmlDocumentInspector.
                    yield return (Path.Combine(file, entry.FullName), stream.ToArray());
                }
            }
        }
    }

    private static ZipArchive? TryOpenZip(string file)
    {
        try
        {
            return ZipFile.OpenRead(file);
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException maps to null. Other errors, such as access failures,
            // propagate out of the enumeration and so out of ImportDirectoryAsync.
            return null;
        }
    }
}
