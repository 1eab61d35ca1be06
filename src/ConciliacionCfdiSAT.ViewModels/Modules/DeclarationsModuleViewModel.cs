/*
 * Backs a screen where an accountant records filed tax declarations for the fiscal company held in
 * the shared session state, together with the compensation folios applied against each one.
 * Records are loaded from, saved to and deleted through the declaration service, and each loaded
 * record is wrapped in a read-only row view model for the grid. Selecting a row copies its data
 * into editable form properties. The save and delete commands rebuild a record from those
 * properties, then reload the grid. When the session's fiscal company changes, the form is reset
 * and the list reloaded, so the screen never shows records from another company.
 */
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Domain = ConciliacionCfdiSAT.Domain;
using Application = ConciliacionCfdiSAT.Application;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

/// <summary>
/// Pairs a tax type with its display text for the compensation tax picker.
/// </summary>
public sealed class DeclaracionImpuestoOptionViewModel(Domain.Enums.DeclaracionImpuestoType value, string label)
{
    public Domain.Enums.DeclaracionImpuestoType Value { get; } = value;
    public string Label { get; } = label;
}

/// <summary>
/// Read-only grid row built once from a stored declaration. It keeps the DTO in Source so that
/// selecting the row can refill the form without another service call.
/// </summary>
public sealed class DeclaracionPresentadaItemViewModel
{
    public DeclaracionPresentadaItemViewModel(Domain.Dtos.DeclaracionPresentadaDto dto)
    {
        Source = dto;
        Id = dto.Id;
        FolioDeclaracion = dto.FolioDeclaracion;
        FechaPresentacion = dto.FechaPresentacion;
        // Joins year and zero-padded month, so Ejercicio 2024 with Periodo 3 shows as "2024-03".
        Periodo = $"{dto.Ejercicio}-{dto.Periodo:00}";
        ImporteDeclarado = dto.ImporteDeclarado;
        // Picks one VAT figure from the ways a record can hold it. A positive IvaMonto wins;
        // otherwise IvaFavor if positive; otherwise IvaContra. For example, IvaMonto 0, IvaFavor 0
        // and IvaContra 300 give 300.
        IvaMonto = dto.IvaMonto > 0 ? dto.IvaMonto : dto.IvaFavor > 0 ? dto.IvaFavor : dto.IvaContra;
        // Uses the stored flag only when IvaMonto is set; otherwise a positive IvaFavor means in
        // favor. With IvaMonto 0 and IvaFavor 500 the row reads 500 "A favor".
        IvaEsFavor = dto.IvaMonto > 0 ? dto.IvaEsFavor : dto.IvaFavor > 0;
        IvaTipoLabel = IvaEsFavor ? "A favor" : "A pagar";
        IsrPagar = dto.IsrPagar;
        IepsPagar = dto.IepsPagar;
        TotalCompensacionIsr = dto.TotalCompensacionIsr;
        TotalCompensacionIva = dto.TotalCompensacionIva;
        IsrRemanente = dto.IsrRemanente;
        IvaRemanente = dto.IvaRemanente;
        // Counts the compensation folios attached to the declaration, not the taxes they cover.
        TotalFolios = dto.Compensaciones.Count;
    }

    public Domain.Dtos.DeclaracionPresentadaDto Source { get; }
    public long Id { get; }
    public string FolioDeclaracion { get; }
    public DateTime FechaPresentacion { get; }
    public string Periodo { get; }
    public decimal ImporteDeclarado { get; }
    public decimal IvaMonto { get; }
    public bool IvaEsFavor { get; }
    public string IvaTipoLabel { get; }
    public decimal IsrPagar { get; }
    public decimal IepsPagar { get; }
    public decimal TotalCompensacionIsr { get; }
    public decimal TotalCompensacionIva { get; }
    public decimal IsrRemanente { get; }
    public decimal IvaRemanente { get; }
    public int TotalFolios { get; }
}

public sealed class DeclarationsModuleViewModel : ModuleViewModelBase
{
    private readonly Application.Contracts.Services.IDeclaracionPresentadaService _declaracionPresentadaService;
    private readonly ApplicationSessionState _sessionState;

