// Stand-in for SAT's bulk-download web service ("descarga masiva": Autenticacion, SolicitaDescarga, VerificaSolicitudDescarga,
// Descargar, for CFDI and for retentions; SatServiceOptions URLs), which is outside this code. It listens on http://127.0.0.1:<port>/
// and serves the CFDI 4.0 / Retenciones 2.0 XML files of a folder: it checks the e.firma signature against the certificate sent and
// the certificate's validity, gives a token and checks it on later calls, filters the files by requesting RFC, emitted or received,
// dates and type (a URL path containing "reten" is the retention service), and returns metadata ("~" text) or XML packages as ZIPs.
// Start: dotnet run --project stubs/SatServer -- 5082 /path/to/xml-folder
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Serves one request at a time in its listener loop. Autentica checks the e.firma signature over
/// the Timestamp and keeps a five-minute token with the certificate's RFC in the shared State.
/// Every other call first goes through CheckCall, which needs that token, a signature over the
/// operation element and a RfcSolicitante that matches, and yields 5000 or an error code.
/// SolicitaDescarga builds all ZIP packages at once and stores them with the request.
/// VerificaSolicitudDescarga reports on a stored request, and the download call returns a stored
/// package only to the RFC that requested it. Any exception becomes a SOAP fault with status 500.
/// </summary>
public static class SatServer
{
    private const string DesNs = "http://DescargaMasivaTerceros.sat.gob.mx";
    private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string MetadataHeader = "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion";

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5082;
        var folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
        using var server = Start(port, folder);
        Console.WriteLine($"SAT descarga masiva (stand-in) en http://127.0.0.1:{port}/ sirviendo los XML de {folder}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static IDisposable Start(int port, string xmlFolder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var state = new State(xmlFolder);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                try { Handle(context, state); }
                catch (Exception ex) { Reply(context, 500, "", $"<s:Fault><faultcode>s:Client</faultcode><faultstring>{SecurityElement.Escape(ex.Message)}</faultstring></s:Fault>"); }
            }
        });
        return listener;
    }

    private sealed class State(string folder)
    {
        public string Folder { get; } = folder;
        public Dictionary<string, (string Rfc, DateTime Expires)> Tokens { get; } = [];
        public Dictionary<string, Request> Requests { get; } = [];
        public Dictionary<string, (string Rfc, byte[] Zip)> Packages { get; } = [];
    }

    private sealed class Request(string rfc, int count, List<string> packages)
    {
        public string Rfc { get; } = rfc;
        public int Count { get; } = count;
        public List<string> Packages { get; } = packages;
        public int Verifications { get; set; }
    }

    private sealed record Document(string Path, string Uuid, string Emisor, string NombreEmisor, string Receptor, string NombreReceptor, string Pac, DateTime Fecha, string FechaTimbrado, string Monto, string Efecto);

    private static void Handle(HttpListenerContext context, State state)
    {
        var envelope = new XmlDocument { PreserveWhitespace = true };
        envelope.Load(context.Request.InputStream);
        var operation = envelope.GetElementsByTagName("Body", "*")[0]!.ChildNodes.OfType<XmlElement>().First();
        var retenciones = context.Request.Url!.AbsolutePath.Contains("reten", StringComparison.OrdinalIgnoreCase);
        if (operation.LocalName == "Autentica")
        {
            var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Find(envelope, "BinarySecurityToken")!.InnerText));
            var timestamp = Find(envelope, "Timestamp")!;
            var error = CheckSignature(envelope, certificate, "#" + timestamp.GetAttribute("Id", WsuNs));
            if (error is null && DateTime.Parse(Find(envelope, "Expires")!.InnerText).ToUniversalTime() < DateTime.UtcNow)
                error = "La marca de tiempo de la peticion ya expiro.";
            if (error is not null)
            {
                Reply(context, 500, "", $"<s:Fault><faultcode xmlns:a=\"{WsuNs}\">a:InvalidSecurity</faultcode><faultstring>{SecurityElement.Escape(error)}</faultstring></s:Fault>");
                return;
            }

            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            state.Tokens[token] = (RfcOf(certificate), DateTime.UtcNow.AddMinutes(5));
            Reply(context, 200, "", $"<AutenticaResponse xmlns=\"http://DescargaMasivaTerceros.gob.mx\"><AutenticaResult>{token}</AutenticaResult></AutenticaResponse>");
            return;
        }

        var solicitud = operation.ChildNodes.OfType<XmlElement>().First();
        var (code, message, rfc) = CheckCall(context, state, operation, solicitud.GetAttribute("RfcSolicitante"));
        switch (operation.LocalName)
        {
            case "SolicitaDescargaEmitidos" or "SolicitaDescargaRecibidos":
                var id = code == "5000" ? Solicita(state, solicitud, operation.LocalName == "SolicitaDescargaEmitidos", retenciones, rfc, ref code, ref message) : "";
                Reply(context, 200, "", $"<{operation.LocalName}Response xmlns=\"{DesNs}\"><{operation.LocalName}Result IdSolicitud=\"{id}\" RfcSolicitante=\"{Escape(rfc)}\" CodEstatus=\"{code}\" Mensaje=\"{Escape(message)}\"/></{operation.LocalName}Response>");
                break;
            case "VerificaSolicitudDescarga":
                var (estado, codigoEstado, count, ids) = ("0", "", 0, new List<string>());
                var request = state.Requests.GetValueOrDefault(solicitud.GetAttribute("IdSolicitud"));
                if (code == "5000" && request?.Rfc != rfc)
                    (code, message) = ("301", "Solicitud no encontrada para el RfcSolicitante.");
                else if (code == "5000")
                {
                    // Unlike the real service, which finishes a request on its own schedule, this
                    // stub reports an empty request as rejected (5/5004) at once. Otherwise it
                    // answers "in process" (2) on the first verification and "finished" (3), with
                    // the package ids, from the second verification on.
                    request!.Verifications++;
                    (estado, codigoEstado, count) = request.Count == 0 ? ("5", "5004", 0) : request.Verifications == 1 ? ("2", "5000", 0) : ("3", "5000", request.Count);
                    if (estado == "3")
                        ids = request.Packages;
                    if (estado == "5")
                        message = "No se encontro la informacion";
                }

                Reply(context, 200, "", $"<VerificaSolicitudDescargaResponse xmlns=\"{DesNs}\"><VerificaSolicitudDescargaResult CodEstatus=\"{code}\" EstadoSolicitud=\"{estado}\" CodigoEstadoSolicitud=\"{codigoEstado}\" NumeroCFDIs=\"{count}\" Mensaje=\"{Escape(message)}\">{string.Concat(ids.Select(item => $"<IdsPaquetes>{item}</IdsPaquetes>"))}</VerificaSolicitudDescargaResult></VerificaSolicitudDescargaResponse>");
                break;
            default:
                var paquete = "";
                var package = state.Packages.GetValueOrDefault(solicitud.GetAttribute("IdPaquete"));
                if (code == "5000" && package.Rfc != rfc)
                    (code, message) = ("5007", "No existe el paquete solicitado");
                else if (code == "5000")
                    paquete = Convert.ToBase64String(package.Zip);
                Reply(context, 200, $"<h:respuesta xmlns:h=\"{DesNs}\" CodEstatus=\"{code}\" Mensaje=\"{Escape(message)}\"/>", $"<RespuestaDescargaMasivaTercerosSalida xmlns=\"{DesNs}\"><Paquete>{paquete}</Paquete></RespuestaDescargaMasivaTercerosSalida>");
                break;
        }
    }

    /// <summary>Token of Autenticacion, enveloped signature of the request and validity of its certificate, RFC of the certificate.</summary>
    private static (string Code, string Message, string Rfc) CheckCall(HttpListenerContext context, State state, XmlElement operation, string rfcSolicitante)
    {
        var token = Regex.Match(context.Request.Headers["Authorization"] ?? "", "access_token=\"(.*)\"").Groups[1].Value;
        if (!state.Tokens.TryGetValue(token, out var session) || session.Expires < DateTime.UtcNow)
            return ("300", "Usuario No Valido: token ausente, desconocido o vencido.", "");

        var signed = new XmlDocument { PreserveWhitespace = true };
        signed.LoadXml(operation.OuterXml);
        var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Find(signed, "X509Certificate")?.InnerText ?? ""));
        var error = CheckSignature(signed, certificate, "");
        return error is not null ? (error.StartsWith("Certificado") ? "304" : "302", error, session.Rfc)
            : RfcOf(certificate) != session.Rfc || rfcSolicitante != session.Rfc ? ("303", "Sello no corresponde con RfcSolicitante", session.Rfc)
            : ("5000", "Solicitud Aceptada", session.Rfc);
    }

    private static string? CheckSignature(XmlDocument document, X509Certificate2 certificate, string uri)
    {
        var signedXml = new WsuSignedXml(document);
        signedXml.LoadXml(Find(document, "Signature") ?? throw new InvalidOperationException("La peticion no trae firma."));
        if (signedXml.SignedInfo!.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]!).Uri != uri || !signedXml.CheckSignature(certificate, true))
            return "Sello no valido para el certificado enviado.";
        return certificate.NotBefore <= DateTime.Now && DateTime.Now <= certificate.NotAfter ? null : $"Certificado caduco o aun no vigente (vigencia {certificate.NotBefore:yyyy-MM-dd} a {certificate.NotAfter:yyyy-MM-dd}).";
    }

    private static string Solicita(State state, XmlElement solicitud, bool emitidos, bool retenciones, string rfc, ref string code, ref string message)
    {
        var propio = solicitud.GetAttribute(emitidos ? "RfcEmisor" : "RfcReceptor");
        if (propio != rfc)
        {
            (code, message) = ("5001", "Tercero no autorizado");
            return "";
        }

        var contraparte = emitidos ? solicitud.GetElementsByTagName("RfcReceptor", "*").Cast<XmlNode>().FirstOrDefault()?.InnerText ?? "" : solicitud.GetAttribute("RfcEmisor");
        var (inicio, fin) = (DateTime.Parse(solicitud.GetAttribute("FechaInicial")), DateTime.Parse(solicitud.GetAttribute("FechaFinal")));
        var metadata = solicitud.GetAttribute("TipoSolicitud") == "Metadata";
        var documents = Documents(state.Folder, retenciones)
            .Where(item => (emitidos ? item.Emisor : item.Receptor) == propio && (contraparte.Length == 0 || (emitidos ? item.Receptor : item.Emisor) == contraparte) && item.Fecha >= inicio && item.Fecha <= fin)
            .ToList();
        var id = Guid.NewGuid().ToString().ToUpperInvariant();
        var packages = new List<string>();
        foreach (var chunk in documents.Chunk(200))
        {
            var paquete = $"{id}_{packages.Count + 1:00}";
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                if (metadata)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(paquete + ".txt").Open(), new UTF8Encoding(false));
                    // Every metadata line carries Estatus 1 and an empty FechaCancelacion, so
                    // cancelled documents in the folder are listed as current. SAT's own metadata
                    // marks cancelled documents with 0 and their cancellation date.
                    writer.WriteLine(MetadataHeader);
                    foreach (var item in chunk)
                        writer.WriteLine(string.Join('~', item.Uuid, item.Emisor, item.NombreEmisor, item.Receptor, item.NombreReceptor, item.Pac, item.Fecha.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Parse(item.FechaTimbrado).ToString("yyyy-MM-dd HH:mm:ss"), item.Monto, item.Efecto, "1", ""));
                }
                else
                {
                    foreach (var item in chunk)
                        zip.CreateEntryFromFile(item.Path, item.Uuid + ".xml");
                }
            }

            state.Packages[paquete] = (rfc, buffer.ToArray());
            packages.Add(paquete);
        }

        state.Requests[id] = new Request(rfc, documents.Count, packages);
        return id;
    }

    private static IEnumerable<Document> Documents(string folder, bool retenciones)
    {
        foreach (var path in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
        {
            var root = XDocument.Load(path).Root!;
            if (root.Name.LocalName != (retenciones ? "Retenciones" : "Comprobante"))
                continue;

            string A(string element, string attribute) => root.DescendantsAndSelf().FirstOrDefault(item => item.Name.LocalName == element)?.Attribute(attribute)?.Value ?? "";
            yield return retenciones
                ? new Document(path, A("TimbreFiscalDigital", "UUID").ToUpperInvariant(), A("Emisor", "RfcE"), A("Emisor", "NomDenRazSocE"), A("Nacional", "RfcR"), A("Nacional", "NomDenRazSocR"), A("TimbreFiscalDigital", "RfcProvCertif"), DateTime.Parse(A("Retenciones", "FechaExp")), A("TimbreFiscalDigital", "FechaTimbrado"), A("Totales", "MontoTotOperacion"), "")
                : new Document(path, A("TimbreFiscalDigital", "UUID").ToUpperInvariant(), A("Emisor", "Rfc"), A("Emisor", "Nombre"), A("Receptor", "Rfc"), A("Receptor", "Nombre"), A("TimbreFiscalDigital", "RfcProvCertif"), DateTime.Parse(A("Comprobante", "Fecha")), A("TimbreFiscalDigital", "FechaTimbrado"), A("Comprobante", "Total"), A("Comprobante", "TipoDeComprobante"));
        }
    }

    private static void Reply(HttpListenerContext context, int status, string header, string body)
    {
        var bytes = Encoding.UTF8.GetBytes($"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>{header}</s:Header><s:Body>{body}</s:Body></s:Envelope>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static XmlElement? Find(XmlDocument document, string localName) => document.GetElementsByTagName(localName, "*").OfType<XmlElement>().FirstOrDefault();

    private static string Escape(string value) => SecurityElement.Escape(value) ?? "";

    private static string RfcOf(X509Certificate2 certificate) => certificate.SubjectName.EnumerateRelativeDistinguishedNames()
        .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.45")
        .Select(rdn => rdn.GetSingleElementValue()?.Split('/')[0].Trim().ToUpperInvariant())
        .FirstOrDefault() ?? "";

    private sealed class WsuSignedXml(XmlDocument document) : SignedXml(document)
    {
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            base.GetIdElement(document, idValue) ?? document?.SelectSingleNode($"//*[@*[local-name()='Id']='{idValue}']") as XmlElement;
    }
}
