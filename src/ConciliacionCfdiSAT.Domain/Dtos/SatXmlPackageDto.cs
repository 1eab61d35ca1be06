/*
 * One XML package by identifier, with its status, optional zip and extraction paths, XML file
 * count and optional download date.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatXmlPackageDto
{
    public string IdentificadorPaquete { get; set; } = string.Empty;
    public PackageStatus EstatusPaquete { get; set; }
    public string? RutaZip { get; set; }
    public string? RutaDescompresion { get; set; }
    public int TotalArchivosXml { get; set; }
    public DateTime? FechaDescarga { get; set; }
}
