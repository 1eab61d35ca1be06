/*
 * Plain data holder for one chart entry: a label, preformatted total and retentions text, and its
 * chart segment items.
 */
using System.Collections.ObjectModel;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class DashboardMonthlyChartItemViewModel
{
    public string Label { get; set; } = string.Empty;
    public string TotalDisplay { get; set; } = string.Empty;
    public string RetentionsDisplay { get; set; } = string.Empty;
    public ObservableCollection<DashboardChartSegmentViewModel> Segments { get; } = new();
}
