/*
 * Loads the latest process-log results into a bindable list for the log module. RefreshCommand
 * runs RefreshAsync, which asks IProcessLogService for up to 100 results and replaces Items with
 * one BitacoraItemViewModel per result. It then reports success or the exception message through
 * SetFeedback and StatusLabel. IsBusy is cleared whether the load succeeds or fails.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class BitacoraItemViewModel
{
    public BitacoraItemViewModel(ProcessExecutionResultDto dto)
    {
        // Resultado is stored as its ToString text, so the view shows it as plain text rather than
        // as its original type.
        Resultado = dto.Resultado.ToString();
        Mensaje = dto.Mensaje;
        RecordsAffected = dto.RecordsAffected;
    }

    public string Resultado { get; }

    public string Mensaje { get; }

    public int RecordsAffected { get; }
}

public sealed class BitacoraModuleViewModel : ModuleViewModelBase
{
    private readonly IProcessLogService _processLogService;

    public ObservableCollection<BitacoraItemViewModel> Items { get; } = new();

    public BitacoraModuleViewModel(IProcessLogService processLogService)
        : base(
            "Bitacora",
            "Historial de procesos ejecutados por el sistema.",
            "Listo")
    {
        _processLogService = processLogService;

        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), null);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    private async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            // Fixed cap of 100 results, with a default token so the load cannot be cancelled.
            // Items is cleared only after this await succeeds, so a failed load keeps the
            // previously shown rows.
            var items = await _processLogService.GetLatestAsync(100, default);

            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(new BitacoraItemViewModel(item));
            }

            // The count comes from the returned collection, which matches the number of rows just
            // added.
            SetFeedback($"Se cargaron {items.Count} registros de bitacora.", true);
            StatusLabel = "Actualizado";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible cargar la bitacora: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
