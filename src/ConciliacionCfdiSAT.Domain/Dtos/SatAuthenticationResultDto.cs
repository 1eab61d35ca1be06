/*
 * Outcome of an authentication check: whether it succeeded or was a mock, whether the user must
 * act at ActionUrl, a message and the check time.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatAuthenticationResultDto
{
    public bool IsAuthenticated { get; set; }
    public bool IsMock { get; set; }
    public bool RequiresUserInteraction { get; set; }
    public string ActionUrl { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CheckedAt { get; set; }
}
