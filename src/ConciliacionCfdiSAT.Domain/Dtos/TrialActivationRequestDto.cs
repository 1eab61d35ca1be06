/*
 * Contact details for a trial activation request, with a flag for accepted privacy terms.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class TrialActivationRequestDto
{
    public string FullName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool AcceptedPrivacy { get; set; }
}
