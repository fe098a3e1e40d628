/*
 * Runs the whole app in-process against the example rundown, with settings written beforehand so
 * each server listens on a free loopback port. The tests drive the app over REST, the companion
 * TCP socket and the cue-state HTTP feed. Because commands are handled asynchronously, they poll
 * the REST status or the app until the expected state shows.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CueTimer.App;
using CueTimer.Core.Models;
using CueTimer.Services.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace CueTimer.Tests;

/// <summary>
/// The start as it joins the parts, in-process, with the example rundown and free loopback ports
/// written to settings.json under a temporary XDG_CONFIG_HOME.
/// </summary>
public class CueTimerAppTests : IAsyncLifetime
{
    /// <summary>
    /// Declared first because field initializers run in order: the temporary config home is in
    /// place before _app's SettingsManager fixes its settings path.
    /// </summary>
    private readonly TempConfigHome _home = new();
    private readonly HttpClient _http = new();
    private readonly AppSettings _settings = new()
    {
        Api = { Port = Loopback.FreePort() },
        Companion = { Enabled = true, Port = Loopback.FreePort() },
        CueState = { Port = Loopback.FreePort(), Html = { BackgroundMode = "color", BackgroundColor = "#102030" } }
    };
    /// <summary>
    /// Built before InitializeAsync writes the settings, which works because the settings are only
    /// read in StartAsync.
    /// </summary>
    private readonly CueTimerApp _app = new(NullLoggerFactory.Instance);

    public async Task InitializeAsync()
    {
        var settings = new SettingsManager(NullLogger<SettingsManager>.Instance);
        settings.Apply(_settings);
        await settings.SaveAsync();
        // rundown.json comes from the test output folder; passing it overrides LastRundownPath.
        await _app.StartAsync(Path.Combine(AppContext.BaseDirectory, "rundown.json"));
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        _http.Dispose();
        _home.Dispose();
    }

    private string Api(string path) => $"http://127.0.0.1:{_settings.Api.Port}/api/{path}";

    private async Task Post(string path, string body = "")
        => (await _http.PostAsync(Api(path), new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    /// <summary>
    /// Re-reads /api/status until the condition holds and returns the matching document.
    /// </summary>
    private Task<JsonElement> StatusUntil(Func<JsonElement, bool> condition)
        => Poll.Until(async () => JsonDocument.Parse(await _http.GetStringAsync(Api("status"))).RootElement, condition);

    [Fact]
    public async Task Rest_commands_drive_the_engine_and_the_rundown()
    {
        await Post("start");
        await StatusUntil(s => s.GetProperty("status").GetString() == "Running" && s.GetProperty("cueName").GetString() == "Walk-in");

        await Post("set-message", """{"message":"Wrap up"}""");
        await StatusUntil(s => s.GetProperty("message").GetString() == "Wrap up");

        await Post("next");
        var next = await StatusUntil(s => s.GetProperty("cueName").GetString() == "Keynote");
        // Twenty minutes, that is 1200 seconds.
        Assert.Equal("00:20:00.00", next.GetProperty("displayTime").GetString());
        Assert.Equal(1200, next.GetProperty("displayTimeSeconds").GetDouble());

        // With no body there is no parameter, the empty value fails to parse and the command is
        // ignored, so after a short wait the time is still 1200.
        await Post("set-time");
        await Task.Delay(100);
        Assert.Equal(1200, (await StatusUntil(_ => true)).GetProperty("displayTimeSeconds").GetDouble());
        await Post("set-time", """{"time":"00:04:00"}""");
        await StatusUntil(s => s.GetProperty("displayTimeSeconds").GetDouble() == 240);

        // Loads a cue first by its id, then by its numeric index.
        await Post("load-cue", """{"id":"questions"}""");
        await StatusUntil(s => s.GetProperty("cueName").GetString() == "Questions");
        await Post("load-cue", """{"index":0}""");
        await StatusUntil(s => s.GetProperty("cueName").GetString() == "Walk-in");
    }

    [Fact]
    public async Task An_auto_next_cue_that_reaches_zero_starts_the_next_cue()
    {
        await Post("start");
        await StatusUntil(s => s.GetProperty("status").GetString() == "Running");
        // A 0.3 second time reaches zero quickly; the test expects the first cue to auto-advance,
        // so the engine loads and starts Keynote.
        await Post("set-time", """{"time":"00:00:00.3"}""");

        await StatusUntil(s => s.GetProperty("cueName").GetString() == "Keynote" && s.GetProperty("status").GetString() == "Running");
    }

    [Fact]
    public async Task A_companion_client_starts_and_pauses_and_receives_the_status()
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", _settings.Companion.Port);
        var stream = client.GetStream();
        // Companion commands end with '$'; the delay lets start be handled before pause arrives.
        await stream.WriteAsync("start$"u8.ToArray());
        await Task.Delay(100);
        await stream.WriteAsync("pause$"u8.ToArray());

        var received = new StringBuilder();
        var buffer = new byte[8192];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        JsonElement status;
        do
        {
            // Reads until a whole '$'-terminated status is buffered, parses the JSON before the
            // '$', drops it, and repeats until a status reports Pause; the timeout cancels a read
            // that hangs.
            while (received.ToString().IndexOf('$') < 0)
                received.Append(Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer, timeout.Token)));
            var text = received.ToString();
            status = JsonDocument.Parse(text[..text.IndexOf('$')]).RootElement;
            received.Remove(0, text.IndexOf('$') + 1);
        } while (!status.GetProperty("Pause").GetBoolean());

        Assert.Equal("Walk-in", status.GetProperty("name").GetString());
        Assert.Equal(TimerStatus.Paused, _app.Engine.Status);
    }

    [Fact]
    public async Task The_cue_state_feed_shows_the_running_cue_and_the_overlay_uses_the_background_colour()
    {
        var cueState = $"http://127.0.0.1:{_settings.CueState.Port}/";
        await Post("start");

        var cue = await Poll.Until(async () => JsonDocument.Parse(await _http.GetStringAsync(cueState + "cue")).RootElement,
            c => c.GetProperty("state").GetString() == "running");
        Assert.Equal("Walk-in", cue.GetProperty("label").GetString());

        var overlay = await _http.GetStringAsync(cueState + "overlay");
        // The background colour from the settings appears in the overlay's CSS.
        Assert.Contains("background: #102030;", overlay);
    }

    [Fact]
    public async Task The_api_starts_and_stops_the_ndi_output()
    {
        await Post("output/ndi/start");
        // Passes with either the real NDI output or the mock.
        await Poll.Until(() => Task.FromResult(_app.Ndi.IsRunning), running => running);

        await Post("output/ndi/stop");
        await Poll.Until(() => Task.FromResult(_app.Ndi.IsRunning), running => !running);
    }
}
