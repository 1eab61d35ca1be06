/*
 * Backs the editing screen for a company's e.firma credentials. Fields are prefilled from a stored
 * credential or the session RFC, and four commands validate them locally, test them through the
 * authentication service, save them, or clear the validation state. ValidateFields is the shared
 * gate: local validation skips the password, while testing and saving also demand it and a saved
 * company in the session. Saving passes the password only through the injected protect function,
 * then writes the saved RFC back into the shared session state. Each command reports through
 * SetFeedback and StatusLabel, and the async ones hold IsBusy while the service call runs.
 */
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Application.Contracts.Sat;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;
using ConciliacionCfdiSAT.ViewModels.Base;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.ViewModels.Modules;

public sealed class SatCredentialsModuleViewModel : ModuleViewModelBase
{
    private readonly ICredentialSatService _credentialSatService;
    private readonly ISatAuthenticationService _satAuthenticationService;
    private readonly ApplicationSessionState _sessionState;
    /// <summary>
    /// Transforms the plain key password before it is handed to the credential service; it is
    /// applied only in SaveAsync.
    /// </summary>
    private readonly Func<string, string> _protectPassword;

    private string _rfcAcceso = string.Empty;
    private string _rutaCer = string.Empty;
    private string _rutaKey = string.Empty;
    /// <summary>
    /// Never filled from the stored credential, so after construction it is empty, and testing or
    /// saving fails validation until the user types it.
    /// </summary>
    private string _passwordKey = string.Empty;
    private string _portalUrl = string.Empty;
    private DateTime? _vigenciaDesde;
    private DateTime? _vigenciaHasta;
    private bool _validadoLocalmente;

    public SatCredentialsModuleViewModel(
        ICredentialSatService credentialSatService,
        ISatAuthenticationService satAuthenticationService,
        ApplicationSessionState sessionState,
        Func<string, string> protectPassword,
        CredencialSatDto? credencial)
        : base("Credenciales SAT", "Resguardo y validacion de e.firma para los servicios SAT operativos del programa.", "Listo para editar")
    {
        _credentialSatService = credentialSatService;
        _satAuthenticationService = satAuthenticationService;
        _sessionState = sessionState;
        _protectPassword = protectPassword;

        // The credential's RFC wins unless it is null, empty or whitespace, in which case the
        // session RFC is used; with no credential at all, every other field starts empty, null or
        // false.
        _rfcAcceso = !string.IsNullOrWhiteSpace(credencial?.RfcAcceso) ? credencial.RfcAcceso : sessionState.Rfc;
        _rutaCer = credencial?.RutaCer ?? string.Empty;
        _rutaKey = credencial?.RutaKey ?? string.Empty;
        _vigenciaDesde = credencial?.VigenciaDesde;
        _vigenciaHasta = credencial?.VigenciaHasta;
        _validadoLocalmente = credencial?.ValidadoLocalmente ?? false;

        ValidateCommand = new RelayCommand(_ => ValidateLocalFiles());
        TestConnectionCommand = new AsyncRelayCommand(_ => TestConnectionAsync());
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync());
        ResetConnectionCommand = new RelayCommand(_ => ResetConnection());

