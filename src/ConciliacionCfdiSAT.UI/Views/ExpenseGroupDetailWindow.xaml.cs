/*
 * Read-only window that lists the records of one expense grouping under a header line with their
 * count and total, and closes when Enter is pressed.
 */
using System.Windows;
using System.Windows.Input;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class ExpenseGroupDetailWindow : Window
{
    public ExpenseGroupDetailWindow(string agrupadorCodigo, string agrupadorDescripcion, IReadOnlyCollection<ExpenseGroupDetailItemViewModel> items)
    {
        InitializeComponent();
        TitleText.Text = $"Agrupador {agrupadorCodigo}";
        // The total sums Importe over all items and shows two decimals; for amounts 100.5 and 20
        // it reads "Registros: 2 | Total: 120.50", with separators taken from the current culture.
        SummaryText.Text = $"{agrupadorDescripcion} | Registros: {items.Count} | Total: {items.Sum(item => item.Importe):N2}";
        DetailGrid.ItemsSource = items;
    }

    /// <summary>
    /// Only Enter is intercepted; it is marked handled before closing so it does not also reach the
    /// grid.
    /// </summary>
    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return)
        {
            return;
        }

        e.Handled = true;
        Close();
    }
}
