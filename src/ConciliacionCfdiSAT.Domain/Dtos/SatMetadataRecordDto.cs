/*
 * One metadata row for a document, keyed by UUID, with issuer and receiver RFCs and names, dates,
 * total, effect and status.
 */
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatMetadataRecordDto
{
    public CfdiSourceType TipoConsulta { get; set; }
    /// <summary>
    /// Defaults to Cfdi, like the query DTOs.
    /// </summary>
    public CfdiDocumentType TipoDocumento { get; set; } = CfdiDocumentType.Cfdi;
    public string UUID { get; set; } = string.Empty;
    public string RFCEmisor { get; set; } = string.Empty;
    public string RFCReceptor { get; set; } = string.Empty;
    public string? NombreEmisor { get; set; }
    public string? NombreReceptor { get; set; }
    public DateTime FechaEmision { get; set; }
    /// <summary>
    /// Certification and cancellation dates are nullable and stay null when not set, unlike
    /// FechaEmision, which defaults to DateTime.MinValue.
    /// </summary>
    public DateTime? FechaCertificacion { get; set; }
    public string? PacCertifico { get; set; }
    public decimal Total { get; set; }
    public string? EfectoComprobante { get; set; }
    public string? EstatusComprobante { get; set; }
    public DateTime? FechaCancelacion { get; set; }
}
