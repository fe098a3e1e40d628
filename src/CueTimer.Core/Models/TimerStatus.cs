namespace CueTimer.Core.Models;

/// <summary>
/// Global timer status across all modes.
/// </summary>
public enum TimerStatus
{
    Idle,
    Running,
    Paused,
    /// <summary>
    /// Stopped keeps the elapsed time; only Reset or LoadCue clears it.
    /// </summary>
    Stopped,
    /// <summary>
    /// Reached only by a countdown that hits zero without overrun allowed.
    /// </summary>
    Finished
}
