/*
 * Result of a login attempt: authenticated flag, message, check time and the last URL navigated
 * to.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatCiecLoginResultDto
{
    public bool IsAuthenticated { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime CheckedAt { get; set; }
    public string LastNavigatedUrl { get; set; } = string.Empty;
}
