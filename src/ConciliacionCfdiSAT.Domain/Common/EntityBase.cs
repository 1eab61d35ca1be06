/*
 * Abstract base that gives every derived entity a settable long Id.
 */
namespace ConciliacionCfdiSAT.Domain.Common;

public abstract class EntityBase
{
    public long Id { get; set; }
}