    /// <summary>
    /// Form state follows. _editingId is 0 for a new declaration and the stored Id while editing an
    /// existing one; SaveAsync sends it as the record Id.
    /// </summary>
    private DeclaracionPresentadaItemViewModel? _selectedDeclaration;
    private DeclaracionCompensacionItemViewModel? _selectedCompensation;
    private DeclaracionImpuestoOptionViewModel? _selectedCompensationTax;
    private long _editingId;
    private string _folioDeclaracion = string.Empty;
    private DateTime _fechaPresentacion;
    private int _ejercicio;
    private PeriodOptionViewModel _selectedPeriodo;
    private decimal _importeDeclarado;
    private decimal _ivaMonto;
    private bool _ivaEsFavor;
    private decimal _isrPagar;
    private decimal _iepsPagar;
    private decimal _isrRemanente;
    private decimal _ivaRemanente;
    private string _observaciones = string.Empty;
    private string _compensationFolioOrigen = string.Empty;
    private decimal _compensationImporteAplicado;
    private decimal _compensationRemanentePosterior;
    private string _compensationObservaciones = string.Empty;
    private int _totalDeclaraciones;
    private decimal _totalImporteDeclarado;
    private decimal _totalIvaFavor;
    private decimal _totalIvaCargo;
    private decimal _totalIsrPagar;
    private decimal _totalCompensado;

