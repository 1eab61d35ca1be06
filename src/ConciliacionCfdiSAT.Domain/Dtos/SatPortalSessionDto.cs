/*
 * Captures a portal session for one company: access RFC, portal and last URLs, the cookie header
 * as one string, and the capture time.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatPortalSessionDto
{
    public long EmpresaFiscalId { get; set; }
    public string RfcAcceso { get; set; } = string.Empty;
    public string PortalUrl { get; set; } = string.Empty;
    public string LastNavigatedUrl { get; set; } = string.Empty;
    public string CookieHeader { get; set; } = string.Empty;
    public DateTime CapturedAt { get; set; }
}
