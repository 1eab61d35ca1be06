/*
 * Parameters for a metadata query: company, direction, document type, date range and an optional
 * RFC filter.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class MetadataQueryDto
{
    public long EmpresaFiscalId { get; set; }
    public string RfcEmpresa { get; set; } = string.Empty;
    public string NombreEmpresa { get; set; } = string.Empty;
    public CfdiSourceType TipoConsulta { get; set; }
    /// <summary>
    /// Defaults to Cfdi, so an unset value reads as Cfdi rather than 0.
    /// </summary>
    public CfdiDocumentType TipoDocumento { get; set; } = CfdiDocumentType.Cfdi;
    public DateTime FechaInicial { get; set; }
    public DateTime FechaFinal { get; set; }
    public string? RfcFiltro { get; set; }
    /// <summary>
    /// Defaults to false here, unlike XmlDownloadQueryDto, where the same flag defaults to true.
    /// </summary>
    public bool IncludeRetenciones { get; set; }
}
