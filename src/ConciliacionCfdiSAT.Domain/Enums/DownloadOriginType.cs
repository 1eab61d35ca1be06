/*
 * Document origins numbered 1 to 6; a default 0 matches no member.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum DownloadOriginType { SatMetadata = 1, SatXml = 2, Manual = 3, ImportacionLocal = 4, Mock = 5, PortalCiec = 6 }
