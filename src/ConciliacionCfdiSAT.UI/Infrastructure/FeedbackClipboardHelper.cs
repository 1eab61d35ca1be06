/*
 * Copies a module view model's feedback message to the clipboard, doing nothing when the data
 * context is another type or the message is blank.
 */
using System.Windows;
using ConciliacionCfdiSAT.ViewModels.Modules;

namespace ConciliacionCfdiSAT.UI.Infrastructure;

internal static class FeedbackClipboardHelper
{
    public static void CopyFromDataContext(object dataContext)
    {
        if (dataContext is not ModuleViewModelBase viewModel || string.IsNullOrWhiteSpace(viewModel.FeedbackMessage))
        {
            return;
        }

        Clipboard.SetText(viewModel.FeedbackMessage);
    }
}
