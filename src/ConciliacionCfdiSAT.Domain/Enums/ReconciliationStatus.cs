/*
 * Reconciliation states numbered 1 to 4; the default 0 is not a member.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum ReconciliationStatus { Pendiente = 1, EnProceso = 2, Finalizada = 3, Error = 4 }
