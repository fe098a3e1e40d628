using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// High-precision timer engine. Publishes snapshots at ~50Hz using Stopwatch for accuracy.
/// </summary>
public interface ITimerEngine : IDisposable
{
    TimerSnapshot CurrentSnapshot { get; }
    TimerStatus Status { get; }

    /// <summary>
    /// Raised about fifty times a second from a timer thread; handlers must marshal to the UI
    /// themselves.
    /// </summary>
    event EventHandler<TimerSnapshot>? SnapshotUpdated;
    event EventHandler<Cue>? CueFinished;
    /// <summary>
    /// Handlers are invoked on a thread-pool thread, not the caller's.
    /// </summary>
    event EventHandler<Cue>? CueReachedZero;   // fired exactly once when Countdown hits zero
    event EventHandler<CueStateColor>? StateColorChanged;

    /// <summary>Load a cue into the engine and reset all state. Does not start the timer.</summary>
    void LoadCue(Cue cue, int cueIndex, int totalCues, string? nextCueName);

    void Start();
    void Pause();
    void Resume();
    void Stop();
    void Reset();
    /// <summary>
    /// Sets the displayed time: remaining time for Countdown, elapsed time for the other modes.
    /// </summary>
    void SetTime(TimeSpan time);
    void SetOverlayMessage(string message);
    void ClearOverlayMessage();
}
