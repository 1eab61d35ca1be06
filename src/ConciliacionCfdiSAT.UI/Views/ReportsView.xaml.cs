/*
 * Code-behind for the reports view. One handler picks an .xlsx catalog file for the import
 * command. The other opens a modal detail window for the expense group selected in the grid. Both
 * cast DataContext to ReportsModuleViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using ConciliacionCfdiSAT.ViewModels.Modules;
using Microsoft.Win32;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    private ReportsModuleViewModel ViewModel => (ReportsModuleViewModel)DataContext;

    private void ImportCatalog_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Catalogo de productos y servicios SAT", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog() == true)
        {
            ViewModel.ImportCatalogCommand.Execute(dialog.FileName);
        }
    }

    // In the "GastosAgrupados" report each row is one SAT group: Documento carries its code, Descripcion its name.
    private async void ExpenseGroupDetail_OnClick(object sender, RoutedEventArgs e)
    {
        // With no row selected, or a selection of another type, an information box is shown and
        // nothing is loaded.
        if (RowsGrid.SelectedItem is not ReportRowItemViewModel row)
        {
            MessageBox.Show("Selecciona un agrupador del reporte.", "Gastos por agrupador", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Errors from the lookup or the window are shown as a warning. Otherwise they would escape
        // this async void handler and reach the dispatcher.
        try
        {
            var items = await ViewModel.GetExpenseGroupDetailsAsync(row.Documento);
            new ExpenseGroupDetailWindow(row.Documento, row.Descripcion, items) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No fue posible consultar el detalle: " + ex.Message, "Gastos por agrupador", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
