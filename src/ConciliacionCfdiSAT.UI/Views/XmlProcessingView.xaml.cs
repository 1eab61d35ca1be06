/*
 * Code-behind for the XML processing screen. It maps Enter to the process command and F5 to
 * refresh, and marks the key handled only when the chosen command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class XmlProcessingView : UserControl
{
    public XmlProcessingView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast throws if DataContext is not the processing view model.
    /// </summary>
    private XmlProcessingModuleViewModel ViewModel => (XmlProcessingModuleViewModel)DataContext;

    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ViewModel.ProcessCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.ProcessCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F5 && ViewModel.RefreshCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.RefreshCommand.Execute(null);
        }
    }
}
