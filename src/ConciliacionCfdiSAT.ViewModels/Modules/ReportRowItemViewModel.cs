/*
 * Wraps one report row DTO as a read-only item for display, copying each DTO field once into a
 * get-only property of the same name.
 */
namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class ReportRowItemViewModel
{
    /// <summary>
    /// The dto must not be null. Its fields are read only here, so reassigning a DTO property later
    /// does not change this item.
    /// </summary>
    public ReportRowItemViewModel(Domain.Dtos.ReportRowDto dto)
    {
        Categoria = dto.Categoria;
        Documento = dto.Documento;
        UUID = dto.UUID;
        Fecha = dto.Fecha;
        RFCEmisor = dto.RFCEmisor;
        RFCReceptor = dto.RFCReceptor;
        Subtotal = dto.Subtotal;
        IvaTrasladado = dto.IvaTrasladado;
        IvaRetenido = dto.IvaRetenido;
        IsrTrasladado = dto.IsrTrasladado;
        IsrRetenido = dto.IsrRetenido;
        IepsTrasladado = dto.IepsTrasladado;
        Total = dto.Total;
        Estatus = dto.Estatus;
        Descripcion = dto.Descripcion;
        Conteo = dto.Conteo;
    }

    public string Categoria { get; }
    public string Documento { get; }
    /// <summary>
    /// UUID, Fecha and Estatus keep the DTO's nullable types. The other reference fields are
    /// declared non-nullable.
    /// </summary>
    public string? UUID { get; }
    public DateTime? Fecha { get; }
    public string RFCEmisor { get; }
    public string RFCReceptor { get; }
    public decimal Subtotal { get; }
    public decimal IvaTrasladado { get; }
    public decimal IvaRetenido { get; }
    public decimal IsrTrasladado { get; }
    public decimal IsrRetenido { get; }
    public decimal IepsTrasladado { get; }
    public decimal Total { get; }
    public string? Estatus { get; }
    public string Descripcion { get; }
    public int Conteo { get; }
}
