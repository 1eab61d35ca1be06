/*
 * Flattens a SAT XML package DTO into read-only display values. The package status becomes text,
 * and null zip or extraction paths become empty strings, so bindings never receive null for those
 * two.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class RetentionXmlPackageItemViewModel
{
    public RetentionXmlPackageItemViewModel(SatXmlPackageDto dto)
    {
        IdentificadorPaquete = dto.IdentificadorPaquete;
        EstatusPaquete = dto.EstatusPaquete.ToString();
        RutaZip = dto.RutaZip ?? string.Empty;
        RutaDescompresion = dto.RutaDescompresion ?? string.Empty;
        TotalArchivosXml = dto.TotalArchivosXml;
        FechaDescarga = dto.FechaDescarga;
    }

    public string IdentificadorPaquete { get; }

    public string EstatusPaquete { get; }

    public string RutaZip { get; }

    public string RutaDescompresion { get; }

    public int TotalArchivosXml { get; }

    public DateTime? FechaDescarga { get; }
}
