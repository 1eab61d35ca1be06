/*
 * Lists CFDI candidates for a chosen query period and source, lets the user tick rows, and either
 * assigns them an applied accounting period or clears it through the reclassification service.
 * Each candidate DTO is wrapped in an item view model, and changes to its IsSelected feed back
 * into the module's SelectedCount. Every command first checks the session's operational license,
 * and loading also needs a positive EmpresaFiscalId. Apply and remove call the service, then
 * reload the list, and report their own success only if the reload ended with a success message.
 * Query and target periods start from the session's fiscal year and month, or from today's date
 * when those are unset.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Navigation;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

/// <summary>
/// Read-only row built from one candidate DTO; only IsSelected can change after construction.
/// </summary>
public sealed class CfdiReclassificationItemViewModel : ObservableObject
{
    private bool _isSelected;

    public CfdiReclassificationItemViewModel(CfdiReclasificacionItemDto dto)
    {
        CfdiMetadataId = dto.CfdiMetadataId;
        UUID = dto.UUID;
        TipoConsulta = dto.TipoConsulta.ToString();
        FechaEmision = dto.FechaEmision;
        RFCEmisor = dto.RFCEmisor;
        RFCReceptor = dto.RFCReceptor;
        DescripcionPrincipal = dto.DescripcionPrincipal;
        Total = dto.Total;
        // Zero-pads the month, so year 2024 with month 3 gives "2024-03".
        PeriodoOriginal = $"{dto.EjercicioOriginal}-{dto.MesOriginal:00}";
        // Stays blank unless both applied year and month are present, so a DTO with only one of
        // them counts as not reclassified.
        PeriodoAplicado = dto.EjercicioAplicacion is not null && dto.MesAplicacion is not null
            ? $"{dto.EjercicioAplicacion}-{dto.MesAplicacion:00}"
            : string.Empty;
        Motivo = dto.MotivoReclasificacion ?? string.Empty;
    }

    public long CfdiMetadataId { get; }

    public string UUID { get; }

    public string TipoConsulta { get; }

    public DateTime FechaEmision { get; }

    public string RFCEmisor { get; }

    public string RFCReceptor { get; }

    public string DescripcionPrincipal { get; }

    public decimal Total { get; }

    public string PeriodoOriginal { get; }

    public string PeriodoAplicado { get; }

    public string Motivo { get; }

    /// <summary>
    /// True exactly when PeriodoAplicado was filled, meaning the DTO carried both an applied year
    /// and an applied month.
    /// </summary>
    public bool EstaReclasificado => !string.IsNullOrWhiteSpace(PeriodoAplicado);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class CfdiReclassificationModuleViewModel : ModuleViewModelBase
{
    private readonly ICfdiReclassificationService _reclassificationService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Assigned to the first source option in the constructor, so it is never null after
    /// construction.
    /// </summary>
    private ReclassificationSourceOptionViewModel _selectedSource = null!;
    private int _ejercicioConsulta;
    private int _mesConsulta;
    private int _ejercicioAplicacion;
    private int _mesAplicacion;
    private int _selectedCount;
    private string _motivo = string.Empty;

    public CfdiReclassificationModuleViewModel(
        ICfdiReclassificationService reclassificationService,
        ApplicationSessionState sessionState)
        : base(
            "Reclasificacion contable",
            "Permite mover CFDI a un periodo contable aplicado sin alterar la fecha SAT.",
            "Listo")
    {
        _reclassificationService = reclassificationService;
        _sessionState = sessionState;

        // A non-positive session year falls back to the current year, and a session month outside
        // 1-12 (for example 0) falls back to the current month.
        _ejercicioConsulta = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        _mesConsulta = sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month;
        // The target period starts equal to the query period until the user changes it.
        _ejercicioAplicacion = _ejercicioConsulta;
        _mesAplicacion = _mesConsulta;

        SourceOptions =
        [
            new ReclassificationSourceOptionViewModel(null, "Todos"),
            new ReclassificationSourceOptionViewModel(CfdiSourceType.Emitido, "Emitidos"),
            new ReclassificationSourceOptionViewModel(CfdiSourceType.Recibido, "Recibidos")
        ];

        _selectedSource = SourceOptions[0];
        LoadCommand = new AsyncRelayCommand(_ => LoadAsync());
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync());
        RemoveCommand = new AsyncRelayCommand(_ => RemoveAsync());
        // Fills the year and month lists that the period selectors bind to.
        LoadPeriods();
        SummaryLines.Add("La reclasificacion usa un periodo contable aplicado por CFDI.");
        SummaryLines.Add("Dashboard, conciliacion y reportes usan el periodo aplicado cuando existe.");
    }

    public ObservableCollection<ReclassificationSourceOptionViewModel> SourceOptions { get; }

    public ObservableCollection<int> AvailableYears { get; } = [];

    public ObservableCollection<PeriodOptionViewModel> AvailableQueryMonths { get; } = [];

    public ObservableCollection<PeriodOptionViewModel> AvailableTargetMonths { get; } = [];

    public ObservableCollection<CfdiReclassificationItemViewModel> Items { get; } = [];

    public ReclassificationSourceOptionViewModel SelectedSource
    {
        get => _selectedSource;
        set => SetProperty(ref _selectedSource, value);
    }

    public int EjercicioConsulta
    {
        get => _ejercicioConsulta;
        set => SetProperty(ref _ejercicioConsulta, value);
    }

    public int MesConsulta
    {
        get => _mesConsulta;
        set => SetProperty(ref _mesConsulta, value);
    }

    public int EjercicioAplicacion
    {
        get => _ejercicioAplicacion;
        set => SetProperty(ref _ejercicioAplicacion, value);
    }

    public int MesAplicacion
    {
        get => _mesAplicacion;
        set => SetProperty(ref _mesAplicacion, value);
    }

    public string Motivo
    {
        get => _motivo;
        set => SetProperty(ref _motivo, value);
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set => SetProperty(ref _selectedCount, value);
    }

    public AsyncRelayCommand LoadCommand { get; }

    public AsyncRelayCommand ApplyCommand { get; }

    public AsyncRelayCommand RemoveCommand { get; }

    private void LoadPeriods()
    {
        AvailableYears.Clear();
        // Covers 2020 through two years past today, so in 2025 the list holds 2020 to 2027.
        for (var year = 2020; year <= DateTime.Today.Year + 2; year++)
        {
            AvailableYears.Add(year);
        }

        var cultureInfo = CultureInfo.GetCultureInfo("es-MX");
        AvailableQueryMonths.Clear();
        // Only the query list has the value-0 entry; the target list holds months 1-12, and
        // ApplyAsync rejects any month outside that range.
        AvailableQueryMonths.Add(new PeriodOptionViewModel(0, "Todos los periodos SAT"));
        AvailableTargetMonths.Clear();
        for (var month = 1; month <= 12; month++)
        {
            // Builds labels such as "03 - marzo" from Mexican Spanish month names.
            var label = $"{month:00} - {cultureInfo.DateTimeFormat.GetMonthName(month)}";
            AvailableQueryMonths.Add(new PeriodOptionViewModel(month, label));
            AvailableTargetMonths.Add(new PeriodOptionViewModel(month, label));
        }
    }

    private async Task LoadAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        // Stops before any service call when no company is set in the session.
        if (_sessionState.EmpresaFiscalId <= 0)
        {
            SetFeedback("Primero selecciona o guarda una empresa fiscal.", false);
            StatusLabel = "Sin empresa";
            return;
        }

        try
        {
            IsBusy = true;
            var rows = await _reclassificationService.GetCandidatesAsync(
                _sessionState.EmpresaFiscalId,
                EjercicioConsulta,
                MesConsulta,
                SelectedSource.Value);

            // Rebuilding replaces every item, so earlier selections are lost and every new item
            // starts unselected.
            Items.Clear();
            foreach (var row in rows)
            {
                var item = new CfdiReclassificationItemViewModel(row);
                // Recounts the selection each time a row's IsSelected changes, keeping
                // SelectedCount in step with the checkboxes.
                item.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(CfdiReclassificationItemViewModel.IsSelected))
                    {
                        UpdateSelectedCount();
                    }
                };
                Items.Add(item);
            }

            // Recomputes the count after the rebuild, because the old selection no longer applies.
            UpdateSelectedCount();
            SetFeedback($"Se cargaron {Items.Count} CFDI para revision contable.", true);
            StatusLabel = "Consulta lista";
        }
        catch (Exception exception)
        {
            SetFeedback($"No fue posible cargar los CFDI: {exception.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        // Takes the ids of the ticked rows at the moment the command runs.
        var cfdiIds = Items.Where(item => item.IsSelected).Select(item => item.CfdiMetadataId).ToArray();
        if (cfdiIds.Length == 0)
        {
            SetFeedback("Selecciona al menos un CFDI para aplicar la reclasificacion.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        // Guards the target month, since the year and month are sent to the service as entered.
        if (MesAplicacion is < 1 or > 12)
        {
            SetFeedback("Selecciona un mes de aplicacion valido.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            // The service returns the number of affected CFDI, and the current Windows user name
            // is passed along with the change.
            var affected = await _reclassificationService.ApplyAsync(
                _sessionState.EmpresaFiscalId,
                cfdiIds,
                EjercicioAplicacion,
                MesAplicacion,
                Motivo,
                Environment.UserName);

            // Reloads so each row shows its new applied period.
            await LoadAsync();
            // If the reload failed or was blocked, its error message stays and no success message
            // replaces it.
            if (!IsSuccessMessage)
            {
                return;
            }

            // With 3 affected rows and target 2024/5, this reads "Se reclasificaron 3 CFDI al
            // periodo 2024-05."
            SetFeedback($"Se reclasificaron {affected} CFDI al periodo {EjercicioAplicacion}-{MesAplicacion:00}.", true);
            StatusLabel = "Reclasificado";
        }
        catch (Exception exception)
        {
            SetFeedback($"No fue posible aplicar la reclasificacion: {exception.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RemoveAsync()
    {
        if (!EnsureOperationalLicense())
        {
            return;
        }

        // Uses the same selection snapshot as apply but needs no month check, because removal
        // takes no target period.
        var cfdiIds = Items.Where(item => item.IsSelected).Select(item => item.CfdiMetadataId).ToArray();
        if (cfdiIds.Length == 0)
        {
            SetFeedback("Selecciona al menos un CFDI para quitar la reclasificacion.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            var affected = await _reclassificationService.RemoveAsync(
                _sessionState.EmpresaFiscalId,
                cfdiIds,
                Environment.UserName);

            // Reloads so cleared rows show a blank applied period, then keeps any reload error in
            // place of the success message.
            await LoadAsync();
            if (!IsSuccessMessage)
            {
                return;
            }

            SetFeedback($"Se removio la reclasificacion de {affected} CFDI.", true);
            StatusLabel = "Sin reclasificacion";
        }
        catch (Exception exception)
        {
            SetFeedback($"No fue posible quitar la reclasificacion: {exception.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateSelectedCount()
    {
        // Counts across the whole current Items list rather than adjusting a running total.
        SelectedCount = Items.Count(item => item.IsSelected);
    }

    /// <summary>
    /// Returns false after writing the lock message and status, so callers only need to return.
    /// </summary>
    private bool EnsureOperationalLicense()
    {
        if (_sessionState.IsOperationalLicenseAllowed)
        {
            return true;
        }

        SetFeedback(_sessionState.BuildOperationalLockMessage("la reclasificacion CFDI"), false);
        StatusLabel = "Licencia requerida";
        return false;
    }
}
