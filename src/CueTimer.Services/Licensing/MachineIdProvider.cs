using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CueTimer.Services.Licensing;

/// <summary>
/// Builds a stable machine identifier from Windows MachineGuid + a salt.
/// We never expose the GUID in logs or to users - it's always hashed.
/// </summary>
public static class MachineIdProvider
{
    private static string? _cached;

    public static string Get()
    {
        if (_cached is not null) return _cached;

        string guid;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Without the key or value, the machine name is hashed instead, giving a different ID.
            guid = key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }
        catch
        {
            guid = Environment.MachineName;
        }

        // The prefix keeps this hash distinct from other hashes of the same GUID.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("CueTimer|" + guid));
        // SHA-256 gives 64 hex characters; keeping 32 leaves 128 bits, lowercased so IDs compare
        // consistently.
        _cached = Convert.ToHexString(bytes)[..32].ToLowerInvariant();
        return _cached;
    }
}
