/*
 * Exposes tax regimes and ISR tables synchronously, then computes taxes for chosen months from a
 * regime, a table of entries and an optional fixed rate.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Models;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IDashboardTaxesService
{
    IReadOnlyCollection<TaxRegime> GetAvailableRegimes();
    IReadOnlyCollection<IsrTableDef> GetAvailableIsrTables();
    IReadOnlyCollection<IsrTableEntry> GetIsrTable(string tableId);

    /// <summary>
    /// The ISR table is passed as a collection of entries, the same type GetIsrTable returns;
    /// tasaFija comes before the token and defaults to null.
    /// </summary>
    Task<DashboardTaxesResultDto> CalculateTaxesAsync(
        long empresaFiscalId,
        int ejercicio,
        int[] meses,
        TaxRegime regimen,
        IReadOnlyCollection<IsrTableEntry> isrTable,
        decimal? tasaFija = null,
        CancellationToken cancellationToken = default);
}
