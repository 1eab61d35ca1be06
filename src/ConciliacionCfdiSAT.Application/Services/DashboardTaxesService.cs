/*
 * Computes one company's ISR, IVA and IEPS figures for a set of months from the repository's
 * totals of issued and received CFDI. Callers take a regime from GetAvailableRegimes and an Anexo
 * 8 table from the table methods, then pass both to CalculateTaxesAsync with an optional flat
 * rate. Flat-rate regimes tax income at that rate, while the others subtract deductible expenses
 * and look up a tariff row.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.Domain.Models;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class DashboardTaxesService : IDashboardTaxesService
{
    /// <summary>
    /// The keys "625" and "OTRO" are the ones CalculateTaxesAsync treats as flat-rate; any other
    /// key goes through the ISR table.
    /// </summary>
    private static readonly TaxRegime[] Regimes =
    [
        new("612", "Personas Fisicas con Actividades Empresariales y Profesionales"),
        new("606", "Arrendamiento"),
        new("625", "Actividades Empresariales con ingresos a traves de Plataformas Tecnologicas"),
        new("OTRO", "Otro regimen con tasa fija")
    ];

    private readonly ICfdiImpuestoRepository _cfdiImpuestoRepository;

    public DashboardTaxesService(ICfdiImpuestoRepository cfdiImpuestoRepository)
    {
        _cfdiImpuestoRepository = cfdiImpuestoRepository;
    }

    public IReadOnlyCollection<TaxRegime> GetAvailableRegimes() => Regimes;

    public IReadOnlyCollection<IsrTableDef> GetAvailableIsrTables() => Anexo8TablesProvider.GetAvailableTables();

    public IReadOnlyCollection<IsrTableEntry> GetIsrTable(string tableId) => Anexo8TablesProvider.GetTable(tableId);

    // The ISR table is applied as chosen: for several months the user picks the accumulated tariff of Anexo 8 (e.g. "Tarifa del mes de marzo").
    public async Task<DashboardTaxesResultDto> CalculateTaxesAsync(long empresaFiscalId, int ejercicio, int[] meses, TaxRegime regimen, IReadOnlyCollection<IsrTableEntry> isrTable, decimal? tasaFija = null, CancellationToken cancellationToken = default)
    {
        var result = new DashboardTaxesResultDto();
        // A non-positive company id returns the fresh, unfilled result without querying the
        // repository.
        if (empresaFiscalId <= 0)
            return result;

        // Emitido totals supply income and the taxes charged on sales; Recibido totals supply
        // deductions and creditable IVA.
        var ingresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, meses, CfdiSourceType.Emitido, cancellationToken).ConfigureAwait(false);
        var egresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, meses, CfdiSourceType.Recibido, cancellationToken).ConfigureAwait(false);
        // A null regime yields false here, so it takes the table path.
        var flatRate = regimen?.Clave is "625" or "OTRO";

        result.IngresosAcumulables = ingresos.Subtotal;
        result.EgresosDeducibles = flatRate ? 0m : egresos.Subtotal;
        // Clamped at zero: income 10,000 with expenses 12,000 gives a base of 0, not -2,000.
        result.BaseGravable = Math.Max(0m, result.IngresosAcumulables - result.EgresosDeducibles);
        if (flatRate)
        {
            var rate = tasaFija ?? 0m;
            // The rate may be given as a fraction or a percentage: 2.5 becomes 0.025, so a base of
            // 100,000 gives 2,500, while 0.3 is used as is. A missing rate gives 0.
            result.IsrResultante = Math.Round(result.BaseGravable * (rate > 1m ? rate / 100m : rate), 2);
        }
        else if ((isrTable ?? Array.Empty<IsrTableEntry>()).LastOrDefault(item => item.LimiteInferior <= result.BaseGravable) is { } row)
        {
            result.LimiteInferiorAplicado = row.LimiteInferior;
            result.ExcedenteLimiteInferior = result.BaseGravable - row.LimiteInferior;
            // Example: a base of 5,000 on a row with lower limit 746.05 and 6.40% gives an excess
            // of 4,253.95 and a marginal tax of 272.25.
            result.ImpuestoMarginal = Math.Round(result.ExcedenteLimiteInferior * row.PorcentajeExcedente / 100m, 2);
            result.CuotaFijaAplicada = row.CuotaFija;
            result.IsrResultante = result.CuotaFijaAplicada + result.ImpuestoMarginal;
        }

        result.IsrRetenido = ingresos.RetencionIsr;
        // Not clamped, so it goes negative when withholdings exceed the computed ISR.
        result.IsrAPagar = result.IsrResultante - result.IsrRetenido;
        result.IvaTrasladado = ingresos.IvaTrasladado;
        result.IvaAcreditable = egresos.IvaTrasladado;
        result.IvaRetenido = ingresos.RetencionIva;
        // Charged IVA minus IVA on received CFDI minus IVA withheld; this can also be negative.
        result.IvaAPagar = result.IvaTrasladado - result.IvaAcreditable - result.IvaRetenido;
        result.IepsTrasladado = ingresos.IepsTrasladado;
        result.IepsAPagar = ingresos.IepsTrasladado - egresos.IepsTrasladado;
        return result;
    }
}
