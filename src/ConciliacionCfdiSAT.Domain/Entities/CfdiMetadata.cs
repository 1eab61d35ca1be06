/*
 * Records one CFDI as listed in metadata for a company: UUID, source and document type, issuer and
 * receiver, dates, total, effect and status, the year and month it counts in, and how and when it
 * was imported.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiMetadata : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public string UUID { get; set; } = string.Empty;
    public CfdiSourceType TipoConsulta { get; set; }
    public CfdiDocumentType TipoDocumento { get; set; } = CfdiDocumentType.Cfdi;
    public string RFCEmisor { get; set; } = string.Empty;
    public string RFCReceptor { get; set; } = string.Empty;
    public string NombreEmisor { get; set; }
    public string NombreReceptor { get; set; }
    public DateTime FechaEmision { get; set; }
    public DateTime? FechaCertificacion { get; set; }
    public string PacCertifico { get; set; }
    public decimal Total { get; set; }
    public string EfectoComprobante { get; set; }
    public string EstatusComprobante { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    /// <summary>
    /// Ejercicio and Mes are stored apart from FechaEmision, so nothing in this type keeps them in
    /// step with that date.
    /// </summary>
    public int Ejercicio { get; set; }
    public int Mes { get; set; }
    public DownloadOriginType OrigenDescarga { get; set; }
    public DateTime FechaImportacion { get; set; }
    public string ArchivoFuente { get; set; }
}
