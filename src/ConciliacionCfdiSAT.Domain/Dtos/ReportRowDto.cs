/*
 * One report line: category, document label, optional UUID, date and status, issuer and receiver
 * RFCs, and a description. It holds a subtotal, transferred and withheld IVA and ISR, transferred
 * IEPS, a total and a count. Amounts are decimal and default to zero.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ReportRowDto
{
    public string Categoria { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string? UUID { get; set; }
    public DateTime? Fecha { get; set; }
    public string RFCEmisor { get; set; } = string.Empty;
    public string RFCReceptor { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrTrasladado { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal IepsTrasladado { get; set; }
    public decimal Total { get; set; }
    public string? Estatus { get; set; }
    public int Conteo { get; set; }
}
