/*
 * Groups settings for the SAT bulk download web services: polling count and interval, maximum
 * date-range lengths, one endpoint set for CFDI, another for retention documents, and two CIEC
 * portal addresses. Every property has a public setter, so configuration binding can replace any
 * default.
 */
namespace ConciliacionCfdiSAT.Application.Configuration;

public sealed class SatServiceOptions
{
    /// <summary>
    /// Defaults to the string Mock.
    /// </summary>
    public string Environment { get; set; } = "Mock";

    public int PollAttempts { get; set; } = 12;

    public int PollIntervalSeconds { get; set; } = 10;

    public int MaxMetadataRangeDays { get; set; } = 365;

    public int MaxXmlRangeDays { get; set; } = 365;

    /// <summary>
    /// Has no initializer, so it reads as zero whenever configuration does not supply a value.
    /// </summary>
    public int MetadataBatchSize { get; set; }

    /// <summary>
    /// Also has no initializer and is zero unless configured.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; }

    public string AuthenticationUrl { get; set; } = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";

    public string RequestUrl { get; set; } = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";

    public string VerifyUrl { get; set; } = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";

    public string DownloadUrl { get; set; } = "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";

    /// <summary>
    /// The four Retention endpoints mirror the four CFDI endpoints above (authentication, request,
    /// verify, download) on separate hosts, so moving to another environment means editing both
    /// sets.
    /// </summary>
    public string RetentionAuthenticationUrl { get; set; } = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";

    public string RetentionRequestUrl { get; set; } = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";

    public string RetentionVerifyUrl { get; set; } = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";

    public string RetentionDownloadUrl { get; set; } = "https://retendescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";

    public string CiecPortalUrl { get; set; } = "https://cfdiau.sat.gob.mx/nidp/app/login?id=SATUPCFDiCon&option=credential&sid=0";

    public string CiecValidationUrl { get; set; } = "https://portalcfdi.facturaelectronica.sat.gob.mx/";
}
