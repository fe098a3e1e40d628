/*
 * Builds every service in the constructor; StartAsync then loads settings, licence and rundown
 * before it wires the events and starts the listeners, so the first cue is already in the engine
 * when commands can arrive. Rundown moves reach the engine through CurrentCueChanged, and the
 * engine's cue end can step the rundown. Engine snapshots are pushed to the REST API and the NDI
 * output, while a 200 ms loop pushes status to companion clients. REST and companion commands
 * share one dispatcher, HandleAsync. DisposeAsync cancels the loop before it stops and disposes
 * the services.
 */
using System.Globalization;
using CueTimer.Core.Engine;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using CueTimer.Services.Api;
using CueTimer.Services.Companion;
using CueTimer.Services.CueState;
using CueTimer.Services.Licensing;
using CueTimer.Services.Ndi;
using CueTimer.Services.Rundown;
using CueTimer.Services.Settings;
using Microsoft.Extensions.Logging;

namespace CueTimer.App;

/// <summary>
/// Creates the services and joins them: the rundown feeds the timer engine its cues, the engine's
/// snapshots reach the REST API, the NDI output and the companion clients, and the commands of
/// the REST API and the companion server drive the engine, the rundown and the NDI output.
/// </summary>
public sealed class CueTimerApp : IAsyncDisposable
{
    private readonly ILogger<CueTimerApp> _logger;
    /// <summary>
    /// Cancelled by DisposeAsync to end the companion status loop.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Starts as a completed task so DisposeAsync can await it even when StartAsync never ran.
    /// </summary>
    private Task _broadcasts = Task.CompletedTask;

    public SettingsManager Settings { get; }
    public LicenseService License { get; }
    public RundownManager Rundown { get; }
    public TimerEngine Engine { get; } = new();
    public INdiOutputService Ndi { get; }
    public HttpApiService Api { get; }
    public CompanionTcpService Companion { get; }
    public CueStateHttpServer CueState { get; }

    public CueTimerApp(ILoggerFactory loggers)
    {
        _logger = loggers.CreateLogger<CueTimerApp>();
        Settings = new SettingsManager(loggers.CreateLogger<SettingsManager>());
        License = new LicenseService(Settings, loggers.CreateLogger<LicenseService>());
        Rundown = new RundownManager(loggers.CreateLogger<RundownManager>());

        // The NDI runtime is probed once. When it is absent, the real service is disposed and a
        // mock takes its place, so Ndi is always set.
        var realNdi = new RealNdiOutputService(loggers.CreateLogger<RealNdiOutputService>(), new NdiRenderer());
        if (realNdi.IsAvailable)
        {
            Ndi = realNdi;
        }
        else
        {
            realNdi.Dispose();
            _logger.LogInformation("NDI runtime not available: using the mock NDI output");
            Ndi = new MockNdiOutputService(loggers.CreateLogger<MockNdiOutputService>());
        }

        Api = new HttpApiService(loggers.CreateLogger<HttpApiService>());
        Companion = new CompanionTcpService(loggers.CreateLogger<CompanionTcpService>());
        // The cue-state server reads the engine and settings itself, unlike the API and NDI
        // output, which only get the snapshots that StartAsync pushes to them.
        CueState = new CueStateHttpServer(Engine, Settings, loggers.CreateLogger<CueStateHttpServer>());
    }

    /// <summary>Loads the settings, licence and rundown, then starts the outputs and servers.</summary>
    public async Task StartAsync(string? rundownPath)
    {
        await Settings.LoadAsync();
        var settings = Settings.Settings;

        await License.LoadAsync();
        // Revalidates only when a cached licence exists and is at least as old as the interval:
        // with an interval of 7, a check 7 days ago triggers it and one 6 days ago does not.
        if (License.CurrentLicense is { } cached && cached.DaysSinceCheck >= settings.License.RevalidationIntervalDays)
            await License.RevalidateAsync();
        _logger.LogInformation("License status: {Status}", License.Status);

        // A path given on the command line wins; otherwise the last used rundown is loaded, and an
        // empty stored path counts as none.
        rundownPath ??= string.IsNullOrEmpty(settings.LastRundownPath) ? null : settings.LastRundownPath;
        if (rundownPath is not null)
        {
            // A rundown that fails to load is logged and the app carries on with the empty
            // rundown, where LoadCurrentCue finds no cue and loads nothing.
            try { await Rundown.LoadAsync(rundownPath); }
            catch (Exception ex) { _logger.LogError(ex, "Could not load the rundown {Path}", rundownPath); }
        }

        // LoadAsync raised CurrentCueChanged before this handler existed, so the first cue is
        // loaded by hand here.
        LoadCurrentCue();
        Rundown.CurrentCueChanged += (_, _) => LoadCurrentCue();
        // GoNext raises CurrentCueChanged synchronously and the handler above loads the next cue,
        // so Start runs on the new cue. On the last cue GoNext returns false and the engine is
        // left as it is.
        Engine.CueReachedZero += (_, cue) => { if (cue.AutoNext && Rundown.GoNext()) Engine.Start(); };

        if (settings.Ndi.Enabled && settings.Ndi.AutoStart)
            await Ndi.StartAsync(settings.Ndi, settings.Output);

        // The first REST parameter value, or an empty string, becomes the value. The returned task
        // is discarded, so HandleAsync does its own error handling.
        Api.CommandReceived += (_, command) => _ = HandleAsync(command.Action, command.Parameters.Values.FirstOrDefault() ?? "");
        Companion.CommandReceived += (_, command) => _ = HandleAsync(command.Action, command.Parameter);
        if (settings.Api.Enabled) await Api.StartAsync(settings.Api.Port);
        if (settings.Companion.Enabled) await Companion.StartAsync(settings.Companion.Port);
        // The cue-state server has no enabled check here and is always started.
        await CueState.StartAsync(settings.CueState.Port, settings.CueState.AllowLan);

        Engine.SnapshotUpdated += (_, snapshot) =>
        {
            Api.UpdateSnapshot(snapshot);
            Ndi.UpdateSnapshot(snapshot);
        };
        // Kept so DisposeAsync can await the end of the loop.
        _broadcasts = BroadcastStatusAsync(_stopping.Token);
    }

