/*
 * Code-behind for the configuration view. It asks for a ZIP data package path through a file
 * dialog, then passes that path to ConfigurationModuleViewModel to export or import. The view
 * model is cast from DataContext on each click, so DataContext must be that type. A cancelled
 * dialog does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using ConciliacionCfdiSAT.ViewModels.Modules;
using Microsoft.Win32;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class ConfigurationView : UserControl
{
    private const string PackageFilter = "Paquete de datos (*.zip)|*.zip|Todos los archivos (*.*)|*.*";

    public ConfigurationView()
    {
        InitializeComponent();
    }

    private ConfigurationModuleViewModel ViewModel => (ConfigurationModuleViewModel)DataContext;

    private async void ExportData_OnClick(object sender, RoutedEventArgs e)
    {
        // The suggested name stamps local time to the minute, so two exports in the same minute
        // suggest the same name.
        var dialog = new SaveFileDialog { Title = "Exportar paquete de datos", Filter = PackageFilter, FileName = $"ConciliacionCfdiSAT_{DateTime.Now:yyyyMMdd_HHmm}.zip" };
        if (dialog.ShowDialog() == true)
        {
            await ViewModel.ExportDataAsync(dialog.FileName);
        }
    }

    private async void ImportData_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Importar paquete de datos", Filter = PackageFilter };
        if (dialog.ShowDialog() == true)
        {
            await ViewModel.ImportDataAsync(dialog.FileName);
        }
    }
}
