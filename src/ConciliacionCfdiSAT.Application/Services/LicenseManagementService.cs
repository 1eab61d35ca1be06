/*
 * Decides whether the application may operate by asking the licence server and caching its answer
 * as JSON in the user's local application data. Validation sends the cached key and always
 * rewrites the cache, activation caches only a fresh grant, and trial activation sends the user's
 * details. Complete normalizes server answers, ApplyGrace rechecks a cached answer without the
 * network, and RequestStatusAsync falls back to the cache when the server cannot be reached.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ConciliacionCfdiSAT.Application.Configuration;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Services;

// Access is granted only by a positive answer of the licence server (POST {ApiBaseUrl}/activate, {ApiBaseUrl}/validate,
// TrialActivationUrl) or by that answer cached in the user's profile while inside its offline grace. No key is made here.
public sealed class LicenseManagementService : ILicenseManagementService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string MachineName = Environment.MachineName;
    /// <summary>
    /// SHA-256 in hex of the machine name, user name and OS platform, so it changes when any of
    /// them changes; ApplyGrace compares it with the cached hash.
    /// </summary>
    private static readonly string MachineHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}")));

    private readonly LicenseOptions _options;
    private readonly string _cachePath;
    private readonly HttpClient _httpClient;

    public LicenseManagementService(LicenseOptions options, string? cachePath = null)
    {
        _options = options;
        _cachePath = cachePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConciliacionCfdiSAT", $"licencia-{options.ProductCode}.json");
        // A request that exceeds the configured timeout throws and is handled by the catch blocks
        // below as an unreachable server.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds) };
    }

    /// <summary>
    /// Evaluation contacts the server each time, exactly as ValidateNowAsync does.
    /// </summary>
    public Task<LicenseStatusDto> EvaluateAsync(CancellationToken cancellationToken = default) => ValidateNowAsync(cancellationToken);

    public async Task<LicenseStatusDto> ValidateNowAsync(CancellationToken cancellationToken = default)
    {
        var cached = await ReadCacheAsync(cancellationToken).ConfigureAwait(false);
        // Without a cache, an empty key is sent.
        var status = await RequestStatusAsync("validate", cached?.LicenseKey ?? string.Empty, cached, cancellationToken).ConfigureAwait(false);
        // Denied and offline results are cached too. The offline fallback keeps the cached
        // LastValidatedAt, so rewriting it does not extend the grace.
        await WriteCacheAsync(status, cancellationToken).ConfigureAwait(false);
        return status;
    }

    public async Task<LicenseStatusDto> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var cached = await ReadCacheAsync(cancellationToken).ConfigureAwait(false);
        var status = await RequestStatusAsync("activate", licenseKey.Trim(), cached, cancellationToken).ConfigureAwait(false);
        // Only a fresh grant replaces the cache; a denial leaves the previous cached state in
        // place.
        if (status.IsOperationalAccessAllowed && !status.IsWithinGracePeriod)
            await WriteCacheAsync(status, cancellationToken).ConfigureAwait(false);
        return status;
    }

    public async Task<TrialActivationResultDto> ActivateTrialAsync(TrialActivationRequestDto request, CancellationToken cancellationToken = default)
    {
        try
        {
            var (result, answeredOk) = await PostAsync<TrialActivationResultDto>(_options.TrialActivationUrl, new
            {
                _options.ProductCode,
                request.FullName,
                request.CompanyName,
                request.Email,
                request.Phone,
                request.AcceptedPrivacy,
                MachineName,
                MachineHash
            }, cancellationToken).ConfigureAwait(false);
            // The body's success flag holds only when the HTTP status was also successful.
            result.IsSuccess &= answeredOk;
            if (result.LicenseStatusDetail is not null)
            {
                Complete(result.LicenseStatusDetail, result.LicenseKey, result.IsSuccess);
                if (result.LicenseStatusDetail.IsOperationalAccessAllowed)
                    await WriteCacheAsync(result.LicenseStatusDetail, cancellationToken).ConfigureAwait(false);
            }

            return result;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return new TrialActivationResultDto { Message = $"No fue posible contactar el servidor de licencias para activar la prueba: {ex.Message}" };
        }
    }

    public async Task<LicenseStatusDto> GetCachedStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = await ReadCacheAsync(cancellationToken).ConfigureAwait(false);
        if (status is null)
        {
            return new LicenseStatusDto
            {
                ProductCode = _options.ProductCode,
                Status = "NOT_ACTIVATED",
                Message = "No hay estado de licencia guardado en este equipo.",
                MachineName = MachineName,
                MachineHash = MachineHash,
                OfflineGraceDays = _options.OfflineGraceDaysFallback
            };
        }

        // The cached answer is rechecked against the current time and machine without contacting
        // the server.
        ApplyGrace(status);
        return status;
    }

    private async Task<LicenseStatusDto> RequestStatusAsync(string action, string licenseKey, LicenseStatusDto? cached, CancellationToken cancellationToken)
    {
        try
        {
            var (status, answeredOk) = await PostAsync<LicenseStatusDto>($"{_options.ApiBaseUrl.TrimEnd('/')}/{action}",
                new { _options.ProductCode, LicenseKey = licenseKey, MachineName, MachineHash }, cancellationToken).ConfigureAwait(false);
            // A non-success HTTP status still returns the parsed body, but with access removed by
            // Complete.
            return Complete(status, licenseKey, answeredOk);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // With no cache, the new status has no LastValidatedAt, so GraceUntil stays null, the
            // grace check fails and the status becomes OFFLINE.
            var status = cached ?? new LicenseStatusDto { ProductCode = _options.ProductCode, MachineName = MachineName, MachineHash = MachineHash };
            ApplyGrace(status);
            status.Status = status.IsOperationalAccessAllowed ? "OFFLINE_GRACE" : "OFFLINE";
            status.Message = status.IsOperationalAccessAllowed
                ? $"Sin conexion con el servidor de licencias ({ex.Message}). Operacion permitida en periodo de gracia hasta {status.GraceUntil:dd/MM/yyyy}."
                : $"No fue posible validar la licencia con el servidor ({ex.Message}). Los procesos operativos quedan bloqueados hasta validar la licencia.";
            return status;
        }
    }

    private async Task<(T Body, bool AnsweredOk)> PostAsync<T>(string url, object payload, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(url, payload, JsonOptions, cancellationToken).ConfigureAwait(false);
        // A null body, or one that is not valid JSON, throws here and is handled by the caller's
        // catch as if the server were unreachable.
        var body = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("El servidor de licencias no devolvio respuesta.");
        return (body, response.IsSuccessStatusCode);
    }

    private LicenseStatusDto Complete(LicenseStatusDto status, string licenseKey, bool answeredOk)
    {
        // Access needs both the server's flag and a successful HTTP status, and data transfer
        // needs access.
        status.IsOperationalAccessAllowed &= answeredOk;
        status.CanTransferData &= status.IsOperationalAccessAllowed;
        // The server's key wins; the key that was sent is used only when the server returns none.
        status.LicenseKey = string.IsNullOrWhiteSpace(status.LicenseKey) ? licenseKey : status.LicenseKey;
        status.ProductCode = _options.ProductCode;
        status.MachineName = MachineName;
        status.MachineHash = MachineHash;
        status.LastValidatedAt = DateTime.Now;
        // A server value of 0 or less is replaced by the configured fallback.
        status.OfflineGraceDays = status.OfflineGraceDays > 0 ? status.OfflineGraceDays : _options.OfflineGraceDaysFallback;
        // Grace runs for OfflineGraceDays from this validation, for example seven days from now; a
        // denial gets no grace date.
        status.GraceUntil = status.IsOperationalAccessAllowed ? status.LastValidatedAt.Value.AddDays(status.OfflineGraceDays) : null;
        status.IsWithinGracePeriod = false;
        status.DaysRemaining = DaysUntil(status.ExpiresAt);
        return status;
    }

    // A cached status keeps access only if the server's last answer allowed it, on this machine, inside the grace and before expiry.
    private void ApplyGrace(LicenseStatusDto status)
    {
        var now = DateTime.Now;
        status.GraceUntil = status.LastValidatedAt?.AddDays(status.OfflineGraceDays > 0 ? status.OfflineGraceDays : _options.OfflineGraceDaysFallback);
        // A null ExpiresAt counts as unexpired, because the comparison is false. Example:
        // validated ten days ago with seven grace days gives a GraceUntil three days ago, so
        // access is denied.
        status.IsWithinGracePeriod = status.IsOperationalAccessAllowed && status.MachineHash == MachineHash && status.GraceUntil >= now && !(status.ExpiresAt < now);
        // Overwrites the stored flag, so once a check fails, a cache written afterwards carries
        // false and only a new server grant restores access.
        status.IsOperationalAccessAllowed = status.IsWithinGracePeriod;
        status.CanTransferData &= status.IsWithinGracePeriod;
        status.DaysRemaining = DaysUntil(status.ExpiresAt);
    }

    /// <summary>
    /// Whole days from today to the expiry date, ignoring the time of day and never below 0; no
    /// expiry gives 0.
    /// </summary>
    private static int DaysUntil(DateTime? expiresAt) => expiresAt is { } date ? Math.Max(0, (date.Date - DateTime.Today).Days) : 0;

    private async Task<LicenseStatusDto?> ReadCacheAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_cachePath))
            return null;
        // This read is not inside the callers' try blocks, so a cache file that cannot be parsed
        // throws to the caller.
        return JsonSerializer.Deserialize<LicenseStatusDto>(await File.ReadAllTextAsync(_cachePath, cancellationToken).ConfigureAwait(false), JsonOptions);
    }

    private async Task WriteCacheAsync(LicenseStatusDto status, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
        // Rewrites the whole cache file with the given status.
        await File.WriteAllTextAsync(_cachePath, JsonSerializer.Serialize(status, JsonOptions), cancellationToken).ConfigureAwait(false);
    }
}
