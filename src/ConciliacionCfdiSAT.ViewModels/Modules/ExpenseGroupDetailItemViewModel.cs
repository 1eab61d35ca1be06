/*
 * Holds one expense concept row for display. The constructor copies seven values from an
 * ExpenseProductGroupDetailDto into get-only properties, so the item is fixed once created and
 * raises no change notifications. FechaEmision stays nullable, as it is in the source.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class ExpenseGroupDetailItemViewModel
{
    public ExpenseGroupDetailItemViewModel(ExpenseProductGroupDetailDto dto)
    {
        ClaveProdServ = dto.ClaveProdServ;
        DescripcionConcepto = dto.DescripcionConcepto;
        UUID = dto.UUID;
        FechaEmision = dto.FechaEmision;
        RFCEmisor = dto.RFCEmisor;
        RFCReceptor = dto.RFCReceptor;
        Importe = dto.Importe;
    }

    public string ClaveProdServ { get; }

    public string DescripcionConcepto { get; }

    public string UUID { get; }

    public DateTime? FechaEmision { get; }

    public string RFCEmisor { get; }

    public string RFCReceptor { get; }

    public decimal Importe { get; }
}
