/*
 * Holds settings for the SAT bulk-download services: the environment name, four service endpoint
 * URLs, polling attempts and interval, and maximum date ranges. Environment starts as Mock and
 * both range limits start at 365 days.
 */
namespace ConciliacionCfdiSAT.UI.Configuration;

public sealed class SatServiceOptions
{
    public string Environment { get; set; } = "Mock";

    public string AuthenticationUrl { get; set; } = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";

    public string RequestUrl { get; set; } = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";

    public string VerifyUrl { get; set; } = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";

    public string DownloadUrl { get; set; } = "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";

    /// <summary>
    /// This setting and RequestTimeoutSeconds have no initializer, so each stays 0 unless the file
    /// sets it.
    /// </summary>
    public int MetadataBatchSize { get; set; }

    public int PollAttempts { get; set; } = 12;

    public int PollIntervalSeconds { get; set; } = 10;

    public int MaxMetadataRangeDays { get; set; } = 365;

    public int MaxXmlRangeDays { get; set; } = 365;

    public int RequestTimeoutSeconds { get; set; }
}
