/*
 * Tracks one package of a download request: its identifier, status, ZIP and extraction paths, XML
 * file count and download time, tied by SolicitudDescargaId.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class PaqueteDescarga : AuditableEntity
{
    public long SolicitudDescargaId { get; set; }
    public string IdentificadorPaquete { get; set; } = string.Empty;
    public PackageStatus EstatusPaquete { get; set; }
    public string RutaZip { get; set; }
    public string RutaDescompresion { get; set; }
    public int TotalArchivosXml { get; set; }
    public DateTime? FechaDescarga { get; set; }
}
