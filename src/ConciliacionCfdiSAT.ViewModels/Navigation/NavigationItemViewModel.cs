/*
 * Immutable entry pairing a navigation title and description with the module view model that the
 * shell shows when this entry is selected.
 */
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.ViewModels.Navigation;

public sealed class NavigationItemViewModel
{
    public NavigationItemViewModel(string title, string description, ModuleViewModelBase module)
    {
        Title = title;
        Description = description;
        Module = module;
    }

    public string Title { get; }

    public string Description { get; }

    public ModuleViewModelBase Module { get; }
}
