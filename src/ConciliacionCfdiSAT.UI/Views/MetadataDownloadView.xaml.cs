/*
 * Connects the metadata download module to the keyboard and to a folder picker. F5 runs the query
 * and F11 loads stored data, after committing the focused text box's text. The import button asks
 * for a single folder and hands it to the view model's asynchronous import.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.UI.Infrastructure;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class MetadataDownloadView : UserControl
{
    public MetadataDownloadView()
    {
        InitializeComponent();
    }

    private MetadataDownloadModuleViewModel ViewModel => (MetadataDownloadModuleViewModel)DataContext;

    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.F5 or Key.F11)
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        if (e.Key == Key.F5 && ViewModel.QueryCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.QueryCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F11 && ViewModel.LoadStoredCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.LoadStoredCommand.Execute(null);
        }
    }

    private void CopyFeedback_OnClick(object sender, RoutedEventArgs e)
    {
        FeedbackClipboardHelper.CopyFromDataContext(DataContext);
    }

    /// <summary>
    /// Async void because it is an event handler; the await keeps the UI responsive while the
    /// import runs.
    /// </summary>
    private async void ImportMetadata_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecciona la carpeta que contiene la metadata descargada desde SAT",
            Multiselect = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // Cancelling the dialog or getting a blank folder name ends here without calling the view
        // model.
        if (dialog.ShowDialog() != true || String.IsNullOrWhiteSpace(dialog.FolderName))
        {
            return;
        }

        // The view model takes a collection of folders, so the single choice is wrapped in a
        // one-element array.
        await ViewModel.ImportMetadataAsync(new[] { dialog.FolderName });
    }
}
