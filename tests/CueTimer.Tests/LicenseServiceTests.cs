/*
 * Exercises LicenseService against RefusingLicenseServer and against a port where nothing listens.
 * A temporary config home keeps each test's licence cache and settings private. ServiceFor gives
 * each service its own server URL through Apply, without writing settings.json.
 */
using CueTimer.Core.Models;
using CueTimer.Services.Licensing;
using CueTimer.Services.Settings;
using CueTimer.Stubs.LicenseServer;
using Microsoft.Extensions.Logging.Abstractions;

namespace CueTimer.Tests;

public class LicenseServiceTests : IDisposable
{
    private readonly TempConfigHome _home = new();

    public void Dispose() => _home.Dispose();

    /// <summary>
    /// license.json, in the same app folder as settings.json.
    /// </summary>
    private string CachePath => Path.Combine(_home.AppFolder, "license.json");

    private static LicenseService ServiceFor(string serverUrl)
    {
        var settings = new SettingsManager(NullLogger<SettingsManager>.Instance);
        settings.Apply(new AppSettings { License = { ServerUrl = serverUrl } });
        return new LicenseService(settings, NullLogger<LicenseService>.Instance);
    }

    [Fact]
    public async Task Activation_against_the_stand_in_is_refused_with_its_message()
    {
        var port = Loopback.FreePort();
        await using var server = RefusingLicenseServer.Create(port);
        await server.StartAsync();
        using var license = ServiceFor($"http://127.0.0.1:{port}/");

        // The refusing server echoes the key in its message, which the assertion below matches.
        var result = await license.ActivateAsync("ABCD-1234");

        Assert.False(result.Valid);
        Assert.Contains("'ABCD-1234' was refused", result.Message);
        Assert.Equal(LicenseStatus.Invalid, license.Status);
        // A refused activation writes no cache.
        Assert.False(File.Exists(CachePath));
    }

    [Fact]
    public async Task Activation_fails_with_a_message_for_an_empty_key_and_for_an_unreachable_server()
    {
        // Nothing listens on the port, so only a request that is never sent avoids the network error.
        using var license = ServiceFor($"http://127.0.0.1:{Loopback.FreePort()}/");

        Assert.Equal("Please enter a license key.", (await license.ActivateAsync("  ")).Message);
        var unreachable = await license.ActivateAsync("ABCD-1234");
        Assert.False(unreachable.Valid);
        Assert.StartsWith("Could not reach license server", unreachable.Message);
    }

    [Fact]
    public async Task The_cache_loads_as_not_activated_or_tampered_and_deactivate_deletes_it()
    {
        using var license = ServiceFor($"http://127.0.0.1:{Loopback.FreePort()}/");
        // With no cache file, the status is NotActivated.
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.NotActivated, license.Status);

        Directory.CreateDirectory(_home.AppFolder);
        // The signature in this cache does not match its contents, so loading it reports Tampered
        // and exposes no licence.
        await File.WriteAllTextAsync(CachePath, """
            {"Key":"ABCD-1234","MachineId":"m","ExpiresAtUtc":"2099-01-01T00:00:00Z",
             "LastValidatedUtc":"2026-12-01T00:00:00Z","Message":"","Signature":"c2lnbmVkIGJlZm9yZSB0aGUgZWRpdA=="}
            """);
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.Tampered, license.Status);
        Assert.Null(license.CurrentLicense);

        // Deactivate deletes the cache and resets the status.
        license.Deactivate();
        Assert.False(File.Exists(CachePath));
        Assert.Equal(LicenseStatus.NotActivated, license.Status);
    }
}
