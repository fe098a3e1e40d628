/*
 * Keeps one AppSettings instance in memory, read from and written to settings.json in a fixed
 * subfolder of the user's application-data folder. LoadAsync falls back to defaults when the file
 * is missing or unreadable. Apply swaps the instance and raises SettingsChanged without saving, so
 * SaveAsync must follow to persist the change.
 */
using System.Text.Json;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.Extensions.Logging;

namespace CueTimer.Services.Settings;

/// <summary>
/// Keeps <see cref="AppSettings"/> as indented JSON in settings.json, in the same
/// application-data folder as the licence cache.
/// </summary>
public sealed class SettingsManager : ISettingsManager
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;
    private readonly ILogger<SettingsManager> _logger;

    public AppSettings Settings { get; private set; } = new();

    public event EventHandler? SettingsChanged;

    public SettingsManager(ILogger<SettingsManager> logger)
    {
        _logger = logger;
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The path is fixed at construction, so environment changes after that point do not move
        // it.
        _path = Path.Combine(dir, "NextCue", "settings.json");
    }

    public async Task LoadAsync()
    {
        if (!File.Exists(_path))
        {
            Settings = new AppSettings();
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_path);
            Settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOpts) ?? new AppSettings();
            _logger.LogInformation("Settings loaded from {Path}", _path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read settings from {Path}; using defaults", _path);
            Settings = new AppSettings();
        }
    }

    public async Task SaveAsync()
    {
        // The folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(Settings, JsonOpts));
    }

    public void Apply(AppSettings settings)
    {
        Settings = settings;
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
