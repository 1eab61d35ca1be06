using System.Windows;
using System.Windows.Controls;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class SatCredentialsView : UserControl
{
    public SatCredentialsView()
    {
        InitializeComponent();
    }

    // A PasswordBox cannot be bound: copy the e.firma password into the view model.
    private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        ((SatCredentialsModuleViewModel)DataContext).PasswordKey = PasswordInput.Password;
    }

    // ResetConnectionCommand empties PasswordKey; empty the box with it.
    private void ResetConnection_OnClick(object sender, RoutedEventArgs e)
    {
        // Clearing the box raises PasswordChanged, which writes the empty password to the view
        // model as well.
        PasswordInput.Clear();
    }
}
