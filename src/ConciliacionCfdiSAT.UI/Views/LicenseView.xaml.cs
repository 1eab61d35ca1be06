/*
 * Turns license view-model events into message boxes or an opened web page, opens the privacy
 * notice, and maps F5 and F11 to activation and validation commands. Event handlers are moved
 * whenever the DataContext changes, so only the current view model raises dialogs here. Both
 * page-opening paths catch any failure and show a warning instead of letting the exception escape
 * the handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class LicenseView : UserControl
{
    private const string PrivacyNoticeUrl = "https://www.vendor.example/aviso-privacidad.php";

    public LicenseView()
    {
        InitializeComponent();
        // Wired once in the constructor, so every later DataContext assignment, including the
        // first one, passes through the rewiring below.
        DataContextChanged += LicenseView_DataContextChanged;
    }

    private LicenseModuleViewModel ViewModel => (LicenseModuleViewModel)DataContext;

    /// <summary>
    /// Detaching from the old view model first keeps a replaced instance from still opening dialogs
    /// through this view.
    /// </summary>
    private void LicenseView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is LicenseModuleViewModel previous)
        {
            previous.NotificationRequested -= ViewModel_NotificationRequested;
            previous.PurchaseRequested -= ViewModel_PurchaseRequested;
        }

        if (e.NewValue is LicenseModuleViewModel current)
        {
            current.NotificationRequested += ViewModel_NotificationRequested;
            current.PurchaseRequested += ViewModel_PurchaseRequested;
        }
    }

    /// <summary>
    /// The isSuccess flag only selects the icon: information on success, warning otherwise.
    /// </summary>
    private void ViewModel_NotificationRequested(string title, string message, bool isSuccess)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, isSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler, typically
    /// the browser.
    /// </summary>
    private void ViewModel_PurchaseRequested(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("No fue posible abrir la pagina de compra: " + ex.Message, "Licencia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PrivacyNotice_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = PrivacyNoticeUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("No fue posible abrir el aviso de privacidad: " + ex.Message, "Aviso de privacidad", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// F5 prefers trial activation when the trial registration and its button are both shown and
    /// the command can run, and otherwise falls back to regular activation; with the trial panel
    /// hidden, F5 runs ActivateCommand. F11 runs validation.
    /// </summary>
    private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.F5 or Key.F11)
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        if (e.Key == Key.F5 && ViewModel.ShowTrialRegistration && ViewModel.ShowTrialActivateButton && ViewModel.ActivateTrialCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.ActivateTrialCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F5 && ViewModel.ActivateCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.ActivateCommand.Execute(null);
            return;
        }

        if (e.Key == Key.F11 && ViewModel.ValidateNowCommand.CanExecute(null))
        {
            e.Handled = true;
            ViewModel.ValidateNowCommand.Execute(null);
        }
    }
}
