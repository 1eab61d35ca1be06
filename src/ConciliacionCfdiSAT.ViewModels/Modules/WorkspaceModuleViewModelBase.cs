/*
 * Base for modules that show a set of tabs, keeping one selected tab whose content view model is
 * exposed for display. Registering a tab adds it and selects it when asked or when nothing is
 * selected yet. Each selection change updates every tab's flag, notifies SelectedContent and calls
 * a hook that subclasses can override.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.ViewModels.Navigation;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public abstract class WorkspaceModuleViewModelBase : ModuleViewModelBase
{
    private WorkspaceTabItemViewModel? _selectedTab;

    protected WorkspaceModuleViewModelBase(string title, string subtitle, string statusLabel)
        : base(title, subtitle, statusLabel)
    {
    }

    public ObservableCollection<WorkspaceTabItemViewModel> Tabs { get; } = new();

    public WorkspaceTabItemViewModel? SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Returning early on an unchanged value skips the flag loop, the notification and the
            // hook.
            if (!SetProperty(ref _selectedTab, value))
            {
                return;
            }

            foreach (var tab in Tabs)
            {
                tab.IsSelected = ReferenceEquals(tab, value);
            }

            OnPropertyChanged(nameof(SelectedContent));
            OnSelectedTabChanged(value);
        }
    }

    public object? SelectedContent => SelectedTab?.ContentViewModel;

    protected void RegisterTab(WorkspaceTabItemViewModel tab, bool select = false)
    {
        Tabs.Add(tab);

        if (select || SelectedTab is null)
        {
            SelectedTab = tab;
        }
    }

    protected virtual void OnSelectedTabChanged(WorkspaceTabItemViewModel? selectedTab)
    {
    }
}
