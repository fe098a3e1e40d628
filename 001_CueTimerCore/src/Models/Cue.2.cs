namespace CueTimer.Core.Models;

/// <summary>
/// Timer mode within a cue.
/// </summary>
public enum CueMode
{
    Countdown,
    CountUp,
    /// <summary>
    /// Shows the local clock; cue duration and thresholds do not apply.
    /// </summary>
    TimeOfDay,
    Stopwatch
}

/// <summary>
/// Visual state driven by remaining time.
/// </summary>
public enum CueStateColor
{
    Normal,
    Warning,
    Critical,
    /// <summary>
    /// Used whenever a countdown has passed zero, before thresholds are checked.
    /// </summary>
    Overrun
}
