/*
 * Describes how the timer output is drawn: OutputSettings holds global fonts, colours and
 * progress-bar styling, plus a map from element name to OutputElementConfig giving each on-screen
 * element's placement, size and look. DefaultElements builds the starting map, GetElement reads
 * one entry with a fallback, and Clone produces an independent copy so a preset or edit can change
 * elements without touching the source.
 */
namespace CueTimer.Core.Models;

public class OutputElementConfig
{
    public bool IsEnabled { get; set; }
    public string Location { get; set; } = "Middle"; // Top, Middle, Bottom, Top right, Bottom left, etc.
    /// <summary>
    /// Finetune values are signed offsets; the default Message element uses -140 vertically.
    /// </summary>
    public int VerticalFinetune { get; set; }
    public int HorizontalFinetune { get; set; }
    public int Size { get; set; } = 15;
    public int Colon { get; set; }
    public string Font { get; set; } = "Segoe UI";
    public string Decoration { get; set; } = "Normal";
    public string ColorHex { get; set; } = ""; // empty = inherit
    public int SizeW { get; set; }
    public int BorderSize { get; set; }
    public string BorderColor { get; set; } = "#FFFFFF";
    public string LogoPath { get; set; } = "";
}

public class OutputSettings
{
    public string FontFamily { get; set; } = "Segoe UI";
    /// <summary>
    /// Font sizes are plain doubles with no unit or range check in this class.
    /// </summary>
    public double TimerFontSize { get; set; } = 180;
    public double TitleFontSize { get; set; } = 48;
    public double SubtitleFontSize { get; set; } = 32;
    public string BackgroundColor { get; set; } = "#000000";
    public string NormalColor { get; set; } = "#FFFFFF";
    public string WarningColor { get; set; } = "#FFA500";
    public string CriticalColor { get; set; } = "#FF2222";
    public string OverrunColor { get; set; } = "#FF0000";
    public string TitleColor { get; set; } = "#CCCCCC";
    public string SubtitleColor { get; set; } = "#999999";
    public string PausedColor { get; set; } = "#888888";

    public bool ShowCueTitle { get; set; } = true;
    public bool ShowSubtitle { get; set; } = true;
    public bool ShowMilliseconds { get; set; }
    public bool ShowSeconds { get; set; } = true;
    public bool ShowStatusLabel { get; set; } = true;
    public double SafeAreaPercent { get; set; } = 5;
    public double OverlayFontSize { get; set; } = 32;
    public string OverlayPosition { get; set; } = "Bottom";
    public bool ShowNextCue { get; set; }
    public bool ShowProgressBar { get; set; } = true;
    public bool ProgressBarAtTop { get; set; }

    public string ProgressBarBackgroundColor { get; set; } = "#222222";
    public double ProgressBarHeight { get; set; } = 10;
    public string ProgressBarFillMode { get; set; } = "Empty";
    public string ProgressBarDirection { get; set; } = "LeftToRight";
    public double ProgressBarCornerRadius { get; set; }
    public string ProgressBarNormalColor { get; set; } = "#22C55E";
    public string ProgressBarWarningColor { get; set; } = "#FFA500";
    public string ProgressBarCriticalColor { get; set; } = "#FF2222";
    public string ProgressBarOverrunColor { get; set; } = "#FF0000";
    public string ProgressBarPausedColor { get; set; } = "#888888";

    /// <summary>
    /// Element configuration keyed by element name.
    /// Keys: TimerList, Message, Countdown, Name, Clock, Date, ProgressBar,
    ///       Border, BackgroundImage, Logo, SlideText, SlideProgressBar
    /// </summary>
    public Dictionary<string, OutputElementConfig> Elements { get; set; } = DefaultElements();

    /// <summary>
    /// Builds a new dictionary on every call, so each OutputSettings gets its own element objects
    /// rather than sharing one static set. Twelve keys are created; Countdown, Message, Clock, Date
    /// and ProgressBar start enabled, the rest disabled. Entries that leave Location unset, such as
    /// Border and BackgroundImage, keep the class default "Middle".
    /// </summary>
    public static Dictionary<string, OutputElementConfig> DefaultElements() => new()
    {
        ["TimerList"]    = new OutputElementConfig { IsEnabled = false, Location = "Top", Size = 15 },
        ["Message"]      = new OutputElementConfig { IsEnabled = true, Location = "Bottom", Size = 65, VerticalFinetune = -140, ColorHex = "#999999" },
        ["Countdown"]    = new OutputElementConfig { IsEnabled = true, Location = "Middle", Size = 490, Decoration = "Normal" },
        ["Name"]         = new OutputElementConfig { IsEnabled = false, Location = "High", Size = 48, ColorHex = "#CCCCCC" },
        ["Clock"]        = new OutputElementConfig { IsEnabled = true, Location = "Top right", Size = 80, ColorHex = "#FFFFFF" },
        ["Date"]         = new OutputElementConfig { IsEnabled = true, Location = "Bottom right", Size = 70, ColorHex = "#CCCCCC" },
        ["ProgressBar"]  = new OutputElementConfig { IsEnabled = true, Location = "Bottom", Size = 45, SizeW = 1920, BorderColor = "#FFFFFF" },
        ["Border"]       = new OutputElementConfig { IsEnabled = false, Size = 5 },
        ["BackgroundImage"] = new OutputElementConfig { IsEnabled = false },
        ["Logo"]         = new OutputElementConfig { IsEnabled = false, Location = "Top right", Size = 20 },
        ["SlideText"]    = new OutputElementConfig { IsEnabled = false, Location = "Top", Size = 15 },
        ["SlideProgressBar"] = new OutputElementConfig { IsEnabled = false, Location = "Bottom", Size = 8 },
    };

    /// <summary>
    /// A missing key yields a fresh default config (disabled, "Middle", size 15) that is not added
    /// to Elements, so changes made to it are lost; an edit that must persist has to be written
    /// into Elements directly.
    /// </summary>
    public OutputElementConfig GetElement(string key) =>
        Elements.TryGetValue(key, out var el) ? el : new OutputElementConfig();

    public OutputSettings Clone()
    {
        // MemberwiseClone copies every property by value; strings are immutable, so sharing them
        // is harmless, but Elements would still point at the original dictionary.
        var clone = (OutputSettings)MemberwiseClone();
        // Rebuilds the map with new OutputElementConfig objects so edits to the clone's elements
        // leave the original untouched. Each of the thirteen element properties is copied by hand,
        // so a property added to OutputElementConfig must also be added here or the clone will
        // carry its default instead.
        clone.Elements = Elements.ToDictionary(kv => kv.Key, kv => new OutputElementConfig
        {
            IsEnabled = kv.Value.IsEnabled,
            Location = kv.Value.Location,
            VerticalFinetune = kv.Value.VerticalFinetune,
            HorizontalFinetune = kv.Value.HorizontalFinetune,
            Size = kv.Value.Size,
            Colon = kv.Value.Colon,
            Font = kv.Value.Font,
            Decoration = kv.Value.Decoration,
            ColorHex = kv.Value.ColorHex,
            SizeW = kv.Value.SizeW,
            BorderSize = kv.Value.BorderSize,
            BorderColor = kv.Value.BorderColor,
            LogoPath = kv.Value.LogoPath
        });
        return clone;
    }
}
