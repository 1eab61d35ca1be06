/*
 * Combines the CFDI operations module and the reclassification module as two tabs of one
 * workspace, with operations selected at start. When the selected tab changes, the status label
 * and feedback show that tab's title.
 */
using ConciliacionCfdiSAT.ViewModels.Navigation;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class CfdiWorkspaceViewModel : WorkspaceModuleViewModelBase
{
    public CfdiWorkspaceViewModel(
        CfdiOperationsModuleViewModel operationsModule,
        CfdiReclassificationModuleViewModel reclassificationModule)
        : base(
            "CFDI",
            "Operacion integral CFDI unificada, con reclasificacion separada.",
            "Operacion")
    {
        // Only this tab registers with select set to true, so it is the initial tab.
        RegisterTab(new WorkspaceTabItemViewModel(
                "Operacion",
                "Metadata, XML, procesamiento y conciliacion en una sola pantalla.",
                operationsModule),
            select: true);
        RegisterTab(new WorkspaceTabItemViewModel(
                "Reclasificacion",
                "Periodo contable aplicado por CFDI.",
                reclassificationModule),
            select: false);

        SummaryLines.Add("La operacion CFDI diaria ahora vive en una sola pantalla de trabajo.");
        SummaryLines.Add("Reclasificacion permanece aparte para no mezclar ajustes contables con la operacion SAT.");
    }

    /// <summary>
    /// A null selection returns early and leaves the status and feedback as they were.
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
