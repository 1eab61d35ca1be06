/*
 * Describes one workspace tab with a fixed title, description and content view model, plus an
 * IsSelected flag. The flag raises change notification through SetProperty, so bound views follow
 * tab selection.
 */
using ConciliacionCfdiSAT.ViewModels.Base;

namespace ConciliacionCfdiSAT.ViewModels.Navigation;

public sealed class WorkspaceTabItemViewModel : ObservableObject
{
    private bool _isSelected;

    public WorkspaceTabItemViewModel(string title, string description, object contentViewModel)
    {
        Title = title;
        Description = description;
        ContentViewModel = contentViewModel;
    }

    public string Title { get; }

    public string Description { get; }

    /// <summary>
    /// Typed as object, so any view model can serve as tab content.
    /// </summary>
    public object ContentViewModel { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
