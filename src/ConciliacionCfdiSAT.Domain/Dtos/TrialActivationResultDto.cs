/*
 * Result of a trial activation: success, license key, status text, expiry, optional detail and a
 * message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class TrialActivationResultDto
{
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Defaults to true, and LicenseStatus defaults to NOT_ACTIVATED, so a fresh instance reports
    /// activation available but not yet activated.
    /// </summary>
    public bool IsTrialActivationAvailable { get; set; } = true;
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseStatus { get; set; } = "NOT_ACTIVATED";
    public DateTime? ExpiresAt { get; set; }
    public LicenseStatusDto? LicenseStatusDetail { get; set; }
    public string Message { get; set; } = string.Empty;
}
