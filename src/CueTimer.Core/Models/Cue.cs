using System.Text.Json.Serialization;

namespace CueTimer.Core.Models;

public class Cue
{
    /// <summary>
    /// A new GUID is generated for each instance.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Untitled Cue";
    public string Notes { get; set; } = string.Empty;
    public CueMode Mode { get; set; } = CueMode.Countdown;

    /// <summary>
    /// Defaults nest as 5 min total, warning at 1 min, critical at 30 s, so critical falls inside
    /// warning.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan WarningThreshold { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan CriticalThreshold { get; set; } = TimeSpan.FromSeconds(30);

    public bool AutoNext { get; set; }
    public bool AllowOverrun { get; set; } = true;
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>Plays a sound when the cue completes. When false, no sound plays.</summary>
    public bool PlayEndSound { get; set; } = true;

    /// <summary>Blink the timer text when the cue ends.</summary>
    public bool BlinkOnEnd { get; set; }

    /// <summary>Invert colors when the cue ends.</summary>
    public bool InvertOnEnd { get; set; }

    /// <summary>
    /// Selection is UI state only and is left out of saved JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected { get; set; }

    /// <summary>
    /// Copy gets a fresh Id and a " (copy)" name suffix so it never clashes with its source;
    /// IsSelected is not carried over.
    /// </summary>
    public Cue Clone()
    {
        return new Cue
        {
            Id = Guid.NewGuid().ToString(),
            Name = Name + " (copy)",
            Notes = Notes,
            Mode = Mode,
            Duration = Duration,
            WarningThreshold = WarningThreshold,
            CriticalThreshold = CriticalThreshold,
            AutoNext = AutoNext,
            AllowOverrun = AllowOverrun,
            Subtitle = Subtitle,
            PlayEndSound = PlayEndSound,
            BlinkOnEnd = BlinkOnEnd,
            InvertOnEnd = InvertOnEnd
        };
    }
}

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
