namespace CueTimer.Core.Models;

public enum LicenseStatus
{
    NotActivated,
    Valid,
    Expired,
    Invalid,
    /// <summary>
    /// Distinct from Invalid so the interface can report a modified cached license separately.
    /// </summary>
    Tampered
}

public record LicenseInfo(
    string LicenseKey,
    string Email,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset CachedAt,
    string MachineId);

public record LicenseValidationResult(
    bool Success,
    string? Error,
    LicenseInfo? License);
