/*
 * Holds application settings, loads and saves them, and signals changes.
 */
using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

public interface ISettingsManager
{
    AppSettings Settings { get; }
    event EventHandler? SettingsChanged;

    Task LoadAsync();
    Task SaveAsync();
    void Apply(AppSettings settings);
}
