/*
 * Manages license activation through a signed cache file. ActivateAsync posts the key and a hashed
 * machine id to the configured server, caps the returned expiry at 30 days, signs the record with
 * HMAC-SHA256 and saves it as JSON. LoadAsync reads that file, recomputes the signature and sets
 * Status to Tampered, Expired or Valid. RevalidateAsync repeats activation with the cached key and
 * keeps the cache unless the server explicitly rejects the key. Deactivate deletes the file and
 * clears the in-memory state.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.Extensions.Logging;

namespace CueTimer.Services.Licensing;

public sealed class LicenseService : ILicenseService, IDisposable
{
    /// <summary>
    /// Upper bound for the cached expiry, counted in days from each successful activation.
    /// </summary>
    private const int MaxLocalValidityDays = 30;

    // Shared secret used to sign cached license files, so that editing a field such as
    // ExpiresAtUtc invalidates the file.
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("HMAC_KEY_PLACEHOLDER");

    private readonly string _cachePath;
    private readonly HttpClient _http;
    private readonly ISettingsManager _settings;
    private readonly ILogger<LicenseService> _logger;

    public LicenseInfo? CurrentLicense { get; private set; }
    public LicenseStatus Status { get; private set; }

    public LicenseService(ISettingsManager settings, ILogger<LicenseService> logger)
    {
        _settings = settings;
        _logger = logger;
        // One client serves the whole service and is disposed in Dispose. A request running past
        // 15 seconds is cancelled and surfaces as TaskCanceledException.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Lives in the per-user application data folder; SaveAsync creates the NextCue subfolder
        // when it is missing.
        _cachePath = Path.Combine(dir, "NextCue", "license.json");
    }

    public async Task LoadAsync()
    {
        if (!File.Exists(_cachePath))
        {
            Status = LicenseStatus.NotActivated;
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_cachePath);
            var info = JsonSerializer.Deserialize<LicenseInfo>(json);
            if (info is null) { Status = LicenseStatus.NotActivated; return; }

            // Signature check — reject tampered cache files before trusting any dates.
            if (!HmacEquals(info.Signature, ComputeSignature(info)))
            {
                // CurrentLicense stays unset for a tampered file, so RevalidateAsync later returns
                // false without contacting the server.
                Status = LicenseStatus.Tampered;
                _logger.LogWarning("License cache signature mismatch — file was tampered with");
                return;
            }

            CurrentLicense = info;
            // Expiry is judged from the cached, already capped date, so a license turns Expired at
            // most 30 days after its last successful validation.
            Status = info.IsExpired ? LicenseStatus.Expired : LicenseStatus.Valid;
            _logger.LogInformation("License loaded — status {Status}, {Days} days remaining",
                Status, info.DaysRemaining);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load license cache");
            // An unreadable or malformed file is treated as not activated rather than failing.
            Status = LicenseStatus.NotActivated;
        }
    }

    public async Task<LicenseValidationResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        // The server URL is checked first and then the key; either failure returns a message
        // without changing Status.
        var url = _settings.Settings.License.ServerUrl?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(url))
            return new LicenseValidationResult(false, default, "License server URL is not configured. Set it in Settings → License.");

        if (string.IsNullOrWhiteSpace(key))
            return new LicenseValidationResult(false, default, "Please enter a license key.");

        try
        {
            var request = new
            {
                licenseKey = key.Trim(),
                machineId = MachineIdProvider.Get(),
                machineName = Environment.MachineName,
                appVersion = "1.0.0"
            };
            var json = JsonSerializer.Serialize(request);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The trimmed key is sent here, and the same trimmed key is later cached and signed.
            using var response = await _http.PostAsync(url, content, ct);

            // A non-success HTTP code returns a failure without touching Status, which
            // RevalidateAsync treats like a network outage.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("License server returned {Code}", response.StatusCode);
                return new LicenseValidationResult(false, default,
                    $"License server error: {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var raw = await response.Content.ReadAsStringAsync(ct);
            // Case-insensitive matching lets camelCase fields from the server fill
            // LicenseValidationResult.
            var result = JsonSerializer.Deserialize<LicenseValidationResult>(raw,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (result is null)
                return new LicenseValidationResult(false, default, "Invalid response from server");

            if (!result.Valid)
            {
                // Only an explicit invalid answer from the server sets Status to Invalid.
                Status = LicenseStatus.Invalid;
                return result;
            }

            // Clamp to a 30 day ceiling measured from this validation. Even if the server
            // returns a longer expiry, we cache for 30 days and re-validate.
            var nowUtc = DateTime.UtcNow;
            var clamp = nowUtc.AddDays(MaxLocalValidityDays);
            // Example: a server expiry 90 days away is cached as now plus 30 days, while one 10
            // days away is kept as it is.
            var cachedExpiry = result.ExpiresAtUtc < clamp ? result.ExpiresAtUtc : clamp;

            var info = new LicenseInfo
            {
                Key = key.Trim(),
                ExpiresAtUtc = cachedExpiry,
                LastValidatedUtc = DateTime.UtcNow,
                MachineId = MachineIdProvider.Get(),
                Message = result.Message ?? ""
            };
            // Signed after every other field is set; the Signature property itself is not part of
            // the signed text.
            info.Signature = ComputeSignature(info);

            // The file is written before the in-memory state changes, so a failed write lands in a
            // catch and leaves Status as it was.
            await SaveAsync(info);
            CurrentLicense = info;
            Status = LicenseStatus.Valid;

            _logger.LogInformation("License activated, valid until {Expiry:u}", info.ExpiresAtUtc);
            return new LicenseValidationResult(true, info.ExpiresAtUtc, info.Message);
        }
        catch (TaskCanceledException)
        {
            // Covers both the HttpClient timeout and cancellation through ct.
            return new LicenseValidationResult(false, default,
                "License server did not respond in time. Check your internet connection.");
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "License activation failed (network)");
            return new LicenseValidationResult(false, default,
                "Could not reach license server. Check your internet connection.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License activation failed");
            return new LicenseValidationResult(false, default, ex.Message);
        }
    }

    public async Task<bool> RevalidateAsync(CancellationToken ct = default)
    {
        if (CurrentLicense is null) return false;

        // A successful re-activation rewrites the cache with a fresh 30-day window.
        var result = await ActivateAsync(CurrentLicense.Key, ct);
        if (result.Valid) return true;

        // Only invalidate when the server explicitly says the license is no longer valid.
        // Network errors leave the cached license in place (offline grace up to 30 days).
        if (Status == LicenseStatus.Invalid) return false;

        _logger.LogInformation("Re-validation failed (offline grace), keeping cached license");
        // Still consider the license active for now (local 30-day cache already clamps).
        Status = LicenseStatus.Valid;
        // After any failure other than an explicit rejection, Status reads Valid, yet false tells
        // the caller the server did not confirm the license.
        return false;
    }

    public void Deactivate()
    {
        try
        {
            // A deletion error is only logged; the in-memory license is cleared either way.
            if (File.Exists(_cachePath))
                File.Delete(_cachePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete license cache");
        }

        CurrentLicense = null;
        Status = LicenseStatus.NotActivated;
        _logger.LogInformation("License deactivated");
    }

    private async Task SaveAsync(LicenseInfo info)
    {
        var dir = Path.GetDirectoryName(_cachePath)!;
        Directory.CreateDirectory(dir);
        // The Signature property is serialized along with the other fields, and LoadAsync compares
        // it against a recomputed value.
        var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_cachePath, json);
    }

    /// <summary>
    /// HMAC-SHA256 over the license fields that matter for trust. If any of them are
    /// edited (e.g. extending ExpiresAtUtc), the signature won't match and LoadAsync
    /// rejects the file.
    /// </summary>
    private static string ComputeSignature(LicenseInfo info)
    {
        // The field order, the "|" separator and the round-trip "O" date format define the signed
        // text; changing any of them makes every existing cache file read as Tampered.
        var payload = $"{info.Key}|{info.ExpiresAtUtc:O}|{info.LastValidatedUtc:O}|{info.MachineId}|{info.Message}";
        using var hmac = new HMACSHA256(HmacKey);
        var buf = Encoding.UTF8.GetBytes(payload);
        return Convert.ToBase64String(hmac.ComputeHash(buf));
    }

    private static bool HmacEquals(string a, string b)
    {
        // Strings of different lengths fail at once. Otherwise every character is compared, XOR
        // differences are ORed into diff, and the loop never stops early, so its running time does
        // not depend on where the strings differ.
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    public void Dispose() => _http.Dispose();
}
