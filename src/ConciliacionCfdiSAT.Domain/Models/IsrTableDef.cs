/*
 * Names an ISR table by id and name; ToString returns only Name.
 */
namespace ConciliacionCfdiSAT.Domain.Models;

public sealed record IsrTableDef(string Id, string Name)
{
    public override string ToString() => Name;
}
