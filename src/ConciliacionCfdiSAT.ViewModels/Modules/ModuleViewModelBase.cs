/*
 * Base for each module's view model. It holds a fixed title, plus bindable subtitle, status label,
 * feedback message with success flag, busy flag and progress state. It also has three string
 * collections for summary, scope and notes. Setters are protected, so only derived modules change
 * these values. Each change goes through SetProperty and notifies only when the value differs.
 */
using System.Collections.ObjectModel;
using ConciliacionCfdiSAT.ViewModels.Base;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public abstract class ModuleViewModelBase : ObservableObject
{
    private string _subtitle;
    private string _statusLabel;
    private bool _isSuccessMessage;
    private bool _isBusy;
    private double _progressValue;
    private bool _isProgressIndeterminate;
    /// <summary>
    /// Both messages start empty rather than null, so bound text shows nothing until it is set.
    /// </summary>
    private string _feedbackMessage = string.Empty;
    private string _progressMessage = string.Empty;

    protected ModuleViewModelBase(string title, string subtitle, string statusLabel)
    {
        Title = title;
        _subtitle = subtitle;
        _statusLabel = statusLabel;
    }

    public string Title { get; }

    public string Subtitle
    {
        get => _subtitle;
        protected set => SetProperty(ref _subtitle, value);
    }

    public string StatusLabel
    {
        get => _statusLabel;
        protected set => SetProperty(ref _statusLabel, value);
    }

    public string FeedbackMessage
    {
        get => _feedbackMessage;
        protected set => SetProperty(ref _feedbackMessage, value);
    }

    public bool IsSuccessMessage
    {
        get => _isSuccessMessage;
        protected set => SetProperty(ref _isSuccessMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        protected set => SetProperty(ref _isBusy, value);
    }

    public string ProgressMessage
    {
        get => _progressMessage;
        protected set => SetProperty(ref _progressMessage, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        protected set => SetProperty(ref _progressValue, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        protected set => SetProperty(ref _isProgressIndeterminate, value);
    }

    public ObservableCollection<string> SummaryLines { get; } = new();

    public ObservableCollection<string> ScopeItems { get; } = new();

    public ObservableCollection<string> ImplementationNotes { get; } = new();

    /// <summary>
    /// Sets the text and the success flag together; each raises its own notification, the message
    /// first.
    /// </summary>
    protected void SetFeedback(string message, bool isSuccess)
    {
        FeedbackMessage = message;
        IsSuccessMessage = isSuccess;
    }

    /// <summary>
    /// Each call overwrites all three values. Leaving out the arguments resets the value to 0 and
    /// turns off indeterminate mode.
    /// </summary>
    protected void SetProgress(string message, double value = 0, bool isIndeterminate = false)
    {
        ProgressMessage = message;
        ProgressValue = value;
        IsProgressIndeterminate = isIndeterminate;
    }

    /// <summary>
    /// Returns progress to its initial state: empty message, zero value and determinate mode.
    /// </summary>
    protected void ClearProgress()
    {
        ProgressMessage = string.Empty;
        ProgressValue = 0;
        IsProgressIndeterminate = false;
    }
}
