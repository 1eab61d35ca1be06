/*
 * Holds the editable company and working-folder configuration that the user sees, and keeps it in
 * step with the shared session state. The constructor seeds its fields from the passed DTOs,
 * falling back to the session, then blocks once to load the company list. Save, activate and
 * import all call the configuration or transfer service, copy the results into the properties and
 * the session, and then reload the company list. Any edit to the RFC or to one of the four
 * configurable routes recomputes the read-only derived folders through CompanyDirectoryLayout.
 * IsNewCompanyMode decides whether a save sends id 0 and whether typing an RFC fills in the
 * default routes.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Application.Support;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Navigation;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class ConfigurationModuleViewModel : ModuleViewModelBase
{
    private readonly IConfigurationService _configurationService;
    private readonly IDataTransferService _dataTransferService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// The constructor writes these backing fields directly, so the setter side effects, such as
    /// the layout suggestion, do not run while the object is being built.
    /// </summary>
    private string _rfc;
    private string _razonSocial;
    private string _nombreCorto;
    private string _rutaXml;
    private string _rutaZip;
    private string _rutaExcel;
    private string _rutaLogs;
    private string _rutaBaseEmpresa;
    private string _rutaFiel;
    private string _rutaAcuses;
    private string _rutaPdfs;
    private string _rutaPapelesTrabajo;
    private int _ejercicioActivo;
    private int _mesActivo;
    private string _ambienteSat;
    private EmpresaFiscalDto? _selectedEmpresa;
    /// <summary>
    /// Starts as true so that an empty company list leaves the form ready to register a company;
    /// LoadCompanies then sets it from the list it gets.
    /// </summary>
    private bool _isNewCompanyMode;

    public ConfigurationModuleViewModel(
        IConfigurationService configurationService,
        IDataTransferService dataTransferService,
        ApplicationSessionState sessionState,
        EmpresaFiscalDto? empresaFiscal,
        ConfiguracionSistemaDto? configuracionSistema)
        : base(
            "Configuracion",
            "Registro de empresa fiscal, rutas operativas y ambiente SAT.",
            "Listo para editar")
    {
        _rutaBaseEmpresa = string.Empty;
        _rutaFiel = string.Empty;
        _rutaAcuses = string.Empty;
        _rutaPdfs = string.Empty;
        _rutaPapelesTrabajo = string.Empty;
        _isNewCompanyMode = true;
        Empresas = new ObservableCollection<EmpresaFiscalDto>();
        _configurationService = configurationService;
        _dataTransferService = dataTransferService;
        _sessionState = sessionState;

        _rfc = empresaFiscal?.Rfc ?? sessionState.Rfc;
        _razonSocial = empresaFiscal?.RazonSocial ?? sessionState.FiscalName;
        _nombreCorto = empresaFiscal?.NombreCorto ?? sessionState.TradeName;
        _rutaXml = configuracionSistema?.RutaXml ?? string.Empty;
        _rutaZip = configuracionSistema?.RutaZip ?? string.Empty;
        _rutaExcel = configuracionSistema?.RutaExcel ?? string.Empty;
        _rutaLogs = configuracionSistema?.RutaLogs ?? string.Empty;
        // The year falls back from the configuration to the session, then to the current year. A
        // session year of 0 or less counts as unset.
        _ejercicioActivo = configuracionSistema?.EjercicioActivo ?? (sessionState.FiscalYear > 0 ? sessionState.FiscalYear : DateTime.Today.Year);
        // The month uses the session value only when it lies in 1..12. For example, a session
        // month of 0 gives DateTime.Today.Month.
        _mesActivo = configuracionSistema?.MesActivo ?? (sessionState.FiscalMonth is >= 1 and <= 12 ? sessionState.FiscalMonth : DateTime.Today.Month);
        _ambienteSat = configuracionSistema?.AmbienteSat ?? sessionState.SatEnvironment;

        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        ValidateCommand = new RelayCommand(_ => Validate());
        ActivateCompanyCommand = new AsyncRelayCommand(_ => ActivateSelectedCompanyAsync());
        NewCompanyCommand = new RelayCommand(_ => PrepareNewCompany());
        CreateFoldersCommand = new RelayCommand(_ => CreateFolders());

        SummaryLines.Add("Permite registrar la empresa activa y la configuracion general de trabajo.");
        SummaryLines.Add("Los cambios se guardan en la base local y actualizan el estado operativo de la sesion.");
        SummaryLines.Add("Al registrar una empresa nueva, el sistema propone el expediente en Documentos\\CFDIs\\RFC.");

        // A constructor cannot await, so this call blocks on the service. It must run before
        // RefreshDerivedDirectories, which reads the RFC and the routes set above.
        LoadCompanies();
        RefreshDerivedDirectories();
    }

    public ObservableCollection<EmpresaFiscalDto> Empresas { get; }

    public string Rfc
    {
        get => _rfc;
        set
        {
            // SetProperty returns true only when the value actually changed, so setting the same
            // RFC again recomputes nothing.
            if (SetProperty(ref _rfc, value))
            {
                // Runs before RefreshDerivedDirectories because the suggestion may fill the four
                // routes by writing their fields directly, and the derived folders must be rebuilt
                // from those new routes.
                TrySuggestStandardLayout();
                RefreshDerivedDirectories();
            }
        }
    }

    public string RazonSocial
    {
        get => _razonSocial;
        set => SetProperty(ref _razonSocial, value);
    }

    public string NombreCorto
    {
        get => _nombreCorto;
        set => SetProperty(ref _nombreCorto, value);
    }

    public string RutaXml
    {
        get => _rutaXml;
        set
        {
            if (SetProperty(ref _rutaXml, value))
            {
                RefreshDerivedDirectories();
            }
        }
    }

    public string RutaZip
    {
        get => _rutaZip;
        set
        {
            if (SetProperty(ref _rutaZip, value))
            {
                RefreshDerivedDirectories();
            }
        }
    }

    public string RutaExcel
    {
        get => _rutaExcel;
        set
        {
            if (SetProperty(ref _rutaExcel, value))
            {
                RefreshDerivedDirectories();
            }
        }
    }

    public string RutaLogs
    {
        get => _rutaLogs;
        set
        {
            if (SetProperty(ref _rutaLogs, value))
            {
                RefreshDerivedDirectories();
            }
        }
    }

    /// <summary>
    /// The derived folders have private setters and are only ever recomputed by
    /// RefreshDerivedDirectories from the RFC and the four configurable routes.
    /// </summary>
    public string RutaBaseEmpresa
    {
        get => _rutaBaseEmpresa;
        private set => SetProperty(ref _rutaBaseEmpresa, value);
    }

    public string RutaFiel
    {
        get => _rutaFiel;
        private set => SetProperty(ref _rutaFiel, value);
    }

    public string RutaAcuses
    {
        get => _rutaAcuses;
        private set => SetProperty(ref _rutaAcuses, value);
    }

    public string RutaPdfs
    {
        get => _rutaPdfs;
        private set => SetProperty(ref _rutaPdfs, value);
    }

    public string RutaPapelesTrabajo
    {
        get => _rutaPapelesTrabajo;
        private set => SetProperty(ref _rutaPapelesTrabajo, value);
    }

    public int EjercicioActivo
    {
        get => _ejercicioActivo;
        set => SetProperty(ref _ejercicioActivo, value);
    }

    public int MesActivo
    {
        get => _mesActivo;
        set => SetProperty(ref _mesActivo, value);
    }

    public string AmbienteSat
    {
        get => _ambienteSat;
        set => SetProperty(ref _ambienteSat, value);
    }

    /// <summary>
    /// Selecting a company only changes this field. The form fields and the session change only
    /// when ActivateCompanyCommand runs.
    /// </summary>
    public EmpresaFiscalDto? SelectedEmpresa
    {
        get => _selectedEmpresa;
        set => SetProperty(ref _selectedEmpresa, value);
    }

    public bool IsNewCompanyMode
    {
        get => _isNewCompanyMode;
        private set => SetProperty(ref _isNewCompanyMode, value);
    }

    public RelayCommand ValidateCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand ActivateCompanyCommand { get; }

    public RelayCommand NewCompanyCommand { get; }

    public RelayCommand CreateFoldersCommand { get; }

    /// <summary>
    /// Exits early with a license message when the session does not allow data transfer.
    /// ConfigureAwait(true) resumes on the captured context, so the status and feedback properties
    /// are set back there. IsBusy is cleared in finally, on both success and failure.
    /// </summary>
    public async Task ExportDataAsync(string packagePath)
    {
        if (!_sessionState.CanTransferData)
        {
            SetFeedback(_sessionState.BuildTransferLockMessage(), false);
            StatusLabel = "Licencia requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Exportando";
            var result = await _dataTransferService.ExportAsync(packagePath, Environment.UserName).ConfigureAwait(true);
            SetFeedback(result.Message, true);
            StatusLabel = "Exportado";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible exportar la informacion: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Behaves like the export, then reloads the company list and the derived folders, because an
    /// import can change the stored companies. The feedback adds the number of credentials the
    /// service reports as needing review.
    /// </summary>
    public async Task ImportDataAsync(string packagePath)
    {
        if (!_sessionState.CanTransferData)
        {
            SetFeedback(_sessionState.BuildTransferLockMessage(), false);
            StatusLabel = "Licencia requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Importando";
            var result = await _dataTransferService.ImportAsync(packagePath, Environment.UserName).ConfigureAwait(true);
            await RefreshCompaniesAsync().ConfigureAwait(true);
            RefreshDerivedDirectories();
            SetFeedback($"{result.Message} Credenciales que requieren revision: {result.CredencialesRequierenRevision}.", true);
            StatusLabel = "Importado";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible importar la informacion: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void SetStartupError(string message)
    {
        SetFeedback(message, false);
        StatusLabel = "Sin conexion";
    }

    /// <summary>
    /// Runs the same checks as SaveAsync but persists nothing. Every error is shown, one per line,
    /// not just the first.
    /// </summary>
    private void Validate()
    {
        var errors = ValidateFields();
        if (errors.Count == 0)
        {
            SetFeedback("La configuracion es valida para guardado.", true);
            StatusLabel = "Validado";
            return;
        }

        SetFeedback(string.Join(Environment.NewLine, errors), false);
        StatusLabel = "Revision requerida";
    }

    /// <summary>
    /// Validates first and never calls the service when any error exists.
    /// </summary>
    private async Task SaveAsync()
    {
        var errors = ValidateFields();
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

            // Id 0 is sent in new-company mode; otherwise the id of the company active in the
            // session is sent, and that company is updated.
            var empresaId = IsNewCompanyMode ? 0 : _sessionState.EmpresaFiscalId;
            // The RFC is trimmed and upper-cased, so " abc..." is saved as "ABC...". The company
            // is always sent with Activa = true.
            var empresaFiscal = new EmpresaFiscalDto
            {
                Id = empresaId,
                Rfc = Rfc.Trim().ToUpperInvariant(),
                RazonSocial = RazonSocial.Trim(),
                NombreCorto = NombreCorto.Trim(),
                Activa = true
            };

            var configuracionSistema = new ConfiguracionSistemaDto
            {
                EmpresaFiscalId = empresaId,
                RutaXml = RutaXml.Trim(),
                RutaZip = RutaZip.Trim(),
                RutaExcel = RutaExcel.Trim(),
                RutaLogs = RutaLogs.Trim(),
                EjercicioActivo = EjercicioActivo,
                MesActivo = MesActivo,
                AmbienteSat = AmbienteSat.Trim()
            };

            var result = await _configurationService.SaveAsync(empresaFiscal, configuracionSistema, Environment.UserName).ConfigureAwait(true);

            // The ids and routes returned by the service replace the entered values, so the form
            // shows what was actually stored.
            empresaFiscal.Id = result.EmpresaFiscalId;
            RutaXml = result.RutaXml;
            RutaZip = result.RutaZip;
            RutaExcel = result.RutaExcel;
            RutaLogs = result.RutaLogs;
            RefreshDerivedDirectories();

            // The session is updated only after a successful save, and RefreshDerivedProperties is
            // called last so that values depending on these fields see all of them.
            _sessionState.EmpresaFiscalId = result.EmpresaFiscalId;
            _sessionState.FiscalName = empresaFiscal.RazonSocial;
            _sessionState.TradeName = empresaFiscal.NombreCorto;
            _sessionState.Rfc = empresaFiscal.Rfc;
            _sessionState.FiscalYear = result.EjercicioActivo;
            _sessionState.FiscalMonth = result.MesActivo;
            _sessionState.SatEnvironment = result.AmbienteSat;
            _sessionState.RefreshDerivedProperties();

            // Reloads with the saved id so the new or updated company becomes the selection. New
            // mode is then forced off, whatever ApplyCompanies set.
            await RefreshCompaniesAsync(result.EmpresaFiscalId).ConfigureAwait(true);
            IsNewCompanyMode = false;
            SetFeedback("Configuracion guardada correctamente en la base local.", true);
            StatusLabel = "Guardado";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible guardar la configuracion: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Collects every failing rule instead of stopping at the first. The RFC check uses the trimmed
    /// length: 11 or 14 characters fail, 12 or 13 pass. The year must be within 2020..2100 and the
    /// month within 1..12, with both ends included.
    /// </summary>
    private List<string> ValidateFields()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(Rfc) || Rfc.Trim().Length is < 12 or > 13)
        {
            errors.Add("RFC: captura un RFC valido de 12 o 13 caracteres.");
        }

        if (string.IsNullOrWhiteSpace(RazonSocial))
        {
            errors.Add("Razon social: este campo es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(NombreCorto))
        {
            errors.Add("Nombre corto: este campo es obligatorio.");
        }

        if (EjercicioActivo is < 2020 or > 2100)
        {
            errors.Add("Ejercicio activo: captura un valor entre 2020 y 2100.");
        }

        if (MesActivo is < 1 or > 12)
        {
            errors.Add("Mes activo: captura un valor entre 1 y 12.");
        }

        if (string.IsNullOrWhiteSpace(AmbienteSat))
        {
            errors.Add("Ambiente SAT: indica Mock o el ambiente objetivo.");
        }

        return errors;
    }

    /// <summary>
    /// Blocks on the async call because it runs from the constructor.
    /// </summary>
    private void LoadCompanies()
    {
        try
        {
            var companies = _configurationService.GetCompaniesAsync().GetAwaiter().GetResult();
            ApplyCompanies(companies, _sessionState.EmpresaFiscalId);
        }
        catch (Exception ex)
        {
            // If loading fails, new mode depends only on whether the session already has a company
            // id above 0.
            IsNewCompanyMode = _sessionState.EmpresaFiscalId <= 0;
            SetFeedback($"No fue posible cargar las empresas fiscales: {ex.Message}", false);
            StatusLabel = "Error";
        }
    }

    /// <summary>
    /// Marks the selected company active through the service, loads its configuration and copies
    /// both into the form and the session. Nothing is sent when nothing is selected.
    /// </summary>
    private async Task ActivateSelectedCompanyAsync()
    {
        if (SelectedEmpresa is null)
        {
            SetFeedback("Selecciona una empresa fiscal para activarla.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Activando";

            // Activation runs before the configuration lookup, and both use the same selected id.
            await _configurationService.ActivateCompanyAsync(SelectedEmpresa.Id, Environment.UserName).ConfigureAwait(true);
            var config = await _configurationService.GetByEmpresaFiscalIdAsync(SelectedEmpresa.Id).ConfigureAwait(true);

            // Setting Rfc goes through its setter, so in new mode with blank routes it may first
            // fill the default routes. Non-null configuration values below then overwrite them.
            Rfc = SelectedEmpresa.Rfc;
            RazonSocial = SelectedEmpresa.RazonSocial;
            NombreCorto = SelectedEmpresa.NombreCorto;
            // When the company has no stored configuration (null), each field keeps its current
            // value through ??.
            RutaXml = config?.RutaXml ?? RutaXml;
            RutaZip = config?.RutaZip ?? RutaZip;
            RutaExcel = config?.RutaExcel ?? RutaExcel;
            RutaLogs = config?.RutaLogs ?? RutaLogs;
            EjercicioActivo = config?.EjercicioActivo ?? EjercicioActivo;
            MesActivo = config?.MesActivo ?? MesActivo;
            AmbienteSat = config?.AmbienteSat ?? AmbienteSat;
            RefreshDerivedDirectories();

            _sessionState.EmpresaFiscalId = SelectedEmpresa.Id;
            _sessionState.FiscalName = SelectedEmpresa.RazonSocial;
            _sessionState.TradeName = SelectedEmpresa.NombreCorto;
            _sessionState.Rfc = SelectedEmpresa.Rfc;
            // Year, month and environment come from the form properties just set, so they reflect
            // either the stored configuration or the kept values.
            _sessionState.FiscalYear = EjercicioActivo;
            _sessionState.FiscalMonth = MesActivo;
            _sessionState.SatEnvironment = AmbienteSat;
            _sessionState.RefreshDerivedProperties();

            await RefreshCompaniesAsync(SelectedEmpresa.Id).ConfigureAwait(true);
            IsNewCompanyMode = false;
            SetFeedback("Empresa fiscal activada correctamente. Los siguientes procesos operaran con este RFC.", true);
            StatusLabel = "Empresa activa";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible activar la empresa fiscal: {ex.Message}", false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// With no id given, it reselects the company held in the session.
    /// </summary>
    private async Task RefreshCompaniesAsync(long? selectedEmpresaId = null)
    {
        var companies = await _configurationService.GetCompaniesAsync().ConfigureAwait(true);
        ApplyCompanies(companies, selectedEmpresaId ?? _sessionState.EmpresaFiscalId);
    }

    /// <summary>
    /// Replaces the list contents in place, so bindings to Empresas stay on the same collection.
    /// Selection falls through three choices: the matching id, then the first active company, then
    /// the first item. For example, with ids 3 and 5, where 5 is active, and a requested id of 7,
    /// company 5 is chosen. An empty list leaves no selection and turns new mode on.
    /// </summary>
    private void ApplyCompanies(IReadOnlyCollection<EmpresaFiscalDto> companies, long? selectedEmpresaId)
    {
        Empresas.Clear();
        foreach (var company in companies)
        {
            Empresas.Add(company);
        }

        var selectedCompany = Empresas.FirstOrDefault(item => item.Id == selectedEmpresaId)
                            ?? Empresas.FirstOrDefault(item => item.Activa)
                            ?? Empresas.FirstOrDefault();

        SelectedEmpresa = selectedCompany;
        IsNewCompanyMode = selectedCompany is null;
    }

    /// <summary>
    /// Clears the selection first so that no company stays selected while the form is blank. The
    /// routes are cleared after the RFC, and new mode is turned on last. An empty RFC fails the
    /// length check anyway, so no layout is suggested during the reset. Once in new mode with blank
    /// routes, typing a valid RFC later fills in the defaults.
    /// </summary>
    private void PrepareNewCompany()
    {
        SelectedEmpresa = null;
        Rfc = string.Empty;
        RazonSocial = string.Empty;
        NombreCorto = string.Empty;
        RutaXml = string.Empty;
        RutaZip = string.Empty;
        RutaExcel = string.Empty;
        RutaLogs = string.Empty;
        EjercicioActivo = DateTime.Today.Year;
        MesActivo = DateTime.Today.Month;
        AmbienteSat = _sessionState.SatEnvironment;
        RefreshDerivedDirectories();

        IsNewCompanyMode = true;
        SetFeedback("Captura un RFC nuevo y guarda para registrar otra empresa fiscal.", true);
        StatusLabel = "Nueva empresa";
    }

    /// <summary>
    /// Checks only the trimmed RFC length, so blank input gives length 0 and is rejected before any
    /// disk access.
    /// </summary>
    private void CreateFolders()
    {
        var normalizedRfc = Rfc.Trim().ToUpperInvariant();
        if (normalizedRfc.Length is < 12 or > 13)
        {
            SetFeedback("Primero captura un RFC valido para crear la estructura de carpetas.", false);
            StatusLabel = "Revision requerida";
            return;
        }

        var layout = CompanyDirectoryLayout.CreateDefault(normalizedRfc);
        try
        {
            // Only IO and access errors are turned into feedback. Any other exception passes on to
            // the caller.
            layout.EnsureCreated();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetFeedback($"No fue posible crear la estructura de carpetas: {ex.Message}", false);
            StatusLabel = "Error";
            return;
        }

        // The routes are replaced only after the folders were created, so a failure leaves the
        // form unchanged.
        RutaXml = layout.XmlDirectory;
        RutaZip = layout.ZipDirectory;
        RutaExcel = layout.ExcelDirectory;
        RutaLogs = layout.LogsDirectory;
        RefreshDerivedDirectories();

        SetFeedback($"Se creo la estructura base en {layout.RootDirectory}", true);
        StatusLabel = "Carpetas listas";
    }

    /// <summary>
    /// Suggests defaults only in new mode and only while all four routes are blank. Once filled,
    /// later RFC edits leave them alone.
    /// </summary>
    private void TrySuggestStandardLayout()
    {
        if (!IsNewCompanyMode || !AreSystemRoutesEmpty())
        {
            return;
        }

        var normalizedRfc = Rfc.Trim().ToUpperInvariant();
        if (normalizedRfc.Length is < 12 or > 13)
        {
            return;
        }

        var layout = CompanyDirectoryLayout.CreateDefault(normalizedRfc);

        // Writes the fields directly and raises the change notices by hand, so the route setters
        // do not each rebuild the derived folders. The Rfc setter rebuilds them once afterwards.
        _rutaXml = layout.XmlDirectory;
        OnPropertyChanged(nameof(RutaXml));

        _rutaZip = layout.ZipDirectory;
        OnPropertyChanged(nameof(RutaZip));

        _rutaExcel = layout.ExcelDirectory;
        OnPropertyChanged(nameof(RutaExcel));

        _rutaLogs = layout.LogsDirectory;
        OnPropertyChanged(nameof(RutaLogs));
    }

    /// <summary>
    /// Builds a layout from the current RFC and routes on every call and copies its five derived
    /// folders into the read-only properties.
    /// </summary>
    private void RefreshDerivedDirectories()
    {
        var layout = CompanyDirectoryLayout.CreateFromConfiguredPaths(
            Rfc,
            RutaXml,
            RutaZip,
            RutaExcel,
            RutaLogs);

        RutaBaseEmpresa = layout.RootDirectory;
        RutaFiel = layout.FielDirectory;
        RutaAcuses = layout.AcusesDirectory;
        RutaPdfs = layout.PdfDirectory;
        RutaPapelesTrabajo = layout.WorkingPapersDirectory;
    }

    /// <summary>
    /// Whitespace-only routes count as empty, so "  " does not block the suggestion.
    /// </summary>
    private bool AreSystemRoutesEmpty()
    {
        return string.IsNullOrWhiteSpace(RutaXml)
            && string.IsNullOrWhiteSpace(RutaZip)
            && string.IsNullOrWhiteSpace(RutaExcel)
            && string.IsNullOrWhiteSpace(RutaLogs);
    }
}
