using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// Service for rendering the timer display to NDI, SRT, TCP, or local file output.
/// </summary>
public interface INdiOutputService : IDisposable
{
    bool IsRunning { get; }
    /// <summary>
    /// False when the required output backend cannot be used on this machine.
    /// </summary>
    bool IsAvailable { get; }
    string StatusMessage { get; }

    /// <summary>
    /// Carries text for display; ErrorOccurred reports failures separately.
    /// </summary>
    event EventHandler<string>? StatusChanged;
    event EventHandler<string>? ErrorOccurred;

    /// <summary>Start the video output with the given settings.</summary>
    Task<bool> StartAsync(NdiSettings settings, OutputSettings outputSettings);

    /// <summary>Stop the video output.</summary>
    Task StopAsync();

    /// <summary>Update the rendered content with the latest timer snapshot.</summary>
    void UpdateSnapshot(TimerSnapshot snapshot);

    /// <summary>Update visual output settings.</summary>
    void UpdateOutputSettings(OutputSettings outputSettings);

    /// <summary>Enumerate available NDI sources on the network (returns empty for FFmpeg outputs).</summary>
    IReadOnlyList<string> GetAvailableSources();
}
