/*
 * Groups the company configuration, SAT credentials and license modules as tabs of a single
 * configuration workspace. The status label follows the selected tab.
 */
using ConciliacionCfdiSAT.ViewModels.Navigation;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class ConfigurationWorkspaceViewModel : WorkspaceModuleViewModelBase
{
    public ConfigurationWorkspaceViewModel(
        ConfigurationModuleViewModel configurationModule,
        SatCredentialsModuleViewModel credentialsModule,
        LicenseModuleViewModel licenseModule)
        : base(
            "Configuracion",
            "Empresa, rutas operativas, credenciales SAT y licenciamiento.",
            "Listo")
    {
        // Only this first tab is registered with true; the other two pass false.
        RegisterTab(new WorkspaceTabItemViewModel("Empresa y rutas", "Datos fiscales, rutas y periodo base de trabajo.", configurationModule), true);
        RegisterTab(new WorkspaceTabItemViewModel("Credenciales SAT", "Certificados, validacion y conexion al SAT.", credentialsModule), false);
        RegisterTab(new WorkspaceTabItemViewModel("Licencia", "Activacion, vigencia anual y estado del equipo.", licenseModule), false);

        SummaryLines.Add("Configuracion consolidada en un modulo principal con pestanas.");
        SummaryLines.Add("La captura de empresa, credenciales SAT y licenciamiento comparten el mismo espacio.");
        StatusLabel = "Empresa y rutas";
    }

    /// <summary>
    /// Ignores a null selection and otherwise shows the selected tab's title as both the status and
    /// the feedback.
    /// </summary>
    protected override void OnSelectedTabChanged(WorkspaceTabItemViewModel? selectedTab)
    {
        if (selectedTab is null)
        {
            return;
        }

        StatusLabel = selectedTab.Title;
        SetFeedback($"Pestana activa: {selectedTab.Title}.", true);
    }
}
