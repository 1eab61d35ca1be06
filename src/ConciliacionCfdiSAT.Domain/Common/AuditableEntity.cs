/*
 * Base entity adding creation and update audit stamps; only the update stamp and user may be null.
 */
namespace ConciliacionCfdiSAT.Domain.Common;

public abstract class AuditableEntity : EntityBase
{
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
