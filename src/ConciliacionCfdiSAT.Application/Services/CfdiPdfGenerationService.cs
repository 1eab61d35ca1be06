/*
 * Renders a printable PDF for each stored CFDI XML in a date range. GenerateAsync resolves the
 * company's PDF folder from its saved configuration, loads each XML and passes it to Render.
 * Render lays out header, parties, concepts, taxes and totals as text rows at fixed x positions. A
 * file that fails anywhere is counted and skipped, and the batch ends with one process-log entry
 * whose result type comes from the success and failure counts.
 */
using System.Globalization;
using System.Xml.Linq;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Application.Support;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class CfdiPdfGenerationService : ICfdiPdfGenerationService
{
    /// <summary>
    /// Chosen once per process by operating system, because the same family name is used for every
    /// XFont that Render creates.
    /// </summary>
    private static readonly string FontFamily = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly IConfigurationService _configurationService;
    private readonly IProcessLogService _processLogService;

    public CfdiPdfGenerationService(
        ICfdiXmlRepository cfdiXmlRepository,
        IConfigurationService configurationService,
        IProcessLogService processLogService)
    {
        _cfdiXmlRepository = cfdiXmlRepository;
        _configurationService = configurationService;
        _processLogService = processLogService;
    }

    public async Task<PdfGenerationResultDto> GenerateAsync(long empresaFiscalId, string rfcEmpresa, DateTime fechaInicial, DateTime fechaFinal, CfdiSourceType tipoConsulta, string rfcFiltro, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var configuracion = await _configurationService.GetByEmpresaFiscalIdAsync(empresaFiscalId, cancellationToken);
        // configuracion may be null. In that case null paths are passed through to
        // CompanyDirectoryLayout.
        var pdfDirectory = CompanyDirectoryLayout.CreateFromConfiguredPaths(rfcEmpresa, configuracion?.RutaXml, configuracion?.RutaZip, configuracion?.RutaExcel, configuracion?.RutaLogs).PdfDirectory;
        Directory.CreateDirectory(pdfDirectory);
        var items = await _cfdiXmlRepository.GetByRangeAsync(empresaFiscalId, fechaInicial, fechaFinal, tipoConsulta, rfcFiltro, cancellationToken);
        var generated = 0;
        var failed = 0;

        foreach (var item in items)
        {
            try
            {
                // The output name is the upper-cased UUID, so the same CFDI always maps to the
                // same PDF path inside the folder.
                Render(XDocument.Load(item.RutaXml), item.RutaXml, Path.Combine(pdfDirectory, item.UUID.ToUpperInvariant() + ".pdf"));
                generated++;
            }
            catch (Exception)
            {
                // Any exception only increments failed, whether from loading, a missing stamp node
                // or saving. No detail of the error is kept or logged.
                failed++;
            }
        }

        // With 10 items and no failures the result is Exitoso. With 7 generated and 3 failed it is
        // ConAdvertencias, and with 0 generated and 3 failed it is Error. An empty range also
        // gives Exitoso, since failed stays 0.
        var resultType = failed == 0 ? ProcessResultType.Exitoso : generated > 0 ? ProcessResultType.ConAdvertencias : ProcessResultType.Error;
        var message = $"XML encontrados: {items.Count}. PDF generados: {generated}. Con error: {failed}. Carpeta: {pdfDirectory}";
        await _processLogService.RegisterAsync(SystemModuleType.DescargaXml, "Generacion PDF CFDI", resultType, message, startedAt, DateTime.Now, usuario, cancellationToken);
        return new PdfGenerationResultDto { TotalGenerados = generated, Message = message };
    }

    private static void Render(XDocument document, string rutaXml, string pdfPath)
    {
        var descriptor = XmlDocumentInspector.Inspect(document, rutaXml);
        var root = document.Root!;
        // First throws when the document has no TimbreFiscalDigital element, so an unstamped XML
        // produces no PDF and counts as failed in GenerateAsync.
        var timbre = root.Descendants().First(node => node.Name.LocalName == "TimbreFiscalDigital");
        var font = new XFont(FontFamily, 8);
        var bold = new XFont(FontFamily, 8, XFontStyle.Bold);
        using var pdf = new PdfDocument();
        // Stays null until the first Row call, which creates the first page lazily.
        XGraphics? graphics = null;
        var y = 0d;

        // Local helper that draws each cell at its x on the current line and then moves down 12
        // units. Once y exceeds 800, it releases the current page's graphics and opens a new page
        // starting at y 40.
        void Row(XFont rowFont, params (double X, string? Text)[] cells)
        {
            if (graphics is null || y > 800)
            {
                graphics?.Dispose();
                graphics = XGraphics.FromPdfPage(pdf.AddPage());
                y = 40;
            }

            foreach (var (x, text) in cells)
                graphics.DrawString(text ?? string.Empty, rowFont, XBrushes.Black, x, y);
            y += 12;
        }

        Row(new XFont(FontFamily, 12, XFontStyle.Bold), (40, descriptor.IsRetentionDocument ? "Representacion impresa de CFDI de retenciones" : "Representacion impresa de CFDI"));
        Row(font, (40, "UUID"), (160, descriptor.Uuid));
        Row(font, (40, "Tipo / Version"), (160, $"{descriptor.TipoComprobante} / {descriptor.VersionCfdi}"));
        Row(font, (40, "Serie / Folio"), (160, $"{descriptor.Serie} {descriptor.Folio}"));
        Row(font, (40, "Fecha de emision"), (160, descriptor.FechaEmision.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        Row(font, (40, "Lugar de expedicion"), (160, descriptor.LugarExpedicion));
        Row(font, (40, "Metodo / Forma de pago"), (160, $"{descriptor.MetodoPago} / {descriptor.FormaPago}"));
        Row(font, (40, "Fecha de timbrado"), (160, Attr(timbre, "FechaTimbrado")));
        Row(font, (40, "Certificado SAT"), (160, Attr(timbre, "NoCertificadoSAT")));
        Row(bold, (40, "Emisor"));
        Row(font, (40, descriptor.RfcEmisor), (160, descriptor.NombreEmisor));
        Row(bold, (40, "Receptor"));
        Row(font, (40, descriptor.RfcReceptor), (160, descriptor.NombreReceptor));
        Row(bold, (40, "Clave"), (95, "Cantidad"), (140, "Unidad"), (190, "Descripcion"), (430, "Valor unitario"), (500, "Importe"));
        // All descendants are searched, so every element named Concepto anywhere in the tree gets
        // its own row.
        foreach (var concepto in root.Descendants().Where(node => node.Name.LocalName == "Concepto"))
        {
            var descripcion = Attr(concepto, "Descripcion") ?? string.Empty;
            // Descriptions longer than 55 characters are cut to 55 so they end before the column
            // at x 430.
            Row(font, (40, Attr(concepto, "ClaveProdServ")), (95, Attr(concepto, "Cantidad")), (140, Attr(concepto, "ClaveUnidad")),
                (190, descripcion.Length > 55 ? descripcion[..55] : descripcion), (430, Attr(concepto, "ValorUnitario")), (500, Attr(concepto, "Importe")));
        }

        Row(bold, (40, "Impuesto"), (140, "Clave"), (230, "Tasa o cuota"), (330, "Base"), (500, "Importe"));
        // Only direct children of the root named Impuestos or Totales are searched, so tax nodes
        // nested under concepts are not repeated here. The ImpRetenidos, ImpuestoRet, BaseRet and
        // MontoRet fallbacks cover the retention document layout.
        var impuestos = root.Elements().Where(node => node.Name.LocalName is "Impuestos" or "Totales").SelectMany(node => node.Descendants())
            .Where(node => node.Name.LocalName is "Traslado" or "Retencion" or "ImpRetenidos");
        foreach (var impuesto in impuestos)
            Row(font, (40, impuesto.Name.LocalName), (140, Attr(impuesto, "Impuesto") ?? Attr(impuesto, "ImpuestoRet")), (230, Attr(impuesto, "TasaOCuota")),
                (330, Attr(impuesto, "Base") ?? Attr(impuesto, "BaseRet")), (500, Attr(impuesto, "Importe") ?? Attr(impuesto, "MontoRet")));

        Row(bold, (40, "Totales"));
        Row(font, (40, "Subtotal"), (160, Amount(descriptor.Subtotal)));
        Row(font, (40, "Descuento"), (160, Amount(descriptor.Descuento)));
        Row(font, (40, "Total"), (160, $"{Amount(descriptor.Total)} {descriptor.Moneda}"));
        graphics?.Dispose();
        pdf.Save(pdfPath);
    }

    private static string? Attr(XElement element, string name) => element.Attribute(name)?.Value;

    /// <summary>
    /// Uses invariant culture with grouping; for example, 1234567.5 renders as 1,234,567.50.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);
}
