/*
 * Tells metadata requests from XML requests, numbered 1 and 2, so 0 is unset.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum SatRequestType { Metadata = 1, Xml = 2 }
