/*
 * One concept line behind an expense group: the group code, product/service key and description,
 * and the CFDI's UUID, issue date, issuer and receiver RFCs. It ends with the line amount.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class ExpenseProductGroupDetailDto
{
    public string AgrupadorCodigo { get; set; } = string.Empty;
    public string ClaveProdServ { get; set; } = string.Empty;
    public string DescripcionConcepto { get; set; } = string.Empty;
    public string UUID { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    public string RFCEmisor { get; set; } = string.Empty;
    public string RFCReceptor { get; set; } = string.Empty;
    public decimal Importe { get; set; }
}
