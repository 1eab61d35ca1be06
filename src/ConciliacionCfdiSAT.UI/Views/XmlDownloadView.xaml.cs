/*
 * Code-behind for the XML download screen. A button opens a folder picker and passes the chosen
 * folder to the view model's local import. Enter runs the download command and F5 refreshes the
 * status, each only when that command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.UI.Infrastructure;
using ConciliacionCfdiSAT.ViewModels.Modules;
using Microsoft.Win32;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class XmlDownloadView : UserControl
{
    public XmlDownloadView()
    {
        InitializeComponent();
    }

    private async void ImportLocalXml_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecciona la carpeta que contiene los XML o ZIP descargados desde SAT",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            await ViewModel.ImportLocalXmlAsync(dialog.FolderName);
        }
    }

    /// <summary>
    /// The cast throws if DataContext is not the download view model.
    /// </summary>
    private XmlDownloadModuleViewModel ViewModel => (XmlDownloadModuleViewModel)DataContext;

    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Pushes the focused TextBox's pending text into its binding first, because Text bindings
        // normally update on focus loss and the command would otherwise see the old value.
        if (e.Key is Key.Enter or Key.F5)
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        if (e.Key == Key.Enter && ViewModel.DownloadCommand.CanExecute(null))
        {
            // Marking the key handled keeps Enter from also reaching the focused control.
            e.Handled = true;
            ViewModel.DownloadCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F5 && ViewModel.RefreshStatusCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.RefreshStatusCommand.Execute(null);
        }
    }

    private void CopyFeedback_OnClick(object sender, RoutedEventArgs e)
    {
        FeedbackClipboardHelper.CopyFromDataContext(DataContext);
    }
}
