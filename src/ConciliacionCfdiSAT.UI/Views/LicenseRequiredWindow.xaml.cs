/*
 * Modal prompt shown when a license is needed. It displays the given message and reports the
 * user's choice through DialogResult: true to activate a trial, false to close.
 */
using System.Windows;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class LicenseRequiredWindow : Window
{
    public LicenseRequiredWindow(string message)
    {
        InitializeComponent();
        DataContext = new LicenseRequiredWindowModel
        {
            Message = message
        };
    }

    private void ActivateTrialButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Binding source that carries the message text to the XAML.
    /// </summary>
    private sealed class LicenseRequiredWindowModel
    {
        public string Message { get; init; } = string.Empty;
    }
}
