/*
 * Request states numbered 1 to 7; 0 is not a member, so unset fields fall outside it.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum SatRequestStatus { Registrada = 1, Enviada = 2, Aceptada = 3, EnProceso = 4, Finalizada = 5, Rechazada = 6, Error = 7 }
