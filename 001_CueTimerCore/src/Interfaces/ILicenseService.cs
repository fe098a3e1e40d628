using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

public interface ILicenseService
{
    LicenseInfo? CurrentLicense { get; }
    LicenseStatus Status { get; }
    Task LoadAsync();
    /// <summary>
    /// The result carries either an error text or the activated license, depending on Success.
    /// </summary>
    Task<LicenseValidationResult> ActivateAsync(string key, CancellationToken ct = default);
    Task<bool> RevalidateAsync(CancellationToken ct = default);
    void Deactivate();
}
