/*
 * Combines the summary, analytics and taxes view models into one dashboard workspace with three
 * tabs, registering the "Resumen" tab with select: true. It exposes each module as a property for
 * binding, adds two summary lines and sets the status label.
 */
using ConciliacionCfdiSAT.ViewModels.Navigation;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class DashboardWorkspaceViewModel : WorkspaceModuleViewModelBase
{
    public DashboardWorkspaceViewModel(
        DashboardModuleViewModel summaryModule,
        DashboardAnalyticsModuleViewModel analyticsModule,
        DashboardTaxesModuleViewModel taxesModule)
        : base("Dashboard", "Resumen ejecutivo.", "Dashboard")
    {
        SummaryModule = summaryModule;
        AnalyticsModule = analyticsModule;
        TaxesModule = taxesModule;

        RegisterTab(new WorkspaceTabItemViewModel("Resumen", "Indicadores operativos y totales del periodo.", summaryModule), select: true);
        RegisterTab(new WorkspaceTabItemViewModel("Graficos", "Analisis visual y comparativos por periodo.", analyticsModule));
        RegisterTab(new WorkspaceTabItemViewModel("Impuestos", "Simulador interactivo y calculo de impuestos.", taxesModule));

        SummaryLines.Add("Dashboard consolidado con navegacion por pestanas.");
        SummaryLines.Add("Resumen, graficos e impuestos viven ahora en un solo modulo principal.");
        StatusLabel = "Dashboard";
    }

    public DashboardModuleViewModel SummaryModule { get; }
    public DashboardAnalyticsModuleViewModel AnalyticsModule { get; }
    public DashboardTaxesModuleViewModel TaxesModule { get; }

    /// <summary>
    /// Reports the newly active tab's title as success feedback. A null tab is ignored.
    /// </summary>
    protected override void OnSelectedTabChanged(WorkspaceTabItemViewModel? selectedTab)
    {
        if (selectedTab is null)
        {
            return;
        }

        SetFeedback($"Pestana activa: {selectedTab.Title}.", true);
    }
}
