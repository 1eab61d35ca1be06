/*
 * Document kinds numbered from 1, so a default 0 matches neither member.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum CfdiDocumentType
{
    Cfdi = 1,
    Retencion = 2
}
