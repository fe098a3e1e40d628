/*
 * Immutable, init-only picture of the timer state at one moment, with display time, cue names,
 * position, progress and visual flags, timestamped in UTC on creation.
 */
namespace CueTimer.Core.Models;

public sealed class TimerSnapshot
{
    /// <summary>
    /// Returns a new instance on every read, so each Empty carries its own Timestamp; fields not
    /// set here take their defaults.
    /// </summary>
    public static TimerSnapshot Empty => new()
    {
        Status = TimerStatus.Idle,
        StateColor = CueStateColor.Normal,
        Mode = CueMode.Countdown,
        DisplayTime = TimeSpan.Zero
    };

    public TimerStatus Status { get; init; }
    public CueStateColor StateColor { get; init; }
    public CueMode Mode { get; init; }
    public TimeSpan DisplayTime { get; init; }
    public TimeSpan Elapsed { get; init; }
    public string CueName { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string OverlayMessage { get; init; } = string.Empty;
    public int CurrentCueIndex { get; init; }
    public int TotalCues { get; init; }
    /// <summary>
    /// Unlike the other strings this has no initialiser, so it is null unless set.
    /// </summary>
    public string NextCueName { get; init; }
    public TimeSpan TotalRemaining { get; init; }
    public bool IsOverrun { get; init; }
    public double Progress { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    /// <summary>When true, timer text should be hidden (blink effect).</summary>
    public bool BlinkTextHidden { get; init; }
    /// <summary>When true, colors should be inverted.</summary>
    public bool InvertColors { get; init; }
}
