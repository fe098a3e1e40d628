using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

public interface ILicenseService
{
    LicenseInfo? CurrentLicense { get; }
    LicenseStatus Status { get; }
    Task LoadAsync();
    /// <summary>
    /// The result carries the server's or the error's message, and the expiry when Valid.
    /// </summary>
    Task<LicenseValidationResult> ActivateAsync(string key, CancellationToken ct = default);
    Task<bool> RevalidateAsync(CancellationToken ct = default);
    void Deactivate();
}
