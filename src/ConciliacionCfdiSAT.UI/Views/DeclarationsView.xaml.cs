/*
 * Routes shortcuts and a copy button in the declarations module to its view model. F5 saves and
 * F11 refreshes, each only when its command can execute, and the copy button hands the DataContext
 * to the clipboard helper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.UI.Infrastructure;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class DeclarationsView : UserControl
{
    public DeclarationsView()
    {
        InitializeComponent();
    }

    private DeclarationsModuleViewModel ViewModel => (DeclarationsModuleViewModel)DataContext;

    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // TextBox text normally reaches its binding only when the box loses focus, and a shortcut
        // leaves focus where it is, so without this step the command would act on the previous
        // value.
        if (e.Key is Key.F5 or Key.F11)
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        if (e.Key == Key.F5 && ViewModel.SaveCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.SaveCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F11 && ViewModel.RefreshCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.RefreshCommand.Execute(null);
        }
    }

    private void CopyFeedback_OnClick(object sender, RoutedEventArgs e)
    {
        FeedbackClipboardHelper.CopyFromDataContext(DataContext);
    }
}
