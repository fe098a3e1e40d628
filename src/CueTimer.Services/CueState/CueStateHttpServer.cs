/*
 * Serves the timer state over HTTP. The engine's SnapshotUpdated event stores the latest snapshot
 * and its arrival time under a lock, and each GET /cue turns that pair into a JSON payload. The
 * overlay routes return the HTML template with its style tokens filled from the current settings
 * on each request. The page's embedded script polls /cue and renders the label, the clock and a
 * state class. StartAsync builds and binds the web host, StopAsync shuts it down and disposes it,
 * and Dispose unsubscribes from the engine and then stops the server.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CueTimer.Services.CueState;

/// <summary>
/// Hosts a tiny HTTP server that mirrors the timer state for read-only consumption by
/// resolume / vMix / Companion via plugins or browser-source integration.
///
/// Endpoints:
///   GET /cue  → JSON snapshot of the current timer state.
///   GET /     → overlay HTML page to use as a Browser Source in vMix / OBS / Resolume.
///
/// Snapshot fields: state/label/clock/elapsedMs/remainingMs/endsAt/updatedAt, which is
/// what the overlay HTML consumes.
/// </summary>
public sealed class CueStateHttpServer : ICueStateHttpServer, IDisposable
{
    /// <summary>
    /// Source of the SnapshotUpdated events; the handler is subscribed in the constructor and
    /// unsubscribed in Dispose.
    /// </summary>
    private readonly ITimerEngine _engine;
    private readonly ISettingsManager _settings;
    private readonly ILogger<CueStateHttpServer> _logger;

    /// <summary>
    /// Non-null from the build in StartAsync until StopAsync disposes it and sets it back to null.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Guards _snapshot and _lastUpdateUtc as a pair, because the engine's event thread writes them
    /// while request threads read them.
    /// </summary>
    private readonly object _lock = new();
    private TimerSnapshot _snapshot = TimerSnapshot.Empty;
    /// <summary>
    /// Becomes updatedAt in the JSON. It starts at construction time, so if no snapshot ever
    /// arrives, the overlay shows "no signal" once this stamp is more than 5 seconds old.
    /// </summary>
    private DateTime _lastUpdateUtc = DateTime.UtcNow;

    /// <summary>
    /// Set true only after the host has bound its port, and set false at the start of StopAsync or
    /// when starting fails.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Port and AllowLan record the last attempted start, even one that failed to bind.
    /// </summary>
    public int Port { get; private set; }
    public bool AllowLan { get; private set; }

    /// <summary>
    /// Overlay HTML template. Served at <c>/</c>, <c>/overlay</c> and <c>/index.html</c> so
    /// OBS / vMix / Resolume Browser Sources can point at this one static document. It polls
    /// <c>/cue</c> at 4 Hz and is usable as a transparent-background Browser Source when
    /// <c>BackgroundMode</c> is not "color". Styling tokens such as {{LABEL_SIZE}},
    /// {{TIMER_COLOR}}, {{BG}} and {{LABEL_FONT}} are replaced from the settings.
    /// </summary>
    private const string OverlayTemplate = """
        <!DOCTYPE html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>NextCue Overlay</title>
        <style>
          html, body {
            margin: 0; padding: 0; height: 100%;
            background: {{BG}};
            overflow: hidden;
          }
          #app {
            display: flex; flex-direction: column;
            align-items: center; justify-content: center;
            width: 100vw; height: 100vh;
            text-shadow: 0 2px 12px rgba(0,0,0,.85);
            transition: opacity .25s ease;
          }
          #label {
            display: {{LABEL_DISPLAY}};
            font-family: "{{LABEL_FONT}}", system-ui, sans-serif;
            font-size: {{LABEL_SIZE}}vh;
            font-weight: {{LABEL_WEIGHT}};
            font-style: {{LABEL_STYLE}};
            color: {{LABEL_COLOR}};
            letter-spacing: .02em;
            margin-bottom: 1.5vh;
            max-width: 92vw;
            text-align: center;
            white-space: nowrap; overflow: hidden; text-overflow: ellipsis;
          }
          #time {
            font-family: "{{TIMER_FONT}}", system-ui, sans-serif;
            font-size: {{TIMER_SIZE}}vh;
            font-weight: {{TIMER_WEIGHT}};
            font-style: {{TIMER_STYLE}};
            color: {{TIMER_COLOR}};
            line-height: .95;
            font-variant-numeric: tabular-nums;
            letter-spacing: -.02em;
          }
          #time.paused  { color: {{TIMER_PAUSED}}; }
          #time.overrun { color: {{TIMER_OVERRUN}}; }
          #time.stale   { color: {{TIMER_STALE}}; }
          #status {
            display: {{STATUS_DISPLAY}};
            margin-top: 1vh;
            font-family: "{{STATUS_FONT}}", system-ui, sans-serif;
            font-size: {{STATUS_SIZE}}vh;
            font-weight: {{STATUS_WEIGHT}};
            font-style: {{STATUS_STYLE}};
            color: {{STATUS_COLOR}};
            opacity: .65;
            letter-spacing: .25em;
            text-transform: uppercase;
          }
        </style>
        </head>
        <body>
          <div id="app">
            <div id="label"></div>
            <div id="time">--:--</div>
            <div id="status"></div>
          </div>
        <script>
        (() => {
          const $ = id => document.getElementById(id);
          const labelEl  = $('label');
          const timeEl   = $('time');
          const statusEl = $('status');

          let consecutiveFails = 0;

          function fmt(ms) {
            if (ms == null) return '--:--';
            const neg = ms < 0; ms = Math.abs(ms);
            const total = Math.floor(ms / 1000);
            const h = Math.floor(total / 3600);
            const m = Math.floor((total % 3600) / 60);
            const s = total % 60;
            const p = n => String(n).padStart(2, '0');
            const core = h > 0 ? `${p(h)}:${p(m)}:${p(s)}` : `${p(m)}:${p(s)}`;
            return neg ? '-' + core : core;
          }

          function applyState(cls, status) {
            timeEl.className = cls;
            statusEl.textContent = status || '';
          }

          async function poll() {
            try {
              const res = await fetch('/cue', { cache: 'no-store' });
              if (!res.ok) throw new Error(res.status);
              const j = await res.json();
              consecutiveFails = 0;
              render(j);
            } catch (e) {
              consecutiveFails++;
              if (consecutiveFails >= 3) applyState('stale', 'offline');
            }
          }

          function render(j) {
            labelEl.textContent = j.label || '';
            const ms = (j.remainingMs != null) ? j.remainingMs : j.elapsedMs;
            timeEl.textContent = fmt(ms);

            const updated = j.updatedAt ? Date.parse(j.updatedAt) : NaN;
            const age = isFinite(updated) ? (Date.now() - updated) : Infinity;

            if (age > 5000)               applyState('stale', 'no signal');
            else if (j.state === 'paused')  applyState('paused', 'paused');
            else if (j.state === 'stopped') applyState('', 'stopped');
            else if (j.remainingMs === 0 && j.state === 'running') applyState('overrun', 'overrun');
            else applyState('', '');
          }

          setInterval(poll, 250);
          poll();
        })();
        </script>
        </body>
        </html>
        """;

    public CueStateHttpServer(
        ITimerEngine engine,
        ISettingsManager settings,
        ILogger<CueStateHttpServer> logger)
    {
        _engine = engine;
        _settings = settings;
        _logger = logger;

        // Subscribing here rather than in StartAsync keeps the snapshot current while the server
        // is stopped, so the first /cue after a start already has data.
        _engine.SnapshotUpdated += OnSnapshotUpdated;
    }

    public async Task StartAsync(int port, bool allowLan)
    {
        // Repeated starts are ignored; to change the port or LAN mode, call StopAsync first.
        if (IsRunning) return;
        // An out-of-range port is logged and the method returns without throwing, leaving
        // IsRunning false.
        if (port < 1 || port > 65535)
        {
            _logger.LogWarning("Invalid cue state port {Port}, server not started", port);
            return;
        }

        Port = port;
        AllowLan = allowLan;
        string host = allowLan ? "0.0.0.0" : "127.0.0.1";

        try
        {
            // The listening URL is passed as a --urls argument, which the web host reads through
            // its configuration.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = "NextCue.CueState",
                Args = new[] { $"--urls=http://{host}:{port}" }
            });

            // Removes the web host's default logging providers; this class's own injected logger
            // is unaffected.
            builder.Logging.ClearProviders();

            _app = builder.Build();

            // Registered before the endpoints, so every response, including 404s, gets a wildcard
            // CORS header, letting pages on other origins fetch /cue, and no-store, so no snapshot
            // is served from a cache.
            _app.Use(async (ctx, next) =>
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.Headers["Cache-Control"] = "no-store";
                await next();
            });

            // JSON snapshot, the primary feed.
            _app.MapGet("/cue", (HttpContext ctx) =>
            {
                // BuildJson returns already-serialized text, so it is written as-is and the JSON
                // content type is set by hand.
                ctx.Response.ContentType = "application/json";
                return ctx.Response.WriteAsync(BuildJson());
            });

            // Overlay HTML page, default route + canonical /overlay alias so users can
            // just drop in http://host:port/ to a Browser Source and it works.
            _app.MapGet("/", () => Results.Content(BuildOverlayHtml(), "text/html; charset=utf-8"));
            // All three overlay routes return the same page, rebuilt from the current settings on
            // each request.
            _app.MapGet("/overlay", () => Results.Content(BuildOverlayHtml(), "text/html; charset=utf-8"));
            _app.MapGet("/index.html", () => Results.Content(BuildOverlayHtml(), "text/html; charset=utf-8"));

            // StartAsync returns once kestrel is bound, and throws into the catch when it can't bind.
            await _app.StartAsync();
            // Reached only when binding succeeded; a bind failure throws into the catch below.
            IsRunning = true;

            _logger.LogInformation(
                "Cue state server listening on http://{Host}:{Port}/  (LAN={Lan})",
                host, port, allowLan);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not start cue state HTTP server on http://{Host}:{Port}/",
                host, port);
            // Failures are logged, not rethrown, so callers learn the outcome from IsRunning.
            IsRunning = false;
        }
    }

    public async Task StopAsync()
    {
        // Returns at once when not running, including after a failed start.
        if (!IsRunning) return;
        // Cleared before any await, so a second concurrent StopAsync returns early instead of
        // stopping the same host again.
        IsRunning = false;
        try
        {
            if (_app is not null)
            {
                // Gives in-flight requests up to 500 ms to finish before the host shuts down.
                await _app.StopAsync(TimeSpan.FromMilliseconds(500));
                await _app.DisposeAsync();
                // Clearing the reference lets a later StartAsync build a fresh host.
                _app = null;
            }
        }
        catch (Exception ex)
        {
            // Shutdown errors are logged at debug level and swallowed; IsRunning is already false.
            _logger.LogDebug(ex, "Cue state server stop error (ignored)");
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops the engine from writing snapshots into an object that is being
        // torn down.
        try { _engine.SnapshotUpdated -= OnSnapshotUpdated; } catch { }
        // Blocks for at most one second; Dispose returns even if the stop has not finished.
        try { StopAsync().Wait(1000); } catch { }
    }

    /// <summary>
    /// Runs on whatever thread raises the engine event. It only stores the reference and a UTC
    /// timestamp, so the handler stays cheap.
    /// </summary>
    private void OnSnapshotUpdated(object? sender, TimerSnapshot snapshot)
    {
        lock (_lock)
        {
            // The snapshot and its timestamp are replaced together, so BuildJson never pairs a new
            // snapshot with an old time.
            _snapshot = snapshot;
            _lastUpdateUtc = DateTime.UtcNow;
        }
    }

    private string BuildJson()
    {
        TimerSnapshot s;
        DateTime updatedAt;
        // Copies both values under the lock and builds the payload outside it, so serialization
        // never holds up the event handler.
        lock (_lock)
        {
            s = _snapshot;
            updatedAt = _lastUpdateUtc;
        }

        // Any status other than Running or Paused is reported as stopped, which the overlay shows
        // with the "stopped" status text.
        string state = s.Status switch
        {
            TimerStatus.Running => "running",
            TimerStatus.Paused  => "paused",
            _                   => "stopped"
        };

        // Negative elapsed time is clamped to zero.
        long elapsedMs = (long)Math.Max(0, s.Elapsed.TotalMilliseconds);
        long? remainingMs = null;
        DateTime? endsAt = null;
        // Only countdown cues carry remainingMs and endsAt. Other modes leave them null, JsonOpts
        // omits them, and the overlay then displays elapsedMs instead.
        if (s.Mode == CueMode.Countdown)
        {
            var total = s.DisplayTime.TotalMilliseconds;
            // Example: a DisplayTime of 90,500 ms gives remainingMs 90500 and an endsAt 90.5 s
            // from now. A zero or negative DisplayTime gives remainingMs 0 and no endsAt, which
            // the overlay shows as 00:00 in the overrun style while running.
            remainingMs = total > 0 ? (long)total : 0;
            if (remainingMs.Value > 0)
                endsAt = DateTime.Now.AddMilliseconds(remainingMs.Value);
        }

        // clock and endsAt are local times without an offset, while updatedAt is UTC with a Z
        // suffix, so the overlay's Date.parse gets an exact instant for its 5-second staleness
        // test.
        var payload = new CueStatePayload
        {
            state      = state,
            label      = string.IsNullOrEmpty(s.CueName) ? null : s.CueName,
            clock      = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            elapsedMs  = elapsedMs,
            remainingMs = remainingMs,
            endsAt     = endsAt?.ToString("yyyy-MM-ddTHH:mm:ss"),
            updatedAt  = updatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        return JsonSerializer.Serialize(payload, JsonOpts);
    }

    private string BuildOverlayHtml()
    {
        // Local escape helper — HTML-attribute-safe for font-family strings inside CSS.
        static string Esc(string s) => s
            .Replace("\"", "&quot;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");

        // Settings are read on every call, so styling changes take effect on the next page load
        // without restarting the server.
        var h   = _settings.Settings.CueState.Html;

        // A transparent background is what vMix/OBS/Resolume need for chroma-key-less overlaying.
        // Only BackgroundMode "color" uses BackgroundColor; anything else is transparent.
        var bg  = string.Equals(h.BackgroundMode, "color", StringComparison.OrdinalIgnoreCase)
                    ? h.BackgroundColor
                    : "transparent";

        // Each style string becomes a CSS font-weight and font-style pair for its element.
        var label = ParseDecoration(h.LabelStyle);
        var timer = ParseDecoration(h.TimerStyle);
        var status = ParseDecoration(h.StatusStyle);

        // A disabled label or status element stays in the page but is hidden with display:none.
        var labelDisplay  = h.LabelEnabled  ? "block" : "none";
        var statusDisplay = h.StatusEnabled ? "block" : "none";

        // Font names pass through Esc because they sit inside double quotes in the CSS; colors and
        // the background are inserted unchanged. Sizes use InvariantCulture with "0.##", so 7.5
        // becomes "7.5" and 12 becomes "12" whatever the machine's decimal separator, keeping the
        // vh values valid CSS.
        return OverlayTemplate
            .Replace("{{BG}}", bg)
            .Replace("{{LABEL_FONT}}", Esc(h.LabelFont))
            .Replace("{{LABEL_SIZE}}", h.LabelSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{{LABEL_COLOR}}", h.LabelColor)
            .Replace("{{LABEL_WEIGHT}}", label.Weight)
            .Replace("{{LABEL_STYLE}}", label.Italic)
            .Replace("{{LABEL_DISPLAY}}", labelDisplay)
            .Replace("{{TIMER_FONT}}", Esc(h.TimerFont))
            .Replace("{{TIMER_SIZE}}", h.TimerSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{{TIMER_COLOR}}", h.TimerColor)
            .Replace("{{TIMER_PAUSED}}", h.TimerPausedColor)
            .Replace("{{TIMER_OVERRUN}}", h.TimerOverrunColor)
            .Replace("{{TIMER_STALE}}", h.TimerStaleColor)
            .Replace("{{TIMER_WEIGHT}}", timer.Weight)
            .Replace("{{TIMER_STYLE}}", timer.Italic)
            .Replace("{{STATUS_FONT}}", Esc(h.StatusFont))
            .Replace("{{STATUS_SIZE}}", h.StatusSize.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{{STATUS_COLOR}}", h.StatusColor)
            .Replace("{{STATUS_WEIGHT}}", status.Weight)
            .Replace("{{STATUS_STYLE}}", status.Italic)
            .Replace("{{STATUS_DISPLAY}}", statusDisplay);
    }

    /// <summary>Parses a "Normal|Bold|Italic|Bold+Italic" decoration string into CSS values.</summary>
    private static (string Weight, string Italic) ParseDecoration(string? deco)
    {
        // Null or blank input yields ("400", "normal").
        var d = (deco ?? "").Trim().ToLowerInvariant();
        // These are substring tests: "Bold+Italic" gives ("700", "italic"), and any string
        // containing "bold" counts as bold.
        var bold   = d.Contains("bold");
        var italic = d.Contains("italic");
        return (Weight: bold ? "700" : "400", Italic: italic ? "italic" : "normal");
    }

    /// <summary>
    /// Null properties such as label, remainingMs and endsAt are left out of the JSON rather than
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Snapshot shape exposed via /cue. Kept separate from internal state for stability.</summary>
    private sealed class CueStatePayload
    {
        /// <summary>
        /// Property names are serialized exactly as written, giving the lowercase keys that the
        /// overlay script reads.
        /// </summary>
        public string state { get; set; } = "stopped"; // running | paused | stopped
        public string? label { get; set; }
        public string clock { get; set; } = "";
        public long elapsedMs { get; set; }
        /// <summary>
        /// Null outside countdown mode, and zero once a countdown has run out.
        /// </summary>
        public long? remainingMs { get; set; }
        public string? endsAt { get; set; }
        public string updatedAt { get; set; } = "";
    }
}