    public DeclarationsModuleViewModel(
        Application.Contracts.Services.IDeclaracionPresentadaService declaracionPresentadaService,
        ApplicationSessionState sessionState)
        : base("Hojas de trabajo", "Declaraciones presentadas y aplicaciones de compensacion capturadas por el contador.", "Listo")
    {
        _declaracionPresentadaService = declaracionPresentadaService;
        _sessionState = sessionState;

        _fechaPresentacion = DateTime.Today;
        // Defaults the year to the session fiscal year, falling back to the current year when the
        // session has none.
        _ejercicio = sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year;
        AvailablePeriods = BuildPeriods();
        // First cannot fail here: the chosen month is always 1 to 12, and BuildPeriods creates an
        // option for every month in that range.
        _selectedPeriodo = AvailablePeriods.First(item => item.Value == (sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month));
        TaxOptions =
        [
            new DeclaracionImpuestoOptionViewModel(Domain.Enums.DeclaracionImpuestoType.Isr, "ISR"),
            new DeclaracionImpuestoOptionViewModel(Domain.Enums.DeclaracionImpuestoType.Iva, "IVA"),
            new DeclaracionImpuestoOptionViewModel(Domain.Enums.DeclaracionImpuestoType.Ieps, "IEPS")
        ];
        // ISR is preselected, so AddCompensation starts with a tax chosen.
        _selectedCompensationTax = TaxOptions.First();

        NewCommand = new RelayCommand(_ => PrepareNew());
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync());
        AddCompensationCommand = new RelayCommand(_ => AddCompensation());
        RemoveCompensationCommand = new RelayCommand(_ => RemoveCompensation());
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());

        SummaryLines.Add("Permite capturar declaraciones presentadas y folios de compensacion asociados.");
        SummaryLines.Add("Las compensaciones soportan multiples folios por declaracion, incluyendo remanentes.");
        SummaryLines.Add("El IVA se captura como monto unico y se marca si queda a favor; el ISR mensual solo se captura por pagar.");
        SummaryLines.Add("La informacion se guarda como JSON dentro de PapelesTrabajo\\Declaraciones para no ensuciar la base local.");

        // Both startup steps run in the constructor. The subscription keeps the list tied to the
        // session's company. The initial load is not awaited, and LoadAsync reports its own errors
        // through the feedback message.
        _sessionState.PropertyChanged += SessionStateOnPropertyChanged;
        _ = LoadAsync();
    }

    public ObservableCollection<DeclaracionPresentadaItemViewModel> Declarations { get; } = [];
    public ObservableCollection<DeclaracionCompensacionItemViewModel> CompensationItems { get; } = [];
    public ObservableCollection<PeriodOptionViewModel> AvailablePeriods { get; }
    /// <summary>
    /// Holds the same year range that ValidateForm accepts for Ejercicio.
    /// </summary>
    public ObservableCollection<int> AvailableYears { get; } = BuildYears();
    public IReadOnlyCollection<DeclaracionImpuestoOptionViewModel> TaxOptions { get; }

    public DeclaracionPresentadaItemViewModel? SelectedDeclaration
    {
        get => _selectedDeclaration;
        set
        {
            // When SetProperty reports no change, the form is left alone, so re-selecting the same
            // row does not discard unsaved edits.
            if (!SetProperty(ref _selectedDeclaration, value))
            {
                return;
            }

            // Setting the selection to null does not clear the form. PrepareNew resets the fields
            // itself.
            if (value is not null)
            {
                LoadFromDto(value.Source);
            }
        }
    }

    public DeclaracionCompensacionItemViewModel? SelectedCompensation
    {
        get => _selectedCompensation;
        set => SetProperty(ref _selectedCompensation, value);
    }

    public DeclaracionImpuestoOptionViewModel? SelectedCompensationTax
    {
        get => _selectedCompensationTax;
        set => SetProperty(ref _selectedCompensationTax, value);
    }

    public string FolioDeclaracion { get => _folioDeclaracion; set => SetProperty(ref _folioDeclaracion, value); }
    public DateTime FechaPresentacion { get => _fechaPresentacion; set => SetProperty(ref _fechaPresentacion, value); }
    public int Ejercicio { get => _ejercicio; set => SetProperty(ref _ejercicio, value); }
    public PeriodOptionViewModel SelectedPeriodo { get => _selectedPeriodo; set => SetProperty(ref _selectedPeriodo, value); }
    public decimal IvaMonto { get => _ivaMonto; set => SetProperty(ref _ivaMonto, value); }
    public decimal ImporteDeclarado { get => _importeDeclarado; set => SetProperty(ref _importeDeclarado, value); }
    public bool IvaEsFavor { get => _ivaEsFavor; set => SetProperty(ref _ivaEsFavor, value); }
    public decimal IsrPagar { get => _isrPagar; set => SetProperty(ref _isrPagar, value); }
    public decimal IepsPagar { get => _iepsPagar; set => SetProperty(ref _iepsPagar, value); }
    public decimal IsrRemanente { get => _isrRemanente; set => SetProperty(ref _isrRemanente, value); }
    public decimal IvaRemanente { get => _ivaRemanente; set => SetProperty(ref _ivaRemanente, value); }
    public string Observaciones { get => _observaciones; set => SetProperty(ref _observaciones, value); }
    public string CompensationFolioOrigen { get => _compensationFolioOrigen; set => SetProperty(ref _compensationFolioOrigen, value); }
    public decimal CompensationImporteAplicado { get => _compensationImporteAplicado; set => SetProperty(ref _compensationImporteAplicado, value); }
    public decimal CompensationRemanentePosterior { get => _compensationRemanentePosterior; set => SetProperty(ref _compensationRemanentePosterior, value); }
    public string CompensationObservaciones { get => _compensationObservaciones; set => SetProperty(ref _compensationObservaciones, value); }

    public int TotalDeclaraciones { get => _totalDeclaraciones; private set => SetProperty(ref _totalDeclaraciones, value); }
    public decimal TotalImporteDeclarado { get => _totalImporteDeclarado; private set => SetProperty(ref _totalImporteDeclarado, value); }
    public decimal TotalIvaFavor { get => _totalIvaFavor; private set => SetProperty(ref _totalIvaFavor, value); }
    public decimal TotalIvaCargo { get => _totalIvaCargo; private set => SetProperty(ref _totalIvaCargo, value); }
    public decimal TotalIsrPagar { get => _totalIsrPagar; private set => SetProperty(ref _totalIsrPagar, value); }
    public decimal TotalCompensado { get => _totalCompensado; private set => SetProperty(ref _totalCompensado, value); }
    /// <summary>
    /// These two totals are computed from CompensationItems on every read, and nothing raises
    /// change events for them automatically. That is why every method that changes
    /// CompensationItems raises OnPropertyChanged for both. IEPS compensations have no matching
    /// total.
    /// </summary>
    public decimal TotalCompensacionIsr => CompensationItems.Where(item => item.Impuesto == Domain.Enums.DeclaracionImpuestoType.Isr).Sum(item => item.ImporteAplicado);
    public decimal TotalCompensacionIva => CompensationItems.Where(item => item.Impuesto == Domain.Enums.DeclaracionImpuestoType.Iva).Sum(item => item.ImporteAplicado);

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand AddCompensationCommand { get; }
    public RelayCommand RemoveCompensationCommand { get; }

    private async Task LoadAsync()
    {
        // Without a saved fiscal company, nothing is queried: the list is emptied and the summary
        // totals drop to zero.
        if (_sessionState.EmpresaFiscalId <= 0)
        {
            Declarations.Clear();
            UpdateSummary();
            SetFeedback("Primero guarda la empresa fiscal en Configuracion para usar este modulo.", false);
            StatusLabel = "Sin empresa";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Cargando";
            var items = await _declaracionPresentadaService.GetByEmpresaFiscalIdAsync(_sessionState.EmpresaFiscalId);
            // The grid is cleared only after the service call returns. If the call fails, the
            // previous rows stay visible next to the error message.
            Declarations.Clear();

            foreach (var item in items)
            {
                Declarations.Add(new DeclaracionPresentadaItemViewModel(item));
            }

            // Summary totals are recomputed from the freshly built rows so they always match the
            // grid.
            UpdateSummary();
            SetFeedback($"Declaraciones cargadas correctamente. Registros: {Declarations.Count}.", true);
            StatusLabel = "Hoja de trabajo";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible cargar las declaraciones: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        // Every validation error is collected and shown together, one per line, and nothing is
        // sent to the service while any error remains.
        var errors = ValidateForm();
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Guardando";
            // A new DTO is built entirely from the form properties. An Id of 0 marks a new record,
            // and any other value is the record being edited.
            var dto = new Domain.Dtos.DeclaracionPresentadaDto
            {
                Id = _editingId,
                EmpresaFiscalId = _sessionState.EmpresaFiscalId,
                FolioDeclaracion = FolioDeclaracion,
                FechaPresentacion = FechaPresentacion.Date,
                Ejercicio = Ejercicio,
                Periodo = SelectedPeriodo.Value,
                ImporteDeclarado = ImporteDeclarado,
                IvaMonto = IvaMonto,
                IvaEsFavor = IvaEsFavor,
                IvaFavor = IvaEsFavor ? IvaMonto : 0,
                IvaContra = IvaEsFavor ? 0 : IvaMonto,
                IsrPagar = IsrPagar,
                IepsPagar = IepsPagar,
                IsrRemanente = IsrRemanente,
                IvaRemanente = IvaRemanente,
                Observaciones = Observaciones,
                Compensaciones = CompensationItems.Select(item => item.Source).ToArray()
            };

            // The current OS user name goes to the service along with the record.
            var saved = await _declaracionPresentadaService.SaveAsync(dto, Environment.UserName);
            // After reloading, the saved row is selected by the Id the service returned. Its
            // setter then reloads the form, and for a new record this sets _editingId to the new
            // Id. The success message is set last so it replaces the load message.
            await LoadAsync();
            SelectedDeclaration = Declarations.FirstOrDefault(item => item.Id == saved.Id);
            SetFeedback($"Declaracion {saved.FolioDeclaracion} guardada correctamente.", true);
            StatusLabel = "Guardado";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible guardar la declaracion: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        // Only a record loaded from the grid can be deleted. A new, unsaved form has _editingId 0.
        if (_editingId <= 0)
        {
            SetFeedback("Selecciona primero una declaracion para eliminarla.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Eliminando";
            await _declaracionPresentadaService.DeleteAsync(_sessionState.EmpresaFiscalId, _editingId, Environment.UserName);
            // The form is reset before the reload so it does not keep the data of the deleted
            // declaration.
            PrepareNew();
            await LoadAsync();
            SetFeedback("Declaracion eliminada correctamente.", true);
            StatusLabel = "Eliminado";
        }
        catch (Exception ex)
        {
            SetFeedback("No fue posible eliminar la declaracion: " + ex.Message, false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adds a folio only to the in-memory list. It is not stored until SaveAsync runs.
    /// </summary>
    private void AddCompensation()
    {
        if (string.IsNullOrWhiteSpace(CompensationFolioOrigen))
        {
            SetFeedback("Captura el folio origen de la compensacion.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        // The applied amount must be positive, while the remaining balance after applying it is
        // taken as entered.
        if (CompensationImporteAplicado <= 0)
        {
            SetFeedback("El importe aplicado de la compensacion debe ser mayor a cero.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        CompensationItems.Add(new DeclaracionCompensacionItemViewModel(new Domain.Dtos.DeclaracionCompensacionDto
        {
            Impuesto = SelectedCompensationTax!.Value,
            FolioOrigen = CompensationFolioOrigen.Trim().ToUpperInvariant(),
            ImporteAplicado = CompensationImporteAplicado,
            RemanentePosterior = CompensationRemanentePosterior,
            Observaciones = CompensationObservaciones?.Trim() ?? string.Empty
        }));

        // The input fields are cleared so the next folio can be typed without leftovers.
        CompensationFolioOrigen = string.Empty;
        CompensationImporteAplicado = 0;
        CompensationRemanentePosterior = 0;
        CompensationObservaciones = string.Empty;
        OnPropertyChanged(nameof(TotalCompensacionIsr));
        OnPropertyChanged(nameof(TotalCompensacionIva));
    }

    private void RemoveCompensation()
    {
        if (SelectedCompensation is null)
        {
            SetFeedback("Selecciona un folio de compensacion para quitarlo.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        // Removes only the row the user selected and then clears the selection.
        CompensationItems.Remove(SelectedCompensation);
        SelectedCompensation = null;
        OnPropertyChanged(nameof(TotalCompensacionIsr));
        OnPropertyChanged(nameof(TotalCompensacionIva));
    }

    /// <summary>
    /// Returns the form to a blank new declaration. It clears the edited Id, the selection, every
    /// field and the compensation list, and restores the default year and month.
    /// </summary>
    private void PrepareNew()
    {
        _editingId = 0;
        // Setting the selection to null goes through the setter, which does not call LoadFromDto,
        // so the resets below are not overwritten.
        SelectedDeclaration = null;
        FolioDeclaracion = string.Empty;
        FechaPresentacion = DateTime.Today;
        Ejercicio = _sessionState.FiscalYear > 0 ? _sessionState.FiscalYear : DateTime.Today.Year;
        SelectedPeriodo = AvailablePeriods.First(item => item.Value == (_sessionState.FiscalMonth is >= 1 and <= 12 ? _sessionState.FiscalMonth : DateTime.Today.Month));
        ImporteDeclarado = 0;
        IvaMonto = 0;
        IvaEsFavor = false;
        IsrPagar = 0;
        IepsPagar = 0;
        IsrRemanente = 0;
        IvaRemanente = 0;
        Observaciones = string.Empty;
        CompensationItems.Clear();
        CompensationFolioOrigen = string.Empty;
        CompensationImporteAplicado = 0;
        CompensationRemanentePosterior = 0;
        CompensationObservaciones = string.Empty;
        OnPropertyChanged(nameof(TotalCompensacionIsr));
        OnPropertyChanged(nameof(TotalCompensacionIva));
        StatusLabel = "Nueva declaracion";
    }

    /// <summary>
    /// Copies a stored declaration into the form and makes its Id the target of the next save or
    /// delete.
    /// </summary>
    private void LoadFromDto(Domain.Dtos.DeclaracionPresentadaDto dto)
    {
        _editingId = dto.Id;
        FolioDeclaracion = dto.FolioDeclaracion;
        FechaPresentacion = dto.FechaPresentacion;
        Ejercicio = dto.Ejercicio;
        // A stored month outside 1 to 12 has no matching option, so the form falls back to the
        // first option, January.
        SelectedPeriodo = AvailablePeriods.FirstOrDefault(item => item.Value == dto.Periodo) ?? AvailablePeriods.First();
        ImporteDeclarado = dto.ImporteDeclarado;
        // Applies the same VAT fallback as the row view model, so the form and the grid show the
        // same figure.
        IvaMonto = dto.IvaMonto > 0 ? dto.IvaMonto : dto.IvaFavor > 0 ? dto.IvaFavor : dto.IvaContra;
        IvaEsFavor = dto.IvaMonto > 0 ? dto.IvaEsFavor : dto.IvaFavor > 0;
        IsrPagar = dto.IsrPagar;
        IepsPagar = dto.IepsPagar;
        IsrRemanente = dto.IsrRemanente;
        IvaRemanente = dto.IvaRemanente;
        Observaciones = dto.Observaciones;
        // The compensation rows are rebuilt from the stored list, replacing any rows added to the
        // form before this selection.
        CompensationItems.Clear();
        foreach (var item in dto.Compensaciones)
        {
            CompensationItems.Add(new DeclaracionCompensacionItemViewModel(item));
        }

        OnPropertyChanged(nameof(TotalCompensacionIsr));
        OnPropertyChanged(nameof(TotalCompensacionIva));
        StatusLabel = "Edicion";
    }

    /// <summary>
    /// Totals cover only the records loaded from the service, never unsaved form edits.
    /// </summary>
    private void UpdateSummary()
    {
        TotalDeclaraciones = Declarations.Count;
        TotalImporteDeclarado = Declarations.Sum(item => item.ImporteDeclarado);
        // Each row's single IvaMonto is counted in exactly one of the favor or against totals,
        // according to its flag.
        TotalIvaFavor = Declarations.Where(item => item.IvaEsFavor).Sum(item => item.IvaMonto);
        TotalIvaCargo = Declarations.Where(item => !item.IvaEsFavor).Sum(item => item.IvaMonto);
        TotalIsrPagar = Declarations.Sum(item => item.IsrPagar);
        // Compensation totals come from each stored record's folios, not from the form's
        // CompensationItems.
        TotalCompensado = Declarations.Sum(item => item.Source.Compensaciones.Sum(compensacion => compensacion.ImporteAplicado));
    }

    private List<string> ValidateForm()
    {
        var errors = new List<string>();
        if (_sessionState.EmpresaFiscalId <= 0)
        {
            errors.Add("Primero guarda la empresa fiscal en Configuracion.");
        }

        if (string.IsNullOrWhiteSpace(FolioDeclaracion))
        {
            errors.Add("Folio de declaracion: este campo es obligatorio.");
        }

        // The accepted range runs from 2020 to two years past the current year, the same as the
        // year list built by BuildYears.
        if (Ejercicio < 2020 || Ejercicio > DateTime.Today.Year + 2)
        {
            errors.Add("Ejercicio: captura un valor valido.");
        }

        if (SelectedPeriodo.Value is < 1 or > 12)
        {
            errors.Add("Periodo: selecciona un mes valido.");
        }

        // Only VAT, ISR and IEPS are checked for negative values. The declared amount and the
        // remaining balances are not validated.
        if (IvaMonto < 0)
        {
            errors.Add("IVA del periodo: captura un monto mayor o igual a cero.");
        }

        if (IsrPagar < 0)
        {
            errors.Add("ISR por pagar: captura un monto mayor o igual a cero.");
        }

        if (IepsPagar < 0)
        {
            errors.Add("IEPS: captura un monto mayor o igual a cero.");
        }

        return errors;
    }

    /// <summary>
    /// Reacts only to a change of fiscal company. Other session changes do not reset the form.
    /// Because LoadAsync handles its own exceptions, this async void handler does not surface load
    /// failures.
    /// </summary>
    private async void SessionStateOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!string.Equals(e.PropertyName, nameof(ApplicationSessionState.EmpresaFiscalId), StringComparison.Ordinal))
        {
            return;
        }

        PrepareNew();
        await LoadAsync();
    }

    private static ObservableCollection<int> BuildYears()
    {
        var values = new ObservableCollection<int>();
        for (var year = 2020; year <= DateTime.Today.Year + 2; year++)
        {
            values.Add(year);
        }

        return values;
    }

    private static ObservableCollection<PeriodOptionViewModel> BuildPeriods()
    {
        // Month names come from the Mexican Spanish culture, so March shows as "03 - marzo".
        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
        var values = new ObservableCollection<PeriodOptionViewModel>();
        for (var month = 1; month <= 12; month++)
        {
            values.Add(new PeriodOptionViewModel(month, $"{month:00} - {culture.DateTimeFormat.GetMonthName(month)}"));
        }

        return values;
    }
}
