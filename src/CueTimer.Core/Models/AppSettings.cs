/*
 * Holds the application's settings as one tree of plain objects with default values: AppSettings
 * groups the flags, paths and lists, and each nested section object covers one output or control
 * channel. Every section property is initialised with new(), so a freshly constructed AppSettings
 * already has all sections populated with their defaults. The classes hold data only; no member
 * validates values or links sections to each other.
 */
namespace CueTimer.Core.Models;

public class AppSettings
{
    public bool AutoStartOutput { get; set; }
    public bool LockModeEnabled { get; set; }
    public int OutputMonitorIndex { get; set; } = 1;
    public NdiSettings Ndi { get; set; } = new();
    public HttpApiSettings Api { get; set; } = new();
    public OscSettings Osc { get; set; } = new();
    public CompanionSettings Companion { get; set; } = new();
    public CueStateSettings CueState { get; set; } = new();
    public OutputSettings Output { get; set; } = new();
    public LicenseSettings License { get; set; } = new();
    public string LastRundownPath { get; set; } = string.Empty;
    public bool AutoSaveRundown { get; set; } = true;

    public List<LayoutPreset> LayoutPresets { get; set; } = new();
    /// <summary>
    /// LayoutPresets starts empty, so on a fresh instance this name matches no preset; it does
    /// equal the Name a new LayoutPreset gets by default.
    /// </summary>
    public string ActivePresetName { get; set; } = "Default";

    /// <summary>Saved messages list.</summary>
    public List<string> SavedMessages { get; set; } = new();

    /// <summary>Sound library.</summary>
    public List<SoundEntry> Sounds { get; set; } = new();

    /// <summary>Default end sound path (empty = none).</summary>
    public string DefaultEndSound { get; set; } = "";

    public WindowPosition MainWindowPosition { get; set; } = new();
}

public class NdiSettings
{
    /// <summary>
    /// Both flags default to false, so NDI output is off unless enabled.
    /// </summary>
    public bool Enabled { get; set; }
    public bool AutoStart { get; set; }
    public string SourceName { get; set; } = "NextCue";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int FrameRate { get; set; } = 30;
    public bool TransparentBackground { get; set; }
    /// <summary>
    /// Starts empty; no element has a visibility entry until one is set.
    /// </summary>
    public Dictionary<string, bool> ElementVisible { get; set; } = new();
}

public class HttpApiSettings
{
    public bool Enabled { get; set; } = true;
    public int Port { get; set; } = 8080;
}

public class OscSettings
{
    public bool Enabled { get; set; }
    public int ReceivePort { get; set; } = 9000;
    public int SendPort { get; set; } = 9001;
    public string SendHost { get; set; } = "127.0.0.1";
}

public class LayoutPreset
{
    public string Name { get; set; } = "Default";
    /// <summary>
    /// Each preset owns its own OutputSettings; OutputSettings.Clone can give a preset a copy whose
    /// element map is not shared.
    /// </summary>
    public OutputSettings Output { get; set; } = new();
}

public class CompanionSettings
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 3000;
}

public class CueStateSettings
{
    public bool AllowLan { get; set; }
    public int Port { get; set; } = 7070;
    public HtmlOutputSettings Html { get; set; } = new();
}

public class HtmlOutputSettings
{
    public string BackgroundMode { get; set; } = "transparent"; // transparent | color
    public string BackgroundColor { get; set; } = "#000000";

    public bool LabelEnabled { get; set; } = true;
    public string LabelFont { get; set; } = "Segoe UI";
    public double LabelSize { get; set; } = 4.0;
    public string LabelColor { get; set; } = "#D8D8D8";
    public string LabelStyle { get; set; } = "Normal";

    public string TimerFont { get; set; } = "Segoe UI";
    public double TimerSize { get; set; } = 22.0;
    public string TimerStyle { get; set; } = "Bold";
    public string TimerColor { get; set; } = "#FFFFFF";
    public string TimerPausedColor { get; set; } = "#FFA500";
    public string TimerOverrunColor { get; set; } = "#FF4040";
    public string TimerStaleColor { get; set; } = "#707080";

    public bool StatusEnabled { get; set; } = true;
    public string StatusFont { get; set; } = "Segoe UI";
    public double StatusSize { get; set; } = 3.0;
    public string StatusColor { get; set; } = "#FFFFFF";
    public string StatusStyle { get; set; } = "Normal";
}

public class LicenseSettings
{
    public string ServerUrl { get; set; } = "https://licensing.example/functions/licenseValidatePublic";
    /// <summary>
    /// Counted in whole days, default one week (7).
    /// </summary>
    public int RevalidationIntervalDays { get; set; } = 7;
}

public class SoundEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsBundled { get; set; }
}

public class WindowPosition
{
    public double Left { get; set; } = 100;
    public double Top { get; set; } = 100;
    public double Width { get; set; } = 1400;
    public double Height { get; set; } = 800;
    /// <summary>
    /// Defaults place a 1400 by 800 window 100 units from the left and top edges, not maximized.
    /// </summary>
    public bool IsMaximized { get; set; }
}
