/*
 * Reports whether the portal query page is ready, with its URL, a message and the check time.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatCiecCfdiPortalContextDto
{
    public bool IsReady { get; set; }
    public DateTime CheckedAt { get; set; }
    public string QueryPageUrl { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
