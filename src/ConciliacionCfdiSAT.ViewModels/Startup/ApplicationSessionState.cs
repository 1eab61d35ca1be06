/*
 * Holds the session's company, period, environment and license state that the modules bind to.
 * Year, month, selected months, SAT environment and database summary notify as soon as they are
 * set. License fields are filled in one step from a LicenseStatusDto. Two helpers build the lock
 * messages used when the license blocks operations or data transfer.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Base;

namespace ConciliacionCfdiSAT.ViewModels.Startup;

/// <summary>
/// State shared by every module. The company identity (id, names, RFC) is announced by
/// <see cref="RefreshDerivedProperties"/> once all of it has been set, so no module refreshes with half-changed data.
/// </summary>
public sealed class ApplicationSessionState : ObservableObject
{
    /// <summary>
    /// A set, so a property changed several times before a refresh is announced once.
    /// </summary>
    private readonly HashSet<string> _pendingIdentityChanges = [];
    private long _empresaFiscalId;
    private string _fiscalName = string.Empty;
    private string _tradeName = string.Empty;
    private string _rfc = string.Empty;
    private int _fiscalYear;
    private int _fiscalMonth;
    private int[] _dashboardSelectedMonths = [];
    private string _satEnvironment = string.Empty;
    private string _databaseSummary = string.Empty;

    /// <summary>
    /// Identity setters store the value without raising PropertyChanged. Bindings see it only after
    /// RefreshDerivedProperties. Null strings are stored as empty.
    /// </summary>
    public long EmpresaFiscalId { get => _empresaFiscalId; set => SetIdentity(ref _empresaFiscalId, value); }
    public string FiscalName { get => _fiscalName; set => SetIdentity(ref _fiscalName, value ?? string.Empty); }
    public string TradeName { get => _tradeName; set => SetIdentity(ref _tradeName, value ?? string.Empty); }
    public string Rfc { get => _rfc; set => SetIdentity(ref _rfc, value ?? string.Empty); }
    public int FiscalYear { get => _fiscalYear; set => SetProperty(ref _fiscalYear, value); }
    public int FiscalMonth { get => _fiscalMonth; set => SetProperty(ref _fiscalMonth, value); }
    /// <summary>
    /// Arrays compare by reference, so assigning a new array with the same months still notifies;
    /// null is stored as an empty array.
    /// </summary>
    public int[] DashboardSelectedMonths { get => _dashboardSelectedMonths; set => SetProperty(ref _dashboardSelectedMonths, value ?? []); }
    public string SatEnvironment { get => _satEnvironment; set => SetProperty(ref _satEnvironment, value ?? string.Empty); }
    public string DatabaseSummary { get => _databaseSummary; set => SetProperty(ref _databaseSummary, value ?? string.Empty); }
    /// <summary>
    /// Recomputed only by RefreshDerivedProperties, not when its inputs change.
    /// </summary>
    public string CompanySummary { get; private set; } = "Empresa no configurada";

    public string LicenseStatus { get; private set; } = string.Empty;
    public string LicenseMessage { get; private set; } = string.Empty;
    public string LicenseKey { get; private set; } = string.Empty;
    public string LicenseClientName { get; private set; } = string.Empty;
    public string LicenseProductName { get; private set; } = string.Empty;
    public string LicenseMachineName { get; private set; } = string.Empty;
    public string LicenseMachineHash { get; private set; } = string.Empty;
    public int LicenseDaysRemaining { get; private set; }
    public int LicenseOfflineGraceDays { get; private set; }
    public DateTime? LicenseExpiresAt { get; private set; }
    public DateTime? LicenseLastValidatedAt { get; private set; }
    public DateTime? LicenseGraceUntil { get; private set; }
    public bool IsLicenseActivated { get; private set; }
    public bool IsOperationalLicenseAllowed { get; private set; }
    public bool IsWithinLicenseGracePeriod { get; private set; }
    public bool CanTransferData { get; private set; }

    public void RefreshDerivedProperties()
    {
        // The trade name wins unless it is blank. For example, FiscalName "Demo", Rfc "ABC" and an
        // unset year give "Demo | RFC ABC | Ejercicio 0".
        var name = string.IsNullOrWhiteSpace(TradeName) ? FiscalName : TradeName;
        CompanySummary = string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(Rfc)
            ? "Empresa no configurada"
            : $"{name} | RFC {Rfc} | Ejercicio {FiscalYear}";

        // The names are copied and cleared before any events are raised. A handler that sets an
        // identity property is therefore queued for the next refresh, not added to the set being
        // enumerated.
        var changed = _pendingIdentityChanges.ToArray();
        _pendingIdentityChanges.Clear();
        foreach (var propertyName in changed)
        {
            OnPropertyChanged(propertyName);
        }

        // Raised last and on every call, even when no identity property changed.
        OnPropertyChanged(nameof(CompanySummary));
    }

    public void ApplyLicenseStatus(LicenseStatusDto license)
    {
        // A null license throws before any field changes.
        ArgumentNullException.ThrowIfNull(license);
        LicenseStatus = license.Status;
        LicenseMessage = license.Message;
        LicenseKey = license.LicenseKey;
        LicenseClientName = license.ClientName;
        LicenseProductName = license.ProductName;
        LicenseMachineName = license.MachineName;
        LicenseMachineHash = license.MachineHash;
        LicenseDaysRemaining = license.DaysRemaining;
        LicenseOfflineGraceDays = license.OfflineGraceDays;
        LicenseExpiresAt = license.ExpiresAt;
        LicenseLastValidatedAt = license.LastValidatedAt;
        LicenseGraceUntil = license.GraceUntil;
        IsLicenseActivated = license.IsActivated;
        IsOperationalLicenseAllowed = license.IsOperationalAccessAllowed;
        IsWithinLicenseGracePeriod = license.IsWithinGracePeriod;
        CanTransferData = license.CanTransferData;
        // Only these four properties are announced; the other license values are updated without a
        // notification.
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(IsOperationalLicenseAllowed));
        OnPropertyChanged(nameof(CanTransferData));
        OnPropertyChanged(nameof(LicenseMessage));
    }

    public string BuildOperationalLockMessage(string area)
    {
        // Trim touches only the ends, so an empty LicenseMessage leaves a double space after the
        // status.
        return $"La licencia no permite ejecutar {area}. Estado: {LicenseStatus}. {LicenseMessage} Activa la prueba o captura tu licencia en el modulo Licencia.".Trim();
    }

    public string BuildTransferLockMessage()
    {
        // Here Trim drops the trailing space left when LicenseMessage is empty.
        return $"La licencia actual no permite exportar ni importar datos entre equipos. Estado: {LicenseStatus}. {LicenseMessage}".Trim();
    }

    /// <summary>
    /// Uses the same equality test as SetProperty, but queues the property name instead of
    /// announcing it.
    /// </summary>
    private void SetIdentity<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            _pendingIdentityChanges.Add(propertyName);
        }
    }
}
