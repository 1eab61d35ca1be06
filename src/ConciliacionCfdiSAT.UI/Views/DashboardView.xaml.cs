/*
 * Maps F5 and F11 on the dashboard to its refresh command. Either key runs the command when it can
 * execute, and the key is then marked handled so no other element reacts to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cast on every access, so the key handler requires the DataContext to be a dashboard module
    /// view model.
    /// </summary>
    private DashboardModuleViewModel ViewModel => (DashboardModuleViewModel)DataContext;

    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5 && ViewModel.RefreshCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.RefreshCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F11 && ViewModel.RefreshCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.RefreshCommand.Execute(null);
        }
    }
}
