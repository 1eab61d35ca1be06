/*
 * Lists CFDI XML files waiting to be processed and runs the processing service over them.
 * RefreshAsync fills PendingItems and the pending total. ProcessAsync runs the service with a
 * progress callback that writes each message into StatusLabel, copies the returned totals, then
 * calls RefreshAsync to reload the list before setting its final feedback. Both operations pass
 * the license gate first and keep IsBusy set while running.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

/// <summary>
/// Read-only grid row copied from the pending-item DTO. A null state or error text becomes an empty
/// string, so bindings never receive null.
/// </summary>
public sealed class XmlPendingItemViewModel
{
    public XmlPendingItemViewModel(XmlPendingItemDto dto)
    {
        Id = dto.Id;
        UUID = dto.UUID;
        RutaXml = dto.RutaXml;
        FechaEmision = dto.FechaEmision;
        EstadoCfdi = dto.EstadoCfdi ?? string.Empty;
        Procesado = dto.Procesado;
        MensajeError = dto.MensajeError ?? string.Empty;
    }

    public long Id { get; }
    public string UUID { get; }
    public string RutaXml { get; }
    public DateTime FechaEmision { get; }
    public string EstadoCfdi { get; }
    public bool Procesado { get; }
    public string MensajeError { get; }
}

public sealed class XmlProcessingModuleViewModel : ModuleViewModelBase
{
    private readonly IXmlProcessingService _xmlProcessingService;
    private readonly ApplicationSessionState _sessionState;

    private int _totalPendientes;
    private int _totalProcesados;
    private int _totalConError;

    public XmlProcessingModuleViewModel(
        IXmlProcessingService xmlProcessingService,
        ApplicationSessionState sessionState)
        : base("Procesamiento de XML", "Lee XML pendientes, extrae datos fiscales y registra conceptos, impuestos, relaciones, complementos y errores.", "Listo para procesar")
    {
        _xmlProcessingService = xmlProcessingService;
        _sessionState = sessionState;

        // The commands ignore their parameter, and each has only its own re-entry guard from
        // AsyncRelayCommand.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
        ProcessCommand = new AsyncRelayCommand(_ => ProcessAsync());

        SummaryLines.Add("Usa lectura XML nativa con XDocument, sin dependencias extra.");
        SummaryLines.Add("Marca cada CFDI como procesado o con error, y registra bitacora del proceso.");
        SummaryLines.Add("El detalle queda persistido en las tablas CFDI de la base local.");
    }

    public ObservableCollection<XmlPendingItemViewModel> PendingItems { get; } = new();

    public int TotalPendientes { get => _totalPendientes; private set => SetProperty(ref _totalPendientes, value); }
    public int TotalProcesados { get => _totalProcesados; private set => SetProperty(ref _totalProcesados, value); }
    public int TotalConError { get => _totalConError; private set => SetProperty(ref _totalConError, value); }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ProcessCommand { get; }

    /// <summary>
    /// There is no date, company or field validation here, and the service call takes no filter
    /// arguments.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!EnsureOperationalLicense()) return;

        try
        {
            IsBusy = true;
            StatusLabel = "Consultando";

            var pending = await _xmlProcessingService.GetPendingAsync();

            // Cleared and refilled in place so bindings on PendingItems stay attached.
            PendingItems.Clear();
            foreach (var item in pending)
                PendingItems.Add(new XmlPendingItemViewModel(item));

            // Only TotalPendientes changes here; the processed and error counts keep their values
            // from the last processing run.
            TotalPendientes = pending.Count;
            SetFeedback($"Se encontraron {pending.Count} XML pendientes de procesamiento.", true);
            StatusLabel = "Consulta local";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible consultar XML pendientes: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ProcessAsync()
    {
        if (!EnsureOperationalLicense()) return;

        try
        {
            IsBusy = true;
            StatusLabel = "Procesando...";

            // Progress<T> captures the synchronization context of the thread that creates it, so
            // service messages are posted back to that thread before StatusLabel is set. The final
            // label set below replaces the last progress message.
            var progress = new Progress<string>(msg => StatusLabel = msg);

            var result = await _xmlProcessingService.ProcessPendingAsync(
                Environment.UserName,
                progress);

            // TotalPendientes from the result is overwritten right after by the count that
            // RefreshAsync loads.
            TotalPendientes = result.TotalPendientes;
            TotalProcesados = result.TotalProcesados;
            TotalConError = result.TotalConError;

            // Recarga la lista con resultados actualizados
            await RefreshAsync();

            // Shown as success only when no item ended with an error. This message replaces the
            // feedback written by RefreshAsync, which has already cleared IsBusy in its own
            // finally block.
            SetFeedback(result.Message, result.TotalConError == 0);
            StatusLabel = result.TotalConError == 0 ? "Procesado" : "Con incidencias";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible procesar XML: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Same gate as the download screen, with this module's wording in the lock message.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
            return true;

        SetFeedback(_sessionState.BuildOperationalLockMessage("el procesamiento CFDI"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }
}