        SummaryLines.Add("Este bloque vuelve a operar solo con e.firma para no afectar los procesos SAT que ya funcionan correctamente.");
        SummaryLines.Add("La captura de CIEC quedo aislada en un modulo independiente y no interviene en CFDI ni en las credenciales principales.");
        SummaryLines.Add("La ruta del certificado y la llave se conservan para mantener la continuidad del flujo SOAP.");
    }

    public string RfcAcceso
    {
        get => _rfcAcceso;
        set => SetProperty(ref _rfcAcceso, value);
    }

    public string RutaCer
    {
        get => _rutaCer;
        set => SetProperty(ref _rutaCer, value);
    }

    public string RutaKey
    {
        get => _rutaKey;
        set => SetProperty(ref _rutaKey, value);
    }

    public string PasswordKey
    {
        get => _passwordKey;
        set => SetProperty(ref _passwordKey, value);
    }

    public string PortalUrl
    {
        get => _portalUrl;
        private set => SetProperty(ref _portalUrl, value);
    }

    public DateTime? VigenciaDesde
    {
        get => _vigenciaDesde;
        set => SetProperty(ref _vigenciaDesde, value);
    }

    public DateTime? VigenciaHasta
    {
        get => _vigenciaHasta;
        set => SetProperty(ref _vigenciaHasta, value);
    }

    public bool ValidadoLocalmente
    {
        get => _validadoLocalmente;
        set => SetProperty(ref _validadoLocalmente, value);
    }

    public string AccessModeDescription =>
        "e.firma activa para metadata, XML, retenciones y conciliacion. Este modulo ya no mezcla CIEC para mantener estable el flujo principal.";

    public RelayCommand ValidateCommand { get; }

    public AsyncRelayCommand TestConnectionCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public RelayCommand ResetConnectionCommand { get; }

    private void ValidateLocalFiles()
    {
        // The password is not required here, so this checks only the RFC, the file paths and the
        // date order; the outcome also sets or clears the validated flag.
        var errors = ValidateFields(requirePassword: false);
        if (errors.Count == 0)
        {
            ValidadoLocalmente = true;
            SetFeedback("Archivos y vigencias de e.firma validados localmente.", isSuccess: true);
            StatusLabel = "Validado";
            return;
        }

        ValidadoLocalmente = false;
        SetFeedback(string.Join(Environment.NewLine, errors), isSuccess: false);
        StatusLabel = "Revision requerida";
    }

    private async Task TestConnectionAsync()
    {
        // A company id of zero or less means no company is saved yet, and both the test and the
        // save need one to attach the credential to.
        if (_sessionState.EmpresaFiscalId <= 0)
        {
            SetFeedback("Primero guarda la empresa fiscal en Configuracion para asociar estas credenciales.", isSuccess: false);
            StatusLabel = "Sin empresa";
            return;
        }

        var errors = ValidateFields(requirePassword: true);
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), isSuccess: false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Probando";
            // Only the company id is sent; the RFC, paths and password edited on screen are not
            // passed to the service.
            var authResult = await _satAuthenticationService.ValidateCredentialsAsync(_sessionState.EmpresaFiscalId);
            // The validated flag follows the authentication result, so a failed test clears a flag
            // set earlier by local validation.
            ValidadoLocalmente = authResult.IsAuthenticated;
            PortalUrl = authResult.ActionUrl ?? string.Empty;
            var message = authResult.IsMock
                ? $"{authResult.Message} Actualmente esta pantalla usa implementacion mock/local; falta sustituirla por autenticacion SAT real."
                : authResult.Message;
            SetFeedback(message, authResult.IsAuthenticated);
            // A mock result takes precedence over the authenticated flag when choosing the status
            // text.
            StatusLabel = authResult.IsMock ? "Mock SAT" : (authResult.IsAuthenticated ? "Conectado" : "No conectado");
        }
        catch (Exception ex)
        {
            PortalUrl = string.Empty;
            SetFeedback($"No fue posible validar las credenciales SAT: {ex.Message}", isSuccess: false);
            StatusLabel = "Error";
        }
        finally
        {
            // Cleared in finally so the busy state is released whether the call succeeds or
            // throws.
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        if (_sessionState.EmpresaFiscalId <= 0)
        {
            SetFeedback("Primero guarda la empresa fiscal en Configuracion para asociar estas credenciales.", isSuccess: false);
            StatusLabel = "Sin empresa";
            return;
        }

        var errors = ValidateFields(requirePassword: true);
        if (errors.Count > 0)
        {
            SetFeedback(string.Join(Environment.NewLine, errors), isSuccess: false);
            StatusLabel = "Revision requerida";
            return;
        }

        try
        {
            IsBusy = true;
            StatusLabel = "Guardando";
            var dto = new CredencialSatDto
            {
                EmpresaFiscalId = _sessionState.EmpresaFiscalId,
                TipoAcceso = SatAccessMethod.EFirma,
                RfcAcceso = string.IsNullOrWhiteSpace(RfcAcceso) ? _sessionState.Rfc : RfcAcceso.Trim().ToUpperInvariant(),
                RutaCer = RutaCer.Trim(),
                RutaKey = RutaKey.Trim(),
                VigenciaDesde = VigenciaDesde,
                VigenciaHasta = VigenciaHasta,
                ValidadoLocalmente = ValidadoLocalmente,
                Activa = true
            };

            await _credentialSatService.SaveAsync(dto, _protectPassword(PasswordKey), Environment.UserName);
            // The session RFC is overwritten with the saved value before the session refreshes its
            // derived properties, so that refresh works from the new RFC.
            _sessionState.Rfc = dto.RfcAcceso;
            _sessionState.RefreshDerivedProperties();
            SetFeedback("La e.firma quedo guardada correctamente para la empresa activa.", isSuccess: true);
            StatusLabel = "Guardado";
        }
        catch (Exception ex)
        {
            SetFeedback($"No fue posible guardar las credenciales SAT: {ex.Message}", isSuccess: false);
            StatusLabel = "Error";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears only in-memory state: the portal URL, the typed password and the validated flag. The
    /// paths, RFC and dates stay, and no service is called.
    /// </summary>
    private void ResetConnection()
    {
        PortalUrl = string.Empty;
        PasswordKey = string.Empty;
        ValidadoLocalmente = false;
        SetFeedback("Se limpio el estado de validacion local. La configuracion de e.firma permanece intacta hasta que vuelvas a guardar.", isSuccess: true);
        StatusLabel = "Estado reiniciado";
    }

    private List<string> ValidateFields(bool requirePassword)
    {
        var errors = new List<string>();

        // The RFC is trimmed before the length check, so a 12- or 13-character value passes even
        // with surrounding spaces, while 11 or 14 characters fail.
        if (string.IsNullOrWhiteSpace(RfcAcceso) || RfcAcceso.Trim().Length is < 12 or > 13)
        {
            errors.Add("RFC de acceso: captura un RFC valido de 12 o 13 caracteres.");
        }

        if (string.IsNullOrWhiteSpace(RutaCer))
        {
            errors.Add("Selecciona la ruta del archivo .cer.");
        }

        if (string.IsNullOrWhiteSpace(RutaKey))
        {
            errors.Add("Selecciona la ruta del archivo .key.");
        }

        // All errors are collected rather than stopping at the first, and callers join them with
        // newlines into one feedback message.
        if (requirePassword && string.IsNullOrWhiteSpace(PasswordKey))
        {
            errors.Add("Captura la contrasena de la clave privada.");
        }

        // Only the date parts are compared, and the check runs only when both dates are set; an
        // end on the same day as the start passes.
        if (VigenciaDesde.HasValue && VigenciaHasta.HasValue && VigenciaHasta.Value.Date < VigenciaDesde.Value.Date)
        {
            errors.Add("La vigencia final no puede ser menor que la vigencia inicial.");
        }

        return errors;
    }
}
