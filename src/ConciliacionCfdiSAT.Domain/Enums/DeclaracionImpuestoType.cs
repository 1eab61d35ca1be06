/*
 * Tax kinds Isr, Iva and Ieps, numbered 1 to 3, so 0 is unset.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum DeclaracionImpuestoType
{
    Isr = 1,
    Iva = 2,
    Ieps = 3
}
