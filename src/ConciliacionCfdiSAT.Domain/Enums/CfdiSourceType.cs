/*
 * Emitted or received direction numbered from 1; an unset 0 matches neither.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum CfdiSourceType { Emitido = 1, Recibido = 2 }
