/*
 * Drives SAT mass download of CFDI XML through three separate calls: create a request, check its
 * status, and download its packages to disk as ZIP files. Each call opens its own authenticated
 * client. On creation the retenciones service is chosen from the document type; afterwards it
 * comes from an explicit flag, so the caller must pass the same choice used for the request. A
 * package that fails to download is reported in the message and does not stop the others.
 */
using System.IO.Compression;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

// Package contract (Mock and Real): each package is a ZIP written into zipDirectory (RutaZip, EstatusPaquete = Descargado); XmlDownloadService unpacks it into xmlDirectory.
public sealed class RealSatXmlDownloadService : ISatXmlDownloadService
{
    private readonly ICredencialSatRepository _credencialSatRepository;
    private readonly Func<string, string> _unprotectPassword;
    private readonly SatServiceOptions _options;

    public RealSatXmlDownloadService(ICredencialSatRepository credencialSatRepository, Func<string, string> unprotectPassword, SatServiceOptions options)
    {
        _credencialSatRepository = credencialSatRepository;
        _unprotectPassword = unprotectPassword;
        _options = options;
    }

    public async Task<SatXmlRequestDto> CreateRequestAsync(XmlDownloadQueryDto query, CancellationToken cancellationToken = default)
    {
        using var client = await OpenAsync(query.EmpresaFiscalId, query.TipoDocumento == CfdiDocumentType.Retencion, cancellationToken).ConfigureAwait(false);
        // The range runs from the start of FechaInicial to 23:59:59 of FechaFinal. Status code
        // 5000 maps to Aceptada; any other code maps to Rechazada, with SAT's code and text in the
        // message.
        var (idSolicitud, codEstatus, mensaje) = await client.RequestAsync(query.TipoConsulta, query.RfcEmpresa, query.RfcFiltro, query.FechaInicial.Date, query.FechaFinal.Date.AddDays(1).AddSeconds(-1), "CFDI", cancellationToken).ConfigureAwait(false);
        return new SatXmlRequestDto
        {
            SolicitudSatId = idSolicitud,
            EstatusSolicitud = codEstatus == "5000" ? SatRequestStatus.Aceptada : SatRequestStatus.Rechazada,
            Message = codEstatus == "5000" ? $"Solicitud XML {idSolicitud} aceptada por el SAT." : $"El SAT rechazo la solicitud XML: {codEstatus} {mensaje}".Trim(),
            RequestedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Polls once and passes SAT's status and message through unchanged. RequestedAt holds the time
    /// of this check, not of the original request.
    /// </summary>
    public async Task<SatXmlRequestDto> GetRequestStatusAsync(long empresaFiscalId, string solicitudSatId, CancellationToken cancellationToken = default, bool useRetencionesService = false)
    {
        using var client = await OpenAsync(empresaFiscalId, useRetencionesService, cancellationToken).ConfigureAwait(false);
        var verification = await client.PollAsync(solicitudSatId, cancellationToken).ConfigureAwait(false);
        return new SatXmlRequestDto
        {
            SolicitudSatId = solicitudSatId,
            EstatusSolicitud = verification.Estatus,
            Message = verification.Message,
            RequestedAt = DateTime.Now
        };
    }

    public async Task<SatXmlPackageResponseDto> DownloadPackagesAsync(long empresaFiscalId, SatXmlRequestDto request, IReadOnlyCollection<SatMetadataRecordDto> metadataRecords, string zipDirectory, string xmlDirectory, CancellationToken cancellationToken = default, bool useRetencionesService = false)
    {
        using var client = await OpenAsync(empresaFiscalId, useRetencionesService, cancellationToken).ConfigureAwait(false);
        // The package ids come from VerifyAsync. An empty list yields an empty package collection
        // and a "0 de 0" message, but the ZIP directory is still created.
        var verification = await client.VerifyAsync(request.SolicitudSatId, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(zipDirectory);
        var packages = new List<SatXmlPackageDto>();
        var errors = new List<string>();
        foreach (var idPaquete in verification.Paquetes)
        {
            // Each package starts as Error and switches to Descargado only after its ZIP is
            // written and opened. A failure at any step leaves it in the list with status Error
            // and no RutaZip.
            var package = new SatXmlPackageDto { IdentificadorPaquete = idPaquete, EstatusPaquete = PackageStatus.Error };
            try
            {
                // The ZIP is named after the package id, and writing it replaces any existing file
                // with the same name.
                var rutaZip = Path.Combine(zipDirectory, idPaquete + ".zip");
                await File.WriteAllBytesAsync(rutaZip, await client.DownloadAsync(idPaquete, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                // Counts entries whose name ends in .xml, ignoring case. If the archive cannot be
                // opened, the exception marks the package as failed even though the file is
                // already on disk.
                using (var zip = ZipFile.OpenRead(rutaZip))
                    package.TotalArchivosXml = zip.Entries.Count(entry => entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));

                package.RutaZip = rutaZip;
                package.EstatusPaquete = PackageStatus.Descargado;
                package.FechaDescarga = DateTime.Now;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Each error is recorded as "id: message". When cancellation was requested the
                // exception is not caught, so the list built so far is not returned.
                errors.Add($"{idPaquete}: {ex.Message}");
            }

            // Failed packages are added too, so Packages holds one entry per id that SAT listed.
            packages.Add(package);
        }

        // The downloaded count is packages minus errors; for example, 3 packages with 1 failure
        // give "2 de 3". The XML total includes only packages that got as far as counting their
        // entries.
        return new SatXmlPackageResponseDto
        {
            Message = $"Paquetes SAT descargados: {packages.Count - errors.Count} de {verification.Paquetes.Count}. XML: {packages.Sum(item => item.TotalArchivosXml)}." + (errors.Count > 0 ? " No fue posible descargar " + string.Join("; ", errors) : string.Empty),
            Packages = packages
        };
    }

    /// <summary>
    /// Shared helper so that all three operations open the client the same way, with this service's
    /// repository, password unprotector and options.
    /// </summary>
    private Task<SatDescargaMasivaClient> OpenAsync(long empresaFiscalId, bool retenciones, CancellationToken cancellationToken) =>
        SatDescargaMasivaClient.OpenAsync(_credencialSatRepository, _unprotectPassword, _options, empresaFiscalId, retenciones, cancellationToken);
}
