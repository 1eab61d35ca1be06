/*
 * Extracts the header data of a CFDI (root Comprobante) or a retention document (root Retenciones)
 * into an XmlDocumentDescriptor. Elements are matched by local name, so any namespace version is
 * accepted; attributes are matched by exact name. The UUID comes from the first
 * TimbreFiscalDigital anywhere under the root and is upper-cased. A missing or unknown root, a
 * missing UUID or an unparseable date throws, while other absent values default to empty, null or
 * zero.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class XmlDocumentDescriptor
{
    public bool IsRetentionDocument { get; init; }
    public string Uuid { get; init; } = string.Empty;
    public string RfcEmisor { get; init; } = string.Empty;
    public string? NombreEmisor { get; init; }
    public string RfcReceptor { get; init; } = string.Empty;
    public string? NombreReceptor { get; init; }
    public string? VersionCfdi { get; init; }
    public string? Serie { get; init; }
    public string? Folio { get; init; }
    public DateTime FechaEmision { get; init; }
    public decimal Subtotal { get; init; }
    public decimal Descuento { get; init; }
    public decimal Total { get; init; }
    public string? Moneda { get; init; }
    /// <summary>
    /// For CFDI this is 1 when the attribute is absent or unparseable. Retention descriptors leave
    /// it at 0.
    /// </summary>
    public decimal TipoCambio { get; init; }
    public string? TipoComprobante { get; init; }
    public string? MetodoPago { get; init; }
    public string? FormaPago { get; init; }
    public string? LugarExpedicion { get; init; }
    public string? Exportacion { get; init; }
}

public static class XmlDocumentInspector
{
    public static XmlDocumentDescriptor Inspect(XDocument document, string rutaXml)
    {
        var root = document.Root ?? throw new InvalidOperationException($"El XML no contiene nodo principal: {rutaXml}");
        // The local name of the root alone decides which branch builds the descriptor.
        var isRetention = root.Name.LocalName == "Retenciones";
        if (!isRetention && root.Name.LocalName != "Comprobante")
            throw new InvalidOperationException($"El archivo no es un CFDI ni un comprobante de retenciones: {rutaXml}");

        var emisor = Child(root, "Emisor");
        var receptor = Child(root, "Receptor");
        // Searches all descendants, not only Complemento, and takes the first match in document
        // order.
        var timbre = root.Descendants().FirstOrDefault(node => node.Name.LocalName == "TimbreFiscalDigital");
        var uuid = Attr(timbre, "UUID") ?? throw new InvalidOperationException($"El XML no contiene TimbreFiscalDigital con UUID: {rutaXml}");

        if (isRetention)
        {
            // The receiver RFC is taken from Nacional (RfcR, then RFCRecep) and otherwise from
            // Extranjero's NumRegIdTribR. If none of these is present, it is an empty string.
            var nacional = Child(receptor, "Nacional");
            var extranjero = Child(receptor, "Extranjero");
            // Retention documents carry a single amount, so MontoTotOperacion fills both Subtotal
            // and Total; Descuento stays 0.
            var total = Decimal(Child(root, "Totales"), "MontoTotOperacion");
            return new XmlDocumentDescriptor
            {
                IsRetentionDocument = true,
                Uuid = uuid.ToUpperInvariant(),
                RfcEmisor = Attr(emisor, "RfcE") ?? Attr(emisor, "RFCEmisor") ?? string.Empty,
                NombreEmisor = Attr(emisor, "NomDenRazSocE"),
                RfcReceptor = Attr(nacional, "RfcR") ?? Attr(nacional, "RFCRecep") ?? Attr(extranjero, "NumRegIdTribR") ?? string.Empty,
                NombreReceptor = Attr(nacional, "NomDenRazSocR") ?? Attr(extranjero, "NomDenRazSocR"),
                VersionCfdi = Attr(root, "Version"),
                Folio = Attr(root, "FolioInt"),
                FechaEmision = Date(Attr(root, "FechaExp")),
                Subtotal = total,
                Total = total,
                LugarExpedicion = Attr(root, "LugarExpRetenc"),
                TipoComprobante = "R"
            };
        }

        return new XmlDocumentDescriptor
        {
            Uuid = uuid.ToUpperInvariant(),
            RfcEmisor = Attr(emisor, "Rfc") ?? string.Empty,
            NombreEmisor = Attr(emisor, "Nombre"),
            RfcReceptor = Attr(receptor, "Rfc") ?? string.Empty,
            NombreReceptor = Attr(receptor, "Nombre"),
            VersionCfdi = Attr(root, "Version") ?? Attr(root, "version"),
            Serie = Attr(root, "Serie"),
            Folio = Attr(root, "Folio"),
            FechaEmision = Date(Attr(root, "Fecha")),
            Subtotal = Decimal(root, "SubTotal"),
            Descuento = Decimal(root, "Descuento"),
            Total = Decimal(root, "Total"),
            Moneda = Attr(root, "Moneda"),
            TipoCambio = Decimal(root, "TipoCambio", 1m),
            TipoComprobante = Attr(root, "TipoDeComprobante"),
            MetodoPago = Attr(root, "MetodoPago"),
            FormaPago = Attr(root, "FormaPago"),
            LugarExpedicion = Attr(root, "LugarExpedicion"),
            Exportacion = Attr(root, "Exportacion")
        };
    }

    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(node => node.Name.LocalName == localName);

    private static string? Attr(XElement? element, string name) => element?.Attribute(name)?.Value;

    /// <summary>
    /// Parses with NumberStyles.Any under the invariant culture, so "1,234.50" gives 1234.50. A
    /// missing or unparseable value returns the default without throwing.
    /// </summary>
    private static decimal Decimal(XElement? element, string name, decimal defaultValue = 0m) =>
        decimal.TryParse(Attr(element, name), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    /// <summary>
    /// A null, empty or unparseable value throws and shows the raw text. Text without an offset
    /// parses with DateTimeKind.Unspecified.
    /// </summary>
    private static DateTime Date(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : throw new InvalidOperationException($"Fecha de emision invalida en el XML: '{value}'.");
}
