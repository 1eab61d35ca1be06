/*
 * Carries the module view models and session state that ShellViewModel.CreateDefault turns into
 * its navigation list and summaries. Each module property starts as null behind a null-forgiving
 * initializer. Any module left unset reaches BuildModules as null and is replaced there with a
 * placeholder.
 */
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.ViewModels.Startup;

public sealed class ShellInitializationModel
{
    public ModuleViewModelBase DashboardModule { get; set; } = null!;

    public ModuleViewModelBase LicenseModule { get; set; } = null!;

    public ModuleViewModelBase ConfigurationModule { get; set; } = null!;

    public ModuleViewModelBase CiecModule { get; set; } = null!;

    public ModuleViewModelBase DeclarationsModule { get; set; } = null!;

    public ModuleViewModelBase RetentionsModule { get; set; } = null!;

    public ModuleViewModelBase CfdiModule { get; set; } = null!;

    public ModuleViewModelBase ReportsModule { get; set; } = null!;

    public ModuleViewModelBase BitacoraModule { get; set; } = null!;

    /// <summary>
    /// Defaults to a new instance, so the shell attaches a real session unless a caller explicitly
    /// sets null.
    /// </summary>
    public ApplicationSessionState SessionState { get; set; } = new();

    public string ConfigurationPath { get; set; } = string.Empty;

    public string StorageSummary { get; set; } = string.Empty;
}
