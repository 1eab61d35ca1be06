/*
 * The two access methods, EFirma and Ciec, numbered from 1, so 0 is unset.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum SatAccessMethod { EFirma = 1, Ciec = 2 }
