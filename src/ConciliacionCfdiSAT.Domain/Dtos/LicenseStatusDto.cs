/*
 * Snapshot of a license check: product, status and message, key, client and machine, day counts,
 * expiry and grace dates, and the flags for operational access and data transfer.
 * ApplicationSessionState.ApplyLicenseStatus copies all of it except ProductCode.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class LicenseStatusDto
{
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// A new instance reads as not activated, with every flag false and every date null.
    /// </summary>
    public string Status { get; set; } = "NOT_ACTIVATED";
    public string Message { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string MachineHash { get; set; } = string.Empty;
    public int DaysRemaining { get; set; }
    public int OfflineGraceDays { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastValidatedAt { get; set; }
    public DateTime? GraceUntil { get; set; }
    public bool IsActivated { get; set; }
    public bool IsOperationalAccessAllowed { get; set; }
    public bool IsWithinGracePeriod { get; set; }
    public bool CanTransferData { get; set; }
}
