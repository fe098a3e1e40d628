/*
 * Checks that the settings manager keeps and restores settings through a temporary configuration
 * folder. Each test instance creates that folder through _home and deletes it in Dispose. One test
 * applies values, sees the change event, saves, and reads the values back through a second
 * manager. The other test writes truncated JSON as settings.json and expects the defaults.
 */
using CueTimer.Core.Models;
using CueTimer.Services.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace CueTimer.Tests;

public class SettingsManagerTests : IDisposable
{
    /// <summary>
    /// Constructing it sets XDG_CONFIG_HOME before any manager in the test is built.
    /// </summary>
    private readonly TempConfigHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public async Task Applied_and_saved_settings_load_back_in_a_new_manager()
    {
        var manager = new SettingsManager(NullLogger<SettingsManager>.Instance);
        var changed = false;
        manager.SettingsChanged += (_, _) => changed = true;
        var settings = new AppSettings { LastRundownPath = "/shows/a.json" };
        settings.CueState.Port = 7171;
        settings.Output.Elements["Clock"].Location = "Top left";
        manager.Apply(settings);
        Assert.True(changed);
        await manager.SaveAsync();

        var loaded = new SettingsManager(NullLogger<SettingsManager>.Instance);
        await loaded.LoadAsync();

        Assert.Equal("/shows/a.json", loaded.Settings.LastRundownPath);
        Assert.Equal(7171, loaded.Settings.CueState.Port);
        Assert.Equal("Top left", loaded.Settings.Output.Elements["Clock"].Location);
    }

    [Fact]
    public async Task A_broken_file_loads_the_defaults()
    {
        Directory.CreateDirectory(_home.AppFolder);
        await File.WriteAllTextAsync(Path.Combine(_home.AppFolder, "settings.json"), "{ \"Api\": { \"Port\": ");

        var manager = new SettingsManager(NullLogger<SettingsManager>.Instance);
        // Starting from a non-default port shows that a failed load replaces the current settings
        // with defaults.
        manager.Apply(new AppSettings { Api = { Port = 1234 } });
        await manager.LoadAsync();

        Assert.Equal(new AppSettings().Api.Port, manager.Settings.Api.Port);
    }
}
