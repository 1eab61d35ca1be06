/*
 * Stores the parsed data of one CFDI XML file for a company: its path, header fields such as
 * series, folio, amounts, currency and payment terms, plus validity and processing state.
 */
using ConciliacionCfdiSAT.Domain.Common;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CfdiXml : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    /// <summary>
    /// Nullable, so an XML row can exist without a matching CfdiMetadata row.
    /// </summary>
    public long? CfdiMetadataId { get; set; }
    public string UUID { get; set; } = string.Empty;
    public string RutaXml { get; set; } = string.Empty;
    public string VersionCfdi { get; set; }
    public string Serie { get; set; }
    public string Folio { get; set; }
    public DateTime FechaEmision { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    public string Moneda { get; set; }
    public decimal TipoCambio { get; set; }
    public string TipoComprobante { get; set; }
    public string MetodoPago { get; set; }
    public string FormaPago { get; set; }
    public string LugarExpedicion { get; set; }
    public string Exportacion { get; set; }
    public string EstadoCfdi { get; set; }
    /// <summary>
    /// These four fields track processing; the date and error message stay null unless set.
    /// </summary>
    public bool XmlValido { get; set; }
    public bool Procesado { get; set; }
    public DateTime? FechaProcesamiento { get; set; }
    public string MensajeError { get; set; }
}
