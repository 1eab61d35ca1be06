/*
 * Talks to SAT's bulk-download SOAP service for one company. OpenAsync loads the credential's
 * certificate and encrypted key, builds the client and authenticates it. AuthenticateAsync stores
 * a token, and PostAsync then sends that token as a WRAP Authorization header on every later call.
 * RequestAsync, VerifyAsync and DownloadAsync each build a small request element, sign it through
 * CallAsync and Sign, and read the first matching result element from the reply. PollAsync repeats
 * VerifyAsync. The retenciones flag, fixed at construction, chooses between the retention URL set
 * and the CFDI URL set for every call.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

/// <summary>
/// Result of one verification: the mapped status, a readable summary of SAT's attributes, and the
/// package IDs, which are empty when SAT lists none.
/// </summary>
internal sealed record SatVerification(SatRequestStatus Estatus, string Message, IReadOnlyList<string> Paquetes);

/// <summary>
/// One session with SAT's bulk-download web service ("descarga masiva") for a company: its active e.firma (.cer DER,
/// encrypted PKCS#8 .key DER, password through the unprotect function), a token from Autenticacion and the signed calls
/// SolicitaDescarga, VerificaSolicitudDescarga and Descargar on the CFDI or the retention endpoints.
/// </summary>
internal sealed class SatDescargaMasivaClient : IDisposable
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string DesNs = "http://DescargaMasivaTerceros.sat.gob.mx";
    private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string X509TokenType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

    private readonly SatServiceOptions _options;
    private readonly bool _retenciones;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Imported in OpenAsync, used only by Sign, and disposed together with the client.
    /// </summary>
    private readonly RSA _key;
    /// <summary>
    /// Empty until AuthenticateAsync succeeds. PostAsync adds the Authorization header only when
    /// the token is non-empty, so the authentication call itself goes out without one.
    /// </summary>
    private string _token = string.Empty;

    private SatDescargaMasivaClient(X509Certificate2 certificate, RSA key, string rfc, SatServiceOptions options, bool retenciones)
    {
        Certificate = certificate;
        _key = key;
        Rfc = rfc;
        _options = options;
        _retenciones = retenciones;
        // A non-positive RequestTimeoutSeconds falls back to 100 seconds: 0 or -5 gives 100 s, and
        // 30 gives 30 s. The client owns this HttpClient and disposes it in Dispose.
        _httpClient = new HttpClient { Timeout = options.RequestTimeoutSeconds > 0 ? TimeSpan.FromSeconds(options.RequestTimeoutSeconds) : TimeSpan.FromSeconds(100) };
    }

    public X509Certificate2 Certificate { get; }

    public string Rfc { get; }

    /// <summary>Loads the company's active e.firma and authenticates it; SAT's refusal comes back as an exception with SAT's text.</summary>
    public static async Task<SatDescargaMasivaClient> OpenAsync(ICredencialSatRepository credencialSatRepository, Func<string, string> unprotectPassword, SatServiceOptions options, long empresaFiscalId, bool retenciones, CancellationToken cancellationToken)
    {
        // A missing active credential throws here, before any file is read.
        var credencial = await credencialSatRepository.GetActiveByEmpresaFiscalIdAsync(empresaFiscalId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("La empresa no tiene una e.firma activa guardada; captura y guarda la e.firma antes de consultar al SAT.");
        var certificate = X509CertificateLoader.LoadCertificate(await File.ReadAllBytesAsync(credencial.RutaCer, cancellationToken).ConfigureAwait(false));
        var keyBytes = await File.ReadAllBytesAsync(credencial.RutaKey, cancellationToken).ConfigureAwait(false);
        // The stored password goes through unprotectPassword before it can decrypt the PKCS#8 key.
        // A wrong password surfaces as a CryptographicException.
        var key = RSA.Create();
        try
        {
            key.ImportEncryptedPkcs8PrivateKey(unprotectPassword(credencial.PasswordKey), keyBytes, out _);
        }
        catch (CryptographicException ex)
        {
            // No client owns the key and certificate yet, so both are disposed here before the
            // exception is rewrapped.
            key.Dispose();
            certificate.Dispose();
            throw new InvalidOperationException("No fue posible abrir la llave privada de la e.firma; verifica la contrasena de la llave (" + ex.Message + ").", ex);
        }

        // The RFC used as RfcSolicitante comes from the credential when one is set, trimmed and
        // upper-cased. Otherwise it is read from the certificate subject by RfcOf.
        var rfc = string.IsNullOrWhiteSpace(credencial.RfcAcceso) ? RfcOf(certificate) : credencial.RfcAcceso.Trim().ToUpperInvariant();
        var client = new SatDescargaMasivaClient(certificate, key, rfc, options, retenciones);
        // From this point the client owns the certificate, the key and the HttpClient. A failed
        // authentication disposes the client before rethrowing, so a client is returned only after
        // AuthenticateAsync succeeds.
        try
        {
            await client.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>SolicitaDescargaEmitidos/Recibidos; returns SAT's IdSolicitud, CodEstatus and Mensaje.</summary>
    public async Task<(string IdSolicitud, string CodEstatus, string Mensaje)> RequestAsync(CfdiSourceType tipoConsulta, string rfcEmpresa, string? rfcFiltro, DateTime fechaInicial, DateTime fechaFinal, string tipoSolicitud, CancellationToken cancellationToken)
    {
        var emitidos = tipoConsulta == CfdiSourceType.Emitido;
        var propio = rfcEmpresa.Trim().ToUpperInvariant();
        var filtro = string.IsNullOrWhiteSpace(rfcFiltro) ? null : rfcFiltro.Trim().ToUpperInvariant();
        var operation = emitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
        // Attributes drops pairs whose value is null, so the optional attributes appear only when
        // they apply. For issued documents, RfcEmisor is the company and a filter RFC goes into
        // the RfcReceptores child. For received documents, RfcReceptor is the company, RfcEmisor
        // is the filter when given, and EstadoComprobante=Vigente is sent only when TipoSolicitud
        // is CFDI. Dates are formatted invariantly, with no fraction and no offset.
        var attributes = Attributes(
            ("RfcSolicitante", Rfc),
            ("FechaInicial", fechaInicial.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            ("FechaFinal", fechaFinal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            ("TipoSolicitud", tipoSolicitud),
            (emitidos ? "RfcEmisor" : "RfcReceptor", propio),
            ("RfcEmisor", emitidos ? null : filtro),
            ("EstadoComprobante", !emitidos && tipoSolicitud == "CFDI" ? "Vigente" : null));
        // The filter is escaped because this fragment is inserted into the request as raw XML
        // text.
        var inner = emitidos && filtro is not null ? $"<des:RfcReceptores><des:RfcReceptor>{SecurityElement.Escape(filtro)}</des:RfcReceptor></des:RfcReceptores>" : string.Empty;
        var response = await CallAsync(_retenciones ? _options.RetentionRequestUrl : _options.RequestUrl, "ISolicitaDescargaService/" + operation, operation, "solicitud", attributes, inner, cancellationToken).ConfigureAwait(false);
        var result = Find(response, operation + "Result") ?? throw new InvalidOperationException($"SAT no devolvio el resultado de {operation}.");
        // XmlElement.GetAttribute returns an empty string for an absent attribute, so missing
        // values come back as "" rather than null.
        return (result.GetAttribute("IdSolicitud"), result.GetAttribute("CodEstatus"), result.GetAttribute("Mensaje"));
    }

    /// <summary>VerificaSolicitudDescarga, mapped onto SatRequestStatus (5004 "no information" counts as finished without packages).</summary>
    public async Task<SatVerification> VerifyAsync(string idSolicitud, CancellationToken cancellationToken)
    {
        var response = await CallAsync(_retenciones ? _options.RetentionVerifyUrl : _options.VerifyUrl, "IVerificaSolicitudDescargaService/VerificaSolicitudDescarga", "VerificaSolicitudDescarga", "solicitud",
            Attributes(("IdSolicitud", idSolicitud), ("RfcSolicitante", Rfc)), string.Empty, cancellationToken).ConfigureAwait(false);
        var result = Find(response, "VerificaSolicitudDescargaResult") ?? throw new InvalidOperationException("SAT no devolvio el resultado de VerificaSolicitudDescarga.");
        var (codEstatus, estado, codigoEstado) = (result.GetAttribute("CodEstatus"), result.GetAttribute("EstadoSolicitud"), result.GetAttribute("CodigoEstadoSolicitud"));
        // Package IDs come from any IdsPaquetes element in any namespace; each is trimmed, and
        // blank ones are dropped.
        var paquetes = result.GetElementsByTagName("IdsPaquetes", "*").Cast<XmlNode>().Select(node => node.InnerText.Trim()).Where(id => id.Length > 0).ToArray();
        // A CodEstatus other than 5000 gives Error whatever the state. With 5000, a
        // CodigoEstadoSolicitud of 5004 takes precedence; otherwise EstadoSolicitud 1, 2, 3 and 5
        // map to Aceptada, EnProceso, Finalizada and Rechazada. Any other value, including an
        // absent one, maps to Error. For example, CodEstatus 5000 with EstadoSolicitud 2 gives
        // EnProceso.
        var estatus = codEstatus != "5000" ? SatRequestStatus.Error
            : codigoEstado == "5004" ? SatRequestStatus.Finalizada
            : estado switch { "1" => SatRequestStatus.Aceptada, "2" => SatRequestStatus.EnProceso, "3" => SatRequestStatus.Finalizada, "5" => SatRequestStatus.Rechazada, _ => SatRequestStatus.Error };
        // The trailing Trim removes the final space when SAT sends no Mensaje.
        return new SatVerification(estatus,
            $"Solicitud SAT {idSolicitud}: EstadoSolicitud {estado}, CodEstatus {codEstatus}, CodigoEstadoSolicitud {codigoEstado}, CFDI {result.GetAttribute("NumeroCFDIs")}, paquetes {paquetes.Length}. {result.GetAttribute("Mensaje")}".Trim(),
            paquetes);
    }

    /// <summary>Verifies up to PollAttempts times, PollIntervalSeconds apart, while SAT has the request accepted or in process.</summary>
    public async Task<SatVerification> PollAsync(string idSolicitud, CancellationToken cancellationToken)
    {
        // Verification comes first and the delay only sits between attempts. With PollAttempts 3
        // and an interval of 10 s there are at most 3 calls and 20 s of waiting. Because attempt
        // starts at 1, a PollAttempts of 0 or less still makes exactly one call.
        for (var attempt = 1; ; attempt++)
        {
            var verification = await VerifyAsync(idSolicitud, cancellationToken).ConfigureAwait(false);
            if (verification.Estatus is not (SatRequestStatus.Aceptada or SatRequestStatus.EnProceso) || attempt >= _options.PollAttempts)
                return verification;

            // A negative interval is clamped to zero. Cancellation during the wait throws instead
            // of returning the last verification.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.PollIntervalSeconds)), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Descargar: the package's ZIP bytes.</summary>
    public async Task<byte[]> DownloadAsync(string idPaquete, CancellationToken cancellationToken)
    {
        var response = await CallAsync(_retenciones ? _options.RetentionDownloadUrl : _options.DownloadUrl, "IDescargaMasivaTercerosService/Descargar", "PeticionDescargaMasivaTercerosEntrada", "peticionDescarga",
            Attributes(("IdPaquete", idPaquete), ("RfcSolicitante", Rfc)), string.Empty, cancellationToken).ConfigureAwait(false);
        var respuesta = Find(response, "respuesta");
        // A missing respuesta element fails just as any CodEstatus other than 5000 does.
        if (respuesta?.GetAttribute("CodEstatus") != "5000")
            throw new InvalidOperationException($"SAT no entrego el paquete {idPaquete}: {respuesta?.GetAttribute("CodEstatus")} {respuesta?.GetAttribute("Mensaje")}".Trim());

        // A reply without a Paquete element yields an empty byte array, not an exception.
        return Convert.FromBase64String(Find(response, "Paquete")?.InnerText ?? string.Empty);
    }

    /// <summary>Texts of the metadata (.txt) files inside a package.</summary>
    public static IReadOnlyList<string> ReadTexts(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        // Only entries ending in .txt, matched case-insensitively, are read, each decoded as
        // UTF-8. ToArray forces every entry to be read while the archive is still open; a lazy
        // sequence would be enumerated after the using block disposes it.
        return archive.Entries.Where(entry => entry.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .Select(entry =>
            {
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                return reader.ReadToEnd();
            }).ToArray();
    }

    /// <summary>
    /// Releases the three resources this client owns.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        _key.Dispose();
        Certificate.Dispose();
    }

    private async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        // The timestamp is created in UTC and expires five minutes later. The signature covers
        // only that timestamp, through its u:Id "_0", and its key info points at the
        // BinarySecurityToken that carries the certificate's DER bytes.
        var now = DateTime.UtcNow;
        var document = new XmlDocument();
        document.LoadXml($"""<s:Envelope xmlns:s="{SoapNs}" xmlns:u="{WsuNs}"><s:Header><o:Security s:mustUnderstand="1" xmlns:o="{WsseNs}"><u:Timestamp u:Id="_0"><u:Created>{now:yyyy-MM-ddTHH:mm:ss.fffZ}</u:Created><u:Expires>{now.AddMinutes(5):yyyy-MM-ddTHH:mm:ss.fffZ}</u:Expires></u:Timestamp><o:BinarySecurityToken u:Id="BinarySecurityToken" ValueType="{X509TokenType}" EncodingType="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary">{Convert.ToBase64String(Certificate.RawData)}</o:BinarySecurityToken></o:Security></s:Header><s:Body><Autentica xmlns="http://DescargaMasivaTerceros.gob.mx"/></s:Body></s:Envelope>""");
        var tokenReference = new XmlDocument();
        tokenReference.LoadXml($"""<o:SecurityTokenReference xmlns:o="{WsseNs}"><o:Reference ValueType="{X509TokenType}" URI="#BinarySecurityToken"/></o:SecurityTokenReference>""");
        var security = document.GetElementsByTagName("Security", WsseNs)[0]!;
        // Sign returns an element that is not owned by this document, so it is imported before
        // being appended under Security.
        security.AppendChild(document.ImportNode(Sign(document, "#_0", new KeyInfoNode(tokenReference.DocumentElement!)), true));

        // _token is still empty at this point, so PostAsync sends this request without an
        // Authorization header.
        var response = await PostAsync(_retenciones ? _options.RetentionAuthenticationUrl : _options.AuthenticationUrl, "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica", document.OuterXml, cancellationToken).ConfigureAwait(false);
        // The token is the trimmed text of the first AutenticaResult. An absent or blank token
        // leaves _token empty and throws.
        _token = Find(response, "AutenticaResult")?.InnerText.Trim() ?? string.Empty;
        if (_token.Length == 0)
            throw new InvalidOperationException("SAT no devolvio un token de autenticacion.");
    }

    /// <summary>
    /// Builds the operation element with its inner request element and signs the whole document
    /// enveloped. The signature is computed before the element is wrapped in the SOAP envelope, so
    /// it covers only the operation element.
    /// </summary>
    private async Task<XmlDocument> CallAsync(string url, string action, string operation, string element, string attributes, string inner, CancellationToken cancellationToken)
    {
        var document = new XmlDocument();
        // attributes and inner are inserted as raw markup, so they must already be escaped;
        // Attributes and RequestAsync do that.
        document.LoadXml($"""<des:{operation} xmlns:des="{DesNs}"><des:{element} {attributes}>{inner}</des:{element}></des:{operation}>""");
        var keyInfo = new KeyInfoX509Data(Certificate);
        keyInfo.AddIssuerSerial(Certificate.Issuer, Certificate.SerialNumber);
        // FirstChild is the inner request element, so the Signature becomes its last child, after
        // any inner content.
        document.DocumentElement!.FirstChild!.AppendChild(document.ImportNode(Sign(document, string.Empty, keyInfo), true));
        return await PostAsync(url, $"{DesNs}/{action}", $"""<s:Envelope xmlns:s="{SoapNs}"><s:Header/><s:Body>{document.DocumentElement.OuterXml}</s:Body></s:Envelope>""", cancellationToken).ConfigureAwait(false);
    }

    private async Task<XmlDocument> PostAsync(string url, string action, string envelope, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
        request.Headers.TryAddWithoutValidation("SOAPAction", action);
        if (_token.Length > 0)
            request.Headers.TryAddWithoutValidation("Authorization", $"WRAP access_token=\"{_token}\"");

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read whatever the HTTP status, so a SOAP fault sent with an error status can
        // still be parsed and reported.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var document = new XmlDocument();
        try
        {
            document.LoadXml(body);
        }
        catch (XmlException)
        {
            throw new InvalidOperationException($"SAT respondio HTTP {(int)response.StatusCode} sin XML valido en {url}.");
        }

        // A faultstring in any namespace, or any non-success status, throws. The message names the
        // action by its last path segment; for example,
        // ".../ISolicitaDescargaService/SolicitaDescargaEmitidos" becomes
        // "SolicitaDescargaEmitidos".
        var fault = Find(document, "faultstring")?.InnerText;
        if (fault is not null || !response.IsSuccessStatusCode)
            throw new InvalidOperationException($"SAT rechazo {action[(action.LastIndexOf('/') + 1)..]} (HTTP {(int)response.StatusCode}): {fault}");

        return document;
    }

    /// <summary>XML-DSig with the e.firma, RSA-SHA1: enveloped over the whole request (uri "") or over the WS-Security timestamp.</summary>
    private XmlElement Sign(XmlDocument document, string uri, KeyInfoClause keyInfoClause)
    {
        var signedXml = new WsuSignedXml(document) { SigningKey = _key };
        signedXml.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        // The whole-request signature uses inclusive C14N with the enveloped-signature transform.
        // The timestamp signature uses exclusive C14N for both SignedInfo and the reference.
        signedXml.SignedInfo.CanonicalizationMethod = uri.Length == 0 ? SignedXml.XmlDsigC14NTransformUrl : SignedXml.XmlDsigExcC14NTransformUrl;
        var reference = new Reference(uri) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        reference.AddTransform(uri.Length == 0 ? new XmlDsigEnvelopedSignatureTransform() : new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);
        signedXml.KeyInfo.AddClause(keyInfoClause);
        signedXml.ComputeSignature();
        return signedXml.GetXml();
    }

    /// <summary>
    /// Joins the non-null pairs into one space-separated attribute string and escapes each value.
    /// For example, ("A","x&amp;y") and ("B",null) give A="x&amp;amp;y".
    /// </summary>
    private static string Attributes(params (string Name, string? Value)[] attributes) =>
        string.Join(' ', attributes.Where(item => item.Value is not null).Select(item => $"{item.Name}=\"{SecurityElement.Escape(item.Value)}\""));

    /// <summary>
    /// Returns the first element with this local name in document order, in any namespace, or null
    /// when there is none.
    /// </summary>
    private static XmlElement? Find(XmlDocument document, string localName) => document.GetElementsByTagName(localName, "*").OfType<XmlElement>().FirstOrDefault();

    /// <summary>
    /// Takes the first single-valued RDN of the given type and keeps the text before its first '/',
    /// trimmed and upper-cased. For example, "aaa010101aaa / bbb" gives "AAA010101AAA". When no
    /// such RDN exists, the result is an empty string.
    /// </summary>
    private static string RfcOf(X509Certificate2 certificate) => certificate.SubjectName.EnumerateRelativeDistinguishedNames()
        .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.45")
        .Select(rdn => rdn.GetSingleElementValue()?.Split('/')[0].Trim().ToUpperInvariant())
        .FirstOrDefault() ?? string.Empty;

    /// <summary>SignedXml that also finds the WS-Security "u:Id" attribute of the timestamp.</summary>
    private sealed class WsuSignedXml(XmlDocument document) : SignedXml(document)
    {
        /// <summary>
        /// The base lookup runs first. The fallback matches any element whose attribute has the
        /// local name Id, so the prefixed u:Id="_0" is found whatever its prefix.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            base.GetIdElement(document, idValue) ?? document?.SelectSingleNode($"//*[@*[local-name()='Id']='{idValue}']") as XmlElement;
    }
}
