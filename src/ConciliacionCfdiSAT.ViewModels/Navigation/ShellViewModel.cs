/*
 * Holds the main window state: an ordered list of navigation entries, each tied to a module, the
 * module currently shown, and summary text copied from the session. CreateDefault wires these in
 * order. It attaches the session, builds eight entries with a placeholder module for any null
 * input, then selects the first entry, which sets CurrentModule. After that, selecting an entry
 * directly or through SelectModule switches CurrentModule. The summary properties are recopied
 * whenever the session raises any PropertyChanged.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Modules;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Navigation;

public sealed class ShellViewModel : ObservableObject
{
    private NavigationItemViewModel? _selectedNavigationItem;
    private ModuleViewModelBase? _currentModule;
    private ApplicationSessionState? _sessionState;

    public string ApplicationTitle { get; } = "ArQuiITax";

    public string CompanySummary { get; private set; } = string.Empty;

    public string DatabaseSummary { get; private set; } = string.Empty;

    public string LicenseStatus { get; private set; } = string.Empty;

    public string LicenseMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Stays false until a session is attached and reports true.
    /// </summary>
    public bool IsOperationalLicenseAllowed { get; private set; }

    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; } = new();

    public ModuleViewModelBase? CurrentModule
    {
        get => _currentModule;
        // The setter is private, so the shown module only changes through SelectedNavigationItem.
        private set => SetProperty(ref _currentModule, value);
    }

    public NavigationItemViewModel? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            // CurrentModule follows only when SetProperty reports a change and the new value is
            // not null. Setting null clears the selection but leaves the last module shown.
            if (SetProperty(ref _selectedNavigationItem, value) && value is not null)
            {
                CurrentModule = value.Module;
            }
        }
    }

    public static ShellViewModel CreateDefault(ShellInitializationModel initializationModel)
    {
        var shell = new ShellViewModel();
        // Summaries are filled before the modules are built. Selecting last means CurrentModule is
        // set from a complete list, which is the Dashboard entry, or null if the list were empty.
        shell.AttachSession(initializationModel.SessionState);
        shell.BuildModules(initializationModel);
        shell.SelectedNavigationItem = shell.NavigationItems.FirstOrDefault();
        return shell;
    }

    private void BuildModules(ShellInitializationModel initializationModel)
    {
        // Clearing first means a rebuild replaces the entries instead of appending duplicates.
        NavigationItems.Clear();

        // The order of these Add calls is the menu order. Each null module becomes a placeholder
        // titled with the same text as its entry.
        NavigationItems.Add(new NavigationItemViewModel(
            "Dashboard",
            "Resumen ejecutivo y analisis visual",
            initializationModel.DashboardModule ?? CreateUnavailableModule("Dashboard")));
        NavigationItems.Add(new NavigationItemViewModel(
            "Licencia",
            "Activa tu prueba gratis, valida estado y compra o renueva",
            initializationModel.LicenseModule ?? CreateUnavailableModule("Licencia")));
        NavigationItems.Add(new NavigationItemViewModel(
            "Configuracion",
            "Empresa, rutas y credenciales SAT",
            initializationModel.ConfigurationModule ?? CreateUnavailableModule("Configuracion")));
        NavigationItems.Add(new NavigationItemViewModel(
            "Retenciones",
            "Metadata, XML, procesamiento y conciliacion dedicados",
            initializationModel.RetentionsModule ?? CreateUnavailableModule("Retenciones")));
        NavigationItems.Add(new NavigationItemViewModel(
            "CFDI",
            "Operacion integral del flujo CFDI",
            initializationModel.CfdiModule ?? CreateUnavailableModule("CFDI")));
        NavigationItems.Add(new NavigationItemViewModel(
            "Reportes y Excel",
            "Consultas consolidadas y exportacion",
            initializationModel.ReportsModule ?? CreateUnavailableModule("Reportes y Excel")));
        NavigationItems.Add(new NavigationItemViewModel(
            "Declaraciones",
            "Declaraciones presentadas y compensaciones",
            initializationModel.DeclarationsModule ?? CreateUnavailableModule("Declaraciones")));
        NavigationItems.Add(new NavigationItemViewModel(
            "Bitacora",
            "Procesos ejecutados y errores",
            initializationModel.BitacoraModule ?? CreateUnavailableModule("Bitacora")));
    }

    /// <summary>
    /// The title must equal an entry title as a whole, ignoring case. For example, "bitacora"
    /// selects "Bitacora", but "Reportes" matches nothing. A blank or unmatched title leaves the
    /// selection unchanged.
    /// </summary>
    public void SelectModule(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        var navigationItem = NavigationItems.FirstOrDefault(candidate =>
            string.Equals(candidate.Title, title, StringComparison.OrdinalIgnoreCase));
        if (navigationItem is not null)
        {
            SelectedNavigationItem = navigationItem;
        }
    }

    /// <summary>
    /// Placeholder shown in place of a module that was null at startup, so every entry still has
    /// something to display.
    /// </summary>
    private static ModuleViewModelBase CreateUnavailableModule(string title)
    {
        return new SimpleModuleViewModel(
            title,
            "Modulo no disponible en esta inicializacion.",
            "No disponible")
        {
            SummaryLines =
            {
                "No fue posible resolver el modulo solicitado durante el arranque."
            },
            ImplementationNotes =
            {
                "Reinicia la aplicacion o revisa la composicion del ShellBootstrapper."
            }
        };
    }

    private void AttachSession(ApplicationSessionState sessionState)
    {
        _sessionState = sessionState;
        UpdateSummaryProperties();
        // Every session property change refreshes all five summaries, whichever property actually
        // changed.
        sessionState.PropertyChanged += (_, _) => UpdateSummaryProperties();
    }

    private void UpdateSummaryProperties()
    {
        // These fallback texts apply only while no session is attached.
        CompanySummary = _sessionState?.CompanySummary ?? "Empresa no configurada";
        DatabaseSummary = _sessionState?.DatabaseSummary ?? "Base local no configurada";
        LicenseStatus = _sessionState?.LicenseStatus ?? string.Empty;
        LicenseMessage = _sessionState?.LicenseMessage ?? string.Empty;
        IsOperationalLicenseAllowed = _sessionState?.IsOperationalLicenseAllowed ?? false;
        // All five notifications are raised on every refresh, even when a value is unchanged.
        OnPropertyChanged(nameof(CompanySummary));
        OnPropertyChanged(nameof(DatabaseSummary));
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(LicenseMessage));
        OnPropertyChanged(nameof(IsOperationalLicenseAllowed));
    }
}
