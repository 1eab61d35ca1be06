/*
 * Drives the license screen. It mirrors the shared ApplicationSessionState into bindable read-only
 * properties, collects trial registration data and a license key, and runs four
 * ILicenseManagementService operations through commands: trial activation, key activation,
 * validation and cached status load. Each operation sets IsBusy, awaits the service, hands any
 * returned status to the session state, and reports the outcome through SetFeedback, StatusLabel
 * and NotificationRequested. The session state is the shared source: ApplySessionState runs once
 * in the constructor and again on every PropertyChanged the session raises. Four derived flags
 * decide which trial controls appear, and RaiseTrialUiChanged re-announces them after IsBusy or
 * the trial inputs change.
 */
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class LicenseModuleViewModel : ModuleViewModelBase
{
    private readonly ILicenseManagementService _licenseManagementService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// The view model only passes this string on through PurchaseRequested and does nothing else
    /// with it.
    /// </summary>
    private readonly string _purchaseUrl;

    private string _licenseKeyInput = string.Empty;
    private string _status = string.Empty;
    private string _clientName = string.Empty;
    private string _productName = string.Empty;
    private string _machineName = string.Empty;
    private string _machineHash = string.Empty;
    private string _trialFullName = string.Empty;
    private string _trialCompanyName = string.Empty;
    private string _trialEmail = string.Empty;
    private string _trialPhone = string.Empty;
    private bool _trialAcceptedPrivacy;
    private int _daysRemaining;
    private int _offlineGraceDays;
    private DateTime? _expiresAt;
    private DateTime? _lastValidatedAt;
    private DateTime? _graceUntil;
    private bool _isActivated;
    private bool _isOperationalAccessAllowed;
    private bool _isWithinGrace;
    /// <summary>
    /// Starts true so the trial form is offered until the session shows an activated license;
    /// ApplySessionState then turns it off.
    /// </summary>
    private bool _isTrialActivationAvailable = true;

    /// <summary>
    /// The base receives the title, subtitle and initial status label; "Sin activar" matches the
    /// fallback ApplySessionState uses when the session has no status text.
    /// </summary>
    public LicenseModuleViewModel(
        ILicenseManagementService licenseManagementService,
        ApplicationSessionState sessionState,
        string purchaseUrl)
        : base("Licencia", "Activa una prueba de 7 dias o captura tu licencia anual por equipo.", "Sin activar")
    {
        _licenseManagementService = licenseManagementService;
        _sessionState = sessionState;
        _purchaseUrl = purchaseUrl;

        // The command lambdas ignore their parameter and each wraps one private operation;
        // OpenPurchaseCommand has no effect unless a handler is attached to PurchaseRequested.
        ActivateTrialCommand = new AsyncRelayCommand(_ => ActivateTrialAsync());
        ActivateCommand = new AsyncRelayCommand(_ => ActivateAsync());
        ValidateNowCommand = new AsyncRelayCommand(_ => ValidateNowAsync());
        LoadLocalStatusCommand = new AsyncRelayCommand(_ => LoadCachedStatusAsync());
        OpenPurchaseCommand = new RelayCommand(_ => PurchaseRequested?.Invoke(PurchaseUrl));

        SummaryLines.Add("La prueba gratuita se registra desde el software y el servidor decide si procede o si ya fue utilizada.");
        SummaryLines.Add("Si la activacion es correcta, la clave se guarda automaticamente y queda lista en este equipo.");
        SummaryLines.Add("Tambien puedes capturar aqui una licencia anual ya adquirida.");
        // Pulls the current session values before subscribing. Any later session property change,
        // whatever its name, then re-applies every mirrored field at once.
        ApplySessionState();
        _sessionState.PropertyChanged += (_, _) => ApplySessionState();
    }

    /// <summary>
    /// Arguments are title, message and success flag; every operation in this class raises it with
    /// the title "Licencia".
    /// </summary>
    public event Action<string, string, bool>? NotificationRequested;

    public event Action<string>? PurchaseRequested;

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => SetProperty(ref _licenseKeyInput, value);
    }

    public string TrialFullName
    {
        get => _trialFullName;
        set => SetProperty(ref _trialFullName, value);
    }

    public string TrialCompanyName
    {
        get => _trialCompanyName;
        set => SetProperty(ref _trialCompanyName, value);
    }

    public string TrialEmail
    {
        get => _trialEmail;
        set => SetProperty(ref _trialEmail, value);
    }

    public string TrialPhone
    {
        get => _trialPhone;
        set => SetProperty(ref _trialPhone, value);
    }

    public bool TrialAcceptedPrivacy
    {
        get => _trialAcceptedPrivacy;
        set => SetProperty(ref _trialAcceptedPrivacy, value);
    }

    public string Status
    {
        get => _status;
        // This and the following properties have private setters because they are filled only from
        // the session state in ApplySessionState.
        private set => SetProperty(ref _status, value);
    }

    public string ClientName
    {
        get => _clientName;
        private set => SetProperty(ref _clientName, value);
    }

    public string ProductName
    {
        get => _productName;
        private set => SetProperty(ref _productName, value);
    }

    public string MachineName
    {
        get => _machineName;
        private set => SetProperty(ref _machineName, value);
    }

    public string MachineHash
    {
        get => _machineHash;
        private set => SetProperty(ref _machineHash, value);
    }

    public int DaysRemaining
    {
        get => _daysRemaining;
        private set => SetProperty(ref _daysRemaining, value);
    }

    public int OfflineGraceDays
    {
        get => _offlineGraceDays;
        private set => SetProperty(ref _offlineGraceDays, value);
    }

    public DateTime? ExpiresAt
    {
        get => _expiresAt;
        private set => SetProperty(ref _expiresAt, value);
    }

    public DateTime? LastValidatedAt
    {
        get => _lastValidatedAt;
        private set => SetProperty(ref _lastValidatedAt, value);
    }

    public DateTime? GraceUntil
    {
        get => _graceUntil;
        private set => SetProperty(ref _graceUntil, value);
    }

    public bool IsActivated
    {
        get => _isActivated;
        private set
        {
            // The trial-UI flags depend on IsActivated, so they are re-announced only when
            // SetProperty returns true.
            if (SetProperty(ref _isActivated, value))
            {
                RaiseTrialUiChanged();
            }
        }
    }

    public bool IsOperationalAccessAllowed
    {
        get => _isOperationalAccessAllowed;
        private set => SetProperty(ref _isOperationalAccessAllowed, value);
    }

    public bool IsWithinGrace
    {
        get => _isWithinGrace;
        private set => SetProperty(ref _isWithinGrace, value);
    }

    public bool IsTrialActivationAvailable
    {
        get => _isTrialActivationAvailable;
        private set
        {
            if (SetProperty(ref _isTrialActivationAvailable, value))
            {
                RaiseTrialUiChanged();
            }
        }
    }

    /// <summary>
    /// Example: with IsActivated false, IsTrialActivationAvailable true and IsBusy false, the form
    /// is shown and editable, the activate button is visible and the locked message is hidden.
    /// While busy, only CanEditTrialRegistration turns false. With IsTrialActivationAvailable
    /// false, the button hides and the locked message appears.
    /// </summary>
    public bool ShowTrialRegistration => !IsActivated;

    /// <summary>
    /// Reads IsBusy from the base class; every operation calls RaiseTrialUiChanged right after
    /// setting IsBusy, so bindings re-read this value.
    /// </summary>
    public bool CanEditTrialRegistration => !IsActivated && IsTrialActivationAvailable && !IsBusy;

    public bool ShowTrialActivateButton => !IsActivated && IsTrialActivationAvailable;

    public bool ShowTrialLockedMessage => !IsActivated && !IsTrialActivationAvailable;

    public string PurchaseUrl => _purchaseUrl;

    public AsyncRelayCommand ActivateTrialCommand { get; }

    public AsyncRelayCommand ActivateCommand { get; }

    public AsyncRelayCommand ValidateNowCommand { get; }

    public AsyncRelayCommand LoadLocalStatusCommand { get; }

    public RelayCommand OpenPurchaseCommand { get; }

    private async Task ActivateTrialAsync()
    {
        try
        {
            IsBusy = true;
            // Announcing right after IsBusy is set locks the trial form while the request runs.
            RaiseTrialUiChanged();
            StatusLabel = "Activando prueba";
            // Inputs are trimmed and the privacy flag is passed as is. Nothing is checked here, so
            // the service result decides whether the registration proceeds.
            var result = await _licenseManagementService.ActivateTrialAsync(new TrialActivationRequestDto
            {
                FullName = TrialFullName.Trim(),
                CompanyName = TrialCompanyName.Trim(),
                Email = TrialEmail.Trim(),
                Phone = TrialPhone.Trim(),
                AcceptedPrivacy = TrialAcceptedPrivacy
            });

            // A result without status detail leaves the session unchanged. The returned key,
            // availability and message are still applied.
            if (result.LicenseStatusDetail is not null)
            {
                _sessionState.ApplyLicenseStatus(result.LicenseStatusDetail);
            }

            // Replaces whatever key was typed with the one the service returned, on success and on
            // failure alike.
            LicenseKeyInput = result.LicenseKey;
            // This is the only place that can make trial activation available again;
            // ApplySessionState only ever sets it to false.
            IsTrialActivationAvailable = result.IsTrialActivationAvailable;
            SetFeedback(result.Message, result.IsSuccess);
            // The trial outcome is judged by result.IsSuccess, while the other operations use
            // IsOperationalAccessAllowed.
            StatusLabel = result.IsSuccess ? "Prueba activada" : "Revision requerida";
            RaiseNotification("Licencia", result.Message, result.IsSuccess);
        }
        catch (Exception ex)
        {
            // Any exception becomes failure feedback and a notification with its message appended;
            // the finally block then clears IsBusy, so a failure never leaves the form locked.
            var message = $"No fue posible activar la prueba: {ex.Message}";
            SetFeedback(message, false);
            StatusLabel = "Error";
            RaiseNotification("Licencia", message, false);
        }
        finally
        {
            IsBusy = false;
            RaiseTrialUiChanged();
        }
    }

    private async Task ActivateAsync()
    {
        // A blank or whitespace-only key is rejected before IsBusy is set or the service is
        // called, so the session stays unchanged.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput))
        {
            SetFeedback("Captura una clave de activacion valida.", false);
            StatusLabel = "Revision requerida";
            RaiseNotification("Licencia", "Captura una clave de activacion valida.", false);
            return;
        }

        try
        {
            IsBusy = true;
            RaiseTrialUiChanged();
            StatusLabel = "Activando";
            // The key is trimmed first, and the returned status is applied to the session whether
            // or not access is allowed.
            var result = await _licenseManagementService.ActivateAsync(LicenseKeyInput.Trim());
            _sessionState.ApplyLicenseStatus(result);
            LicenseKeyInput = result.LicenseKey;
            // Success means the returned license permits operational access, not just that the
            // call completed; a result with IsOperationalAccessAllowed false shows "Revision
            // requerida" and a failure notification.
            SetFeedback(result.Message, result.IsOperationalAccessAllowed);
            StatusLabel = result.IsOperationalAccessAllowed ? "Activada" : "Revision requerida";
            RaiseNotification("Licencia", result.Message, result.IsOperationalAccessAllowed);
        }
        catch (Exception ex)
        {
            var message = $"No fue posible activar la licencia: {ex.Message}";
            SetFeedback(message, false);
            StatusLabel = "Error";
            RaiseNotification("Licencia", message, false);
        }
        finally
        {
            IsBusy = false;
            RaiseTrialUiChanged();
        }
    }

    private async Task ValidateNowAsync()
    {
        try
        {
            IsBusy = true;
            RaiseTrialUiChanged();
            StatusLabel = "Validando";
            // No key from this screen is passed, and only the service result is applied.
            var result = await _licenseManagementService.ValidateNowAsync();
            _sessionState.ApplyLicenseStatus(result);
            SetFeedback(result.Message, result.IsOperationalAccessAllowed);
            StatusLabel = result.IsOperationalAccessAllowed ? "Validada" : "Revision requerida";
            RaiseNotification("Licencia", result.Message, result.IsOperationalAccessAllowed);
        }
        catch (Exception ex)
        {
            var message = $"No fue posible validar la licencia: {ex.Message}";
            SetFeedback(message, false);
            StatusLabel = "Error";
            RaiseNotification("Licencia", message, false);
        }
        finally
        {
            IsBusy = false;
            RaiseTrialUiChanged();
        }
    }

    private async Task LoadCachedStatusAsync()
    {
        try
        {
            IsBusy = true;
            RaiseTrialUiChanged();
            StatusLabel = "Consultando";
            var result = await _licenseManagementService.GetCachedStatusAsync();
            _sessionState.ApplyLicenseStatus(result);
            SetFeedback(result.Message, result.IsOperationalAccessAllowed);
            // The label stays "Estado local" even when access is not allowed; only the feedback
            // and the notification carry the success flag.
            StatusLabel = "Estado local";
            RaiseNotification("Licencia", result.Message, result.IsOperationalAccessAllowed);
        }
        catch (Exception ex)
        {
            var message = $"No fue posible cargar el estado local de licencia: {ex.Message}";
            SetFeedback(message, false);
            StatusLabel = "Error";
            RaiseNotification("Licencia", message, false);
        }
        finally
        {
            IsBusy = false;
            RaiseTrialUiChanged();
        }
    }

    private void ApplySessionState()
    {
        // Copies each mirrored value from the session on every call. Apart from the typed key and
        // the trial form, this view model keeps no license state of its own.
        Status = _sessionState.LicenseStatus;
        ClientName = _sessionState.LicenseClientName;
        ProductName = _sessionState.LicenseProductName;
        MachineName = _sessionState.LicenseMachineName;
        MachineHash = _sessionState.LicenseMachineHash;
        DaysRemaining = _sessionState.LicenseDaysRemaining;
        OfflineGraceDays = _sessionState.LicenseOfflineGraceDays;
        ExpiresAt = _sessionState.LicenseExpiresAt;
        LastValidatedAt = _sessionState.LicenseLastValidatedAt;
        GraceUntil = _sessionState.LicenseGraceUntil;
        IsActivated = _sessionState.IsLicenseActivated;
        IsOperationalAccessAllowed = _sessionState.IsOperationalLicenseAllowed;
        IsWithinGrace = _sessionState.IsWithinLicenseGracePeriod;
        // A blank session status leaves the label at "Sin activar"; any non-blank status is shown
        // unchanged.
        StatusLabel = string.IsNullOrWhiteSpace(Status) ? "Sin activar" : Status;

        // Fills the key only while the user has typed none, so session changes never overwrite
        // input; after an activation, the key comes from the service result instead.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput) && !string.IsNullOrWhiteSpace(_sessionState.LicenseKey))
        {
            LicenseKeyInput = _sessionState.LicenseKey;
        }

        // Pre-fills the company name from the fiscal name, falling back to the trade name when
        // that is blank, but only while the field is empty.
        if (string.IsNullOrWhiteSpace(TrialCompanyName))
        {
            TrialCompanyName = string.IsNullOrWhiteSpace(_sessionState.FiscalName)
                ? _sessionState.TradeName
                : _sessionState.FiscalName;
        }

        // Once the license is activated, the trial path closes. This code never reopens it; only a
        // later trial activation result can set it back.
        if (IsActivated)
        {
            IsTrialActivationAvailable = false;
        }

        // A blank session message leaves the earlier feedback in place instead of clearing it.
        if (!string.IsNullOrWhiteSpace(_sessionState.LicenseMessage))
        {
            SetFeedback(_sessionState.LicenseMessage, _sessionState.IsOperationalLicenseAllowed);
        }

        // Raised unconditionally because the flags also depend on IsBusy, and the setters above
        // raise it only when their own value changes.
        RaiseTrialUiChanged();
    }

    /// <summary>
    /// Announces the four derived trial flags together; they have no backing fields and change only
    /// when IsActivated, IsTrialActivationAvailable or IsBusy do.
    /// </summary>
    private void RaiseTrialUiChanged()
    {
        OnPropertyChanged(nameof(ShowTrialRegistration));
        OnPropertyChanged(nameof(CanEditTrialRegistration));
        OnPropertyChanged(nameof(ShowTrialActivateButton));
        OnPropertyChanged(nameof(ShowTrialLockedMessage));
    }

    private void RaiseNotification(string title, string message, bool isSuccess)
    {
        // Has no effect when no handler is attached.
        NotificationRequested?.Invoke(title, message, isSuccess);
    }
}