    private void LoadCurrentCue()
    {
        // The engine gets a cue only when one exists at the current index, together with the cue
        // count and the next cue's name, which is null on the last cue.
        if (Rundown.CurrentCue is { } cue)
            Engine.LoadCue(cue, Rundown.CurrentIndex, Rundown.Rundown.Cues.Count, Rundown.NextCue?.Name);
    }

    /// <summary>The engine publishes at 50 Hz; companion clients get its status five times a second.</summary>
    private async Task BroadcastStatusAsync(CancellationToken ct)
    {
        // 200 ms gives the five updates a second. Cancelling ct makes WaitForNextTickAsync throw
        // OperationCanceledException, which is swallowed so the task completes normally.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await Companion.BroadcastStatusAsync(Engine.CurrentSnapshot, Settings.Settings.Output, false, Ndi.IsRunning);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Carries out a REST API or companion command; value is its one parameter.</summary>
    private async Task HandleAsync(string action, string value)
    {
        try
        {
            switch (action)
            {
                // Must come before the plain "start" case so that a paused timer resumes instead
                // of restarting.
                case "start" when Engine.Status == TimerStatus.Paused: Engine.Resume(); break;
                case "start": Engine.Start(); break;
                case "pause": Engine.Pause(); break;
                case "resume": Engine.Resume(); break;
                case "stop": Engine.Stop(); break;
                case "reset": Engine.Reset(); break;
                case "next": Rundown.GoNext(); break;
                case "previous": Rundown.GoPrevious(); break;
                // An empty or malformed value throws FormatException and an out-of-range one
                // OverflowException; both are caught below and the time stays unchanged.
                case "set-time": Engine.SetTime(TimeSpan.Parse(value, CultureInfo.InvariantCulture)); break;
                // An empty message clears the overlay rather than showing a blank one.
                case "set-message" when value.Length == 0: Engine.ClearOverlayMessage(); break;
                case "set-message": Engine.SetOverlayMessage(value); break;
                case "load-cue":
                    var cues = Rundown.Rundown.Cues;
                    // NumberStyles.None accepts only digits, so "2" selects index 2, while "-1" or
                    // "intro" are looked up as cue ids; FindIndex returns -1 for an unknown id.
                    var index = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var i)
                        ? i
                        : cues.FindIndex(c => c.Id == value);
                    // An unknown id (-1) or an index past the end becomes ArgumentException, which
                    // the catch below logs, so GoTo only receives valid indexes.
                    if (index >= cues.Count || index < 0) throw new ArgumentException($"There is no cue '{value}'.");
                    Rundown.GoTo(index);
                    break;
                case "ndi-start": await Ndi.StartAsync(Settings.Settings.Ndi, Settings.Settings.Output); break;
                case "ndi-stop": await Ndi.StopAsync(); break;
                case "output-fullscreen":
                    _logger.LogInformation("output-fullscreen ({Value}) needs the desktop output window, which is not part of this program", value);
                    break;
                default: _logger.LogWarning("Unknown command '{Action}' ignored", action); break;
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            _logger.LogWarning("Command '{Action}' with '{Value}' ignored: {Message}", action, value, ex.Message);
        }
    }

    /// <summary>Stops the servers and the NDI output, then disposes everything.</summary>
    public async ValueTask DisposeAsync()
    {
        // The status loop is cancelled and awaited first so it stops calling Companion before
        // Companion is stopped and disposed.
        _stopping.Cancel();
        await _broadcasts;
        // Every server and the NDI output are stopped before any of them is disposed; _stopping
        // goes last because the loop held its token.
        await Api.StopAsync();
        await Companion.StopAsync();
        await CueState.StopAsync();
        await Ndi.StopAsync();
        Api.Dispose();
        Companion.Dispose();
        CueState.Dispose();
        Ndi.Dispose();
        Engine.Dispose();
        License.Dispose();
        _stopping.Dispose();
    }
}
