/*
 * Package states numbered 1 to 5, from Pendiente through Descomprimido, plus Error.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum PackageStatus { Pendiente = 1, Disponible = 2, Descargado = 3, Descomprimido = 4, Error = 5 }
