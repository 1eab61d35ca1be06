/*
 * Starts the WPF shell by building its view model from appsettings.json beside the executable and
 * showing the main window. If the license blocks operational use, a license prompt follows.
 */
using System.IO;
using System.Windows;
using ConciliacionCfdiSAT.UI.Infrastructure;
using ConciliacionCfdiSAT.UI.Views;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.UI;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var shell = new ShellBootstrapper().Build(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        var window = new MainWindow { DataContext = shell };
        MainWindow = window;
        window.Show();

        // The window is shown first so it can own the modal prompt. Only an accepted prompt
        // switches to the Licencia module.
        if (!shell.IsOperationalLicenseAllowed
            && new LicenseRequiredWindow(shell.LicenseMessage) { Owner = window }.ShowDialog() == true)
        {
            shell.SelectModule("Licencia");
        }
    }

    private void CopyFeedback_OnClick(object sender, RoutedEventArgs e)
    {
        FeedbackClipboardHelper.CopyFromDataContext(((FrameworkElement)sender).DataContext);
    }
}
