/*
 * Maps shortcuts in the reconciliation module: F5 generates and F11 loads, each only when its
 * command can execute. Any text still pending in the focused text box is first pushed into its
 * binding, so the command sees what was just typed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class ReconciliationView : UserControl
{
    public ReconciliationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Direct cast, so the key handler expects the DataContext to be a reconciliation module view
    /// model.
    /// </summary>
    private ReconciliationModuleViewModel ViewModel => (ReconciliationModuleViewModel)DataContext;

    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.F5 or Key.F11)
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        if (e.Key == Key.F5 && ViewModel.GenerateCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.GenerateCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F11 && ViewModel.LoadCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.LoadCommand.Execute(null);
        }
    }
}
