/*
 * Holds a cached license record with expiry figures derived from the current UTC time, the result
 * of one validation, and the statuses a check can report.
 */
using System.Text.Json.Serialization;

namespace CueTimer.Core.Models;

public sealed class LicenseInfo
{
    public string Key { get; set; } = "";
    public string MachineId { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime LastValidatedUtc { get; set; }
    public string Message { get; set; } = "";
    public string Signature { get; set; } = "";

    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow >= ExpiresAtUtc;

    /// <summary>
    /// Rounds up, so 1.2 days left gives 2, and an expired license gives zero or less.
    /// </summary>
    [JsonIgnore]
    public int DaysRemaining => (int)Math.Ceiling((ExpiresAtUtc - DateTime.UtcNow).TotalDays);

    /// <summary>
    /// Rounds down, so a check 1.9 days ago counts as 1.
    /// </summary>
    [JsonIgnore]
    public int DaysSinceCheck => (int)Math.Floor((DateTime.UtcNow - LastValidatedUtc).TotalDays);
}

public sealed record LicenseValidationResult(
    bool Valid,
    DateTime ExpiresAtUtc,
    string Message
);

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
