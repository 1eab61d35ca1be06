/*
 * Simulates the SAT XML download flow. A request is accepted at once, its status is always
 * Finalizada, and download writes ZIP packages of XML generated from metadata records. Records are
 * split 500 per package, and each package is named after the request id plus a two-digit sequence.
 * Each package holds one UUID.xml entry per record: a CFDI 4.0 comprobante or a retenciones 2.0
 * document, chosen by the record's TipoDocumento. Text values are XML-escaped, and amounts and
 * timestamps use invariant formatting.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

// Package contract (Mock and Real): each package is a ZIP written into zipDirectory (RutaZip, EstatusPaquete = Descargado); XmlDownloadService unpacks it into xmlDirectory.
public sealed class MockSatXmlDownloadService : ISatXmlDownloadService
{
    /// <summary>
    /// The product key for each document is picked by the UUID's first character code modulo the
    /// array length, so a given UUID always gets the same key.
    /// </summary>
    private static readonly string[] ClavesProdServ = ["84111506", "43211503", "78101802", "81112101", "50202306"];

    /// <summary>
    /// The id is "MOCK-" plus a random 32-hex GUID, so it differs on every call, unlike the
    /// metadata mock's UUIDs.
    /// </summary>
    public Task<SatXmlRequestDto> CreateRequestAsync(XmlDownloadQueryDto query, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new SatXmlRequestDto
        {
            SolicitudSatId = "MOCK-" + Guid.NewGuid().ToString("N").ToUpperInvariant(),
            EstatusSolicitud = SatRequestStatus.Aceptada,
            IsMock = true,
            Message = "Solicitud XML simulada aceptada.",
            RequestedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Reports any request id as finished, so a caller polling status can go to the download step
    /// after the first poll.
    /// </summary>
    public Task<SatXmlRequestDto> GetRequestStatusAsync(long empresaFiscalId, string solicitudSatId, CancellationToken cancellationToken = default, bool useRetencionesService = false)
    {
        return Task.FromResult(new SatXmlRequestDto
        {
            SolicitudSatId = solicitudSatId,
            EstatusSolicitud = SatRequestStatus.Finalizada,
            IsMock = true,
            Message = "Solicitud XML simulada terminada.",
            RequestedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Writes only into zipDirectory. An empty record list produces no packages and a message
    /// reporting zero.
    /// </summary>
    public Task<SatXmlPackageResponseDto> DownloadPackagesAsync(long empresaFiscalId, SatXmlRequestDto request, IReadOnlyCollection<SatMetadataRecordDto> metadataRecords, string zipDirectory, string xmlDirectory, CancellationToken cancellationToken = default, bool useRetencionesService = false)
    {
        Directory.CreateDirectory(zipDirectory);
        var packages = new List<SatXmlPackageDto>();
        // Package numbers start at 1, so ids end in _01, _02 and so on; from 100 on, the format
        // simply gets wider.
        foreach (var (chunk, index) in metadataRecords.Chunk(500).Select((chunk, index) => (chunk, index + 1)))
        {
            var identificador = $"{request.SolicitudSatId}_{index:00}";
            var rutaZip = Path.Combine(zipDirectory, identificador + ".zip");
            // ZipArchiveMode.Create refuses an existing file, so a reused request id would make
            // Open throw without this delete. Deleting a missing file does nothing.
            File.Delete(rutaZip);
            // The using block closes the archive before the package is recorded, so RutaZip points
            // at a finished file.
            using (var zip = ZipFile.Open(rutaZip, ZipArchiveMode.Create))
            {
                foreach (var record in chunk)
                {
                    // Writes UTF-8 without a BOM. Disposing the writer at the end of each
                    // iteration closes the entry before the next CreateEntry, because Create mode
                    // allows only one open entry.
                    using var writer = new StreamWriter(zip.CreateEntry(record.UUID.ToUpperInvariant() + ".xml").Open(), new UTF8Encoding(false));
                    writer.Write(record.TipoDocumento == CfdiDocumentType.Retencion ? BuildRetencion(record) : BuildCfdi(record));
                }
            }

            packages.Add(new SatXmlPackageDto
            {
                IdentificadorPaquete = identificador,
                EstatusPaquete = PackageStatus.Descargado,
                RutaZip = rutaZip,
                TotalArchivosXml = chunk.Length,
                FechaDescarga = DateTime.Now
            });
        }

        return Task.FromResult(new SatXmlPackageResponseDto
        {
            IsMock = true,
            Message = $"Paquetes simulados: {packages.Count}. XML: {metadataRecords.Count}.",
            Packages = packages
        });
    }

    /// <summary>
    /// Works back to a subtotal so that subtotal plus 16% minus 10% equals the total: 1060.00 gives
    /// subtotal 1000.00, IVA 160.00, ISR 100.00. ISR is taken as the remainder, so any rounding
    /// difference lands there and the amounts always add up to Total. Effect "E" becomes
    /// TipoDeComprobante E, anything else I, and Folio is the UUID's first 8 characters.
    /// </summary>
    private static string BuildCfdi(SatMetadataRecordDto record)
    {
        var subtotal = Math.Round(record.Total / 1.06m, 2);
        var iva = Math.Round(subtotal * 0.16m, 2);
        var isr = subtotal + iva - record.Total;
        var clave = ClavesProdServ[record.UUID[0] % ClavesProdServ.Length];
        return $"""
<?xml version="1.0" encoding="utf-8"?>
<cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Serie="MOCK" Folio="{record.UUID[..8]}" Fecha="{Timestamp(record.FechaEmision)}" SubTotal="{Amount(subtotal)}" Moneda="MXN" Total="{Amount(record.Total)}" TipoDeComprobante="{(record.EfectoComprobante == "E" ? "E" : "I")}" Exportacion="01" MetodoPago="PUE" FormaPago="03" LugarExpedicion="06000">
  <cfdi:Emisor Rfc="{Escape(record.RFCEmisor)}" Nombre="{Escape(record.NombreEmisor)}" RegimenFiscal="601"/>
  <cfdi:Receptor Rfc="{Escape(record.RFCReceptor)}" Nombre="{Escape(record.NombreReceptor)}" DomicilioFiscalReceptor="06000" RegimenFiscalReceptor="601" UsoCFDI="G03"/>
  <cfdi:Conceptos>
    <cfdi:Concepto ClaveProdServ="{clave}" Cantidad="1" ClaveUnidad="E48" Unidad="Servicio" Descripcion="Servicio simulado {clave}" ValorUnitario="{Amount(subtotal)}" Importe="{Amount(subtotal)}" ObjetoImp="02">
      <cfdi:Impuestos>
        <cfdi:Traslados><cfdi:Traslado Base="{Amount(subtotal)}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{Amount(iva)}"/></cfdi:Traslados>
        <cfdi:Retenciones><cfdi:Retencion Base="{Amount(subtotal)}" Impuesto="001" TipoFactor="Tasa" TasaOCuota="0.100000" Importe="{Amount(isr)}"/></cfdi:Retenciones>
      </cfdi:Impuestos>
    </cfdi:Concepto>
  </cfdi:Conceptos>
  <cfdi:Impuestos TotalImpuestosTrasladados="{Amount(iva)}" TotalImpuestosRetenidos="{Amount(isr)}">
    <cfdi:Retenciones><cfdi:Retencion Impuesto="001" Importe="{Amount(isr)}"/></cfdi:Retenciones>
    <cfdi:Traslados><cfdi:Traslado Base="{Amount(subtotal)}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{Amount(iva)}"/></cfdi:Traslados>
  </cfdi:Impuestos>
  <cfdi:Complemento>
    {Timbre(record)}
  </cfdi:Complemento>
</cfdi:Comprobante>
""";
    }

    private static string BuildRetencion(SatMetadataRecordDto record)
    {
        // The withheld amount is 10% of the total rounded to cents, e.g. 1234.56 gives 123.46.
        // Period months and year come from the emission date.
        var retenido = Math.Round(record.Total * 0.10m, 2);
        return $"""
<?xml version="1.0" encoding="utf-8"?>
<retenciones:Retenciones xmlns:retenciones="http://www.sat.gob.mx/esquemas/retencionpago/2" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="2.0" FolioInt="{record.UUID[..8]}" FechaExp="{Timestamp(record.FechaEmision)}" LugarExpRetenc="06000" CveRetenc="16">
  <retenciones:Emisor RfcE="{Escape(record.RFCEmisor)}" NomDenRazSocE="{Escape(record.NombreEmisor)}" RegimenFiscalE="601"/>
  <retenciones:Receptor NacionalidadR="Nacional"><retenciones:Nacional RfcR="{Escape(record.RFCReceptor)}" NomDenRazSocR="{Escape(record.NombreReceptor)}" DomicilioFiscalR="06000"/></retenciones:Receptor>
  <retenciones:Periodo MesIni="{record.FechaEmision.Month:00}" MesFin="{record.FechaEmision.Month:00}" Ejercicio="{record.FechaEmision.Year}"/>
  <retenciones:Totales MontoTotOperacion="{Amount(record.Total)}" MontoTotGrav="{Amount(record.Total)}" MontoTotExent="0.00" MontoTotRet="{Amount(retenido)}">
    <retenciones:ImpRetenidos BaseRet="{Amount(record.Total)}" ImpuestoRet="001" MontoRet="{Amount(retenido)}" TipoPagoRet="01"/>
  </retenciones:Totales>
  <retenciones:Complemento>
    {Timbre(record)}
  </retenciones:Complemento>
</retenciones:Retenciones>
""";
    }

    /// <summary>
    /// The stamp date falls back to the emission date and the certifier RFC to the fixed value when
    /// either is null. The UUID is upper-cased to match the ZIP entry name.
    /// </summary>
    private static string Timbre(SatMetadataRecordDto record) =>
        $"""<tfd:TimbreFiscalDigital Version="1.1" UUID="{record.UUID.ToUpperInvariant()}" FechaTimbrado="{Timestamp(record.FechaCertificacion ?? record.FechaEmision)}" RfcProvCertif="{Escape(record.PacCertifico ?? "SAT970701NN3")}" SelloCFD="MOCK" NoCertificadoSAT="00001000000000000000" SelloSAT="MOCK"/>""";

    /// <summary>
    /// Always two decimals with a dot separator, whatever the machine's culture.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Seconds precision with no fraction or time zone.
    /// </summary>
    private static string Timestamp(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty, then the XML special characters (&amp;, &lt;, &gt;, quotes, apostrophe)
    /// are escaped so names cannot break an attribute.
    /// </summary>
    private static string Escape(string? value) => SecurityElement.Escape(value ?? string.Empty);
}
