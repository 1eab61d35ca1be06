/*
 * Result of validating a portal session; StatusCode is nullable, so it stays null when no status
 * is set.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatPortalValidationResultDto
{
    public bool IsAuthenticated { get; set; }
    public int? StatusCode { get; set; }
    public DateTime CheckedAt { get; set; }
    public string Message { get; set; } = string.Empty;
    public string CheckedUrl { get; set; } = string.Empty;
    public string NavigationUrl { get; set; } = string.Empty;
}
