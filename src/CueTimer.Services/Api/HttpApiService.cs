/*
 * Hosts a small Kestrel web server that serves the latest timer state as JSON and turns POST
 * requests into ApiCommand events. The owner pushes state in through UpdateSnapshot, and GET
 * /api/status reads whichever snapshot was stored last. Each POST route calls Emit with an action
 * name and string parameters, which ReadBody takes from the JSON body, and Emit raises
 * CommandReceived on the thread serving the request. StartAsync must succeed before any route
 * answers. StopAsync disposes the host and clears it, so a later StartAsync can build a new one.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CueTimer.Services.Api;

/// <summary>
/// Embedded HTTP/REST API for external automation.
/// Minimal ASP.NET Core API hosted on a configurable port.
/// </summary>
public sealed class HttpApiService : IHttpApiService, IDisposable
{
    private readonly ILogger<HttpApiService> _logger;
    /// <summary>
    /// The running web host, null before the first start and after StopAsync; StartAsync builds a
    /// new one each time it actually starts.
    /// </summary>
    private WebApplication? _app;

    public bool IsRunning { get; private set; }
    public int Port { get; private set; }
    public string StatusMessage { get; private set; } = "API: Not started";

    public event EventHandler<ApiCommand>? CommandReceived;

    /// <summary>
    /// Starts as TimerSnapshot.Empty so /api/status has something to answer with before any
    /// snapshot has been pushed.
    /// </summary>
    private TimerSnapshot _latestSnapshot = TimerSnapshot.Empty;

    public HttpApiService(ILogger<HttpApiService> logger) => _logger = logger;

    public void UpdateSnapshot(TimerSnapshot snapshot) => _latestSnapshot = snapshot;

    public async Task StartAsync(int port)
    {
        // A second call while running is ignored, even with a different port; call StopAsync first
        // to move the API.
        if (IsRunning) return;
        // Port is set before binding, so after a failed start it still reports the port that was
        // tried.
        Port = port;

        try
        {
            // The --urls argument binds Kestrel on every IPv4 interface, so other machines on the
            // network can reach it, not only localhost.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = "CueTimer.API",
                Args = new[] { $"--urls=http://0.0.0.0:{port}" }
            });

            // Disable ASP.NET Core's own logging noise
            builder.Logging.ClearProviders();

            _app = builder.Build();

            // CORS for browser-based clients
            _app.Use(async (ctx, next) =>
            {
                ctx.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                ctx.Response.Headers.Append("Access-Control-Allow-Methods", "GET,POST,OPTIONS");
                ctx.Response.Headers.Append("Access-Control-Allow-Headers", "Content-Type");
                // Browser preflight OPTIONS requests get 200 and the CORS headers here and never
                // reach the endpoints.
                if (ctx.Request.Method == "OPTIONS") { ctx.Response.StatusCode = 200; return; }
                await next();
            });

            RegisterEndpoints(_app);
            // StartAsync returns once kestrel is bound, and throws when it can't bind.
            await _app.StartAsync();
            // Set only after the bind succeeds, so a failed bind leaves IsRunning false and a
            // later StartAsync can try again.
            IsRunning = true;
            var ip = GetLanIp();
            StatusMessage = string.IsNullOrEmpty(ip) ? $"API: :{port}" : $"API: http://{ip}:{port}";
            _logger.LogInformation("HTTP API listening on 0.0.0.0:{Port} — clients should connect to http://{Ip}:{Port}", port, ip ?? "<no LAN IP>", port);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start HTTP API on port {Port}", port);
            StatusMessage = "API: Error — " + ex.Message;
            // The exception is rethrown so the caller sees the failure, while StatusMessage
            // already holds its text for display.
            throw;
        }
    }

    private void RegisterEndpoints(WebApplication app)
    {
        // GET /api/status
        app.MapGet("/api/status", () =>
        {
            // The field is read once, so every property of the response comes from one snapshot
            // even if UpdateSnapshot runs meanwhile.
            var s = _latestSnapshot;
            return Results.Ok(new
            {
                status = s.Status.ToString(),
                stateColor = s.StateColor.ToString(),
                mode = s.Mode.ToString(),
                displayTime = s.DisplayTime.ToString(@"hh\:mm\:ss\.ff"),
                displayTimeSeconds = s.DisplayTime.TotalSeconds,
                cueName = s.CueName,
                currentCue = s.CurrentCueIndex,
                totalCues = s.TotalCues,
                nextCueName = s.NextCueName,
                isOverrun = s.IsOverrun,
                message = s.OverlayMessage
            });
        });

        // POST /api/start
        app.MapPost("/api/start", () => { Emit("start"); return Results.Ok(new { ok = true }); });
        // POST /api/pause
        app.MapPost("/api/pause", () => { Emit("pause"); return Results.Ok(new { ok = true }); });
        // POST /api/resume
        app.MapPost("/api/resume", () => { Emit("resume"); return Results.Ok(new { ok = true }); });
        // POST /api/stop
        app.MapPost("/api/stop", () => { Emit("stop"); return Results.Ok(new { ok = true }); });
        // POST /api/reset
        app.MapPost("/api/reset", () => { Emit("reset"); return Results.Ok(new { ok = true }); });
        // POST /api/next
        app.MapPost("/api/next", () => { Emit("next"); return Results.Ok(new { ok = true }); });
        // POST /api/previous
        app.MapPost("/api/previous", () => { Emit("previous"); return Results.Ok(new { ok = true }); });

        // POST /api/set-time   body: { "time": "00:05:00.00" }
        app.MapPost("/api/set-time", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            // A body that can't be read or isn't a JSON object gets 400; an empty body passes as
            // an empty dictionary, so the request answers ok without emitting anything.
            if (body is null) return Results.BadRequest(new { ok = false });
            if (body.TryGetValue("time", out var t))
                Emit("set-time", new Dictionary<string, string> { ["time"] = t });
            return Results.Ok(new { ok = true });
        });

        // POST /api/set-message   body: { "message": "CALL 3 MINUTE WARNING" }
        app.MapPost("/api/set-message", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            if (body is null) return Results.BadRequest(new { ok = false });
            if (body.TryGetValue("message", out var msg))
                Emit("set-message", new Dictionary<string, string> { ["message"] = msg });
            return Results.Ok(new { ok = true });
        });

        // POST /api/load-cue   body: { "index": 2 } or { "id": "guid" }
        app.MapPost("/api/load-cue", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            if (body is null) return Results.BadRequest(new { ok = false });
            // When both keys are present, index wins. Values arrive as strings, e.g. {"index": 2}
            // becomes "2".
            if (body.TryGetValue("index", out var idx))
                Emit("load-cue", new Dictionary<string, string> { ["index"] = idx });
            else if (body.TryGetValue("id", out var id))
                Emit("load-cue", new Dictionary<string, string> { ["id"] = id });
            return Results.Ok(new { ok = true });
        });

        // POST /api/output/fullscreen   body: { "action": "toggle" | "open" | "close" }
        app.MapPost("/api/output/fullscreen", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx);
            if (body is null) return Results.BadRequest(new { ok = false });
            // A missing action leaves null, which the next line turns into "toggle".
            body.TryGetValue("action", out var action);
            Emit("output-fullscreen", new Dictionary<string, string> { ["action"] = action ?? "toggle" });
            return Results.Ok(new { ok = true });
        });

        // POST /api/output/ndi/start | stop
        app.MapPost("/api/output/ndi/start", () => { Emit("ndi-start"); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/output/ndi/stop", () => { Emit("ndi-stop"); return Results.Ok(new { ok = true }); });
    }

    /// <summary>
    /// Subscribers run synchronously inside the request, so a slow handler delays the HTTP reply;
    /// with no subscriber the command is dropped and the route still answers ok.
    /// </summary>
    private void Emit(string action, Dictionary<string, string>? parameters = null)
        => CommandReceived?.Invoke(this, new ApiCommand { Action = action, Parameters = parameters ?? new() });

    /// <summary>The body's top-level properties as strings; null when it is not a JSON object.</summary>
    private static async Task<Dictionary<string, string>?> ReadBody(HttpContext ctx)
    {
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var json = await reader.ReadToEndAsync();
            // Empty or whitespace-only bodies give an empty dictionary rather than null, so
            // callers treat them as valid requests without parameters.
            if (string.IsNullOrWhiteSpace(json)) return new();
            using var doc = JsonDocument.Parse(json);
            // Keys ignore case, so "Time" matches "time"; a repeated property name keeps its last
            // value.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject())
                dict[prop.Name] = prop.Value.ToString();
            return dict;
        }
        catch { return null; }
    }

    public async Task StopAsync()
    {
        // Also returns when StartAsync never succeeded.
        if (!IsRunning || _app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Clearing the host lets StartAsync's IsRunning check pass and build a new one.
        _app = null;
        IsRunning = false;
        StatusMessage = "API: Stopped";
        _logger.LogInformation("HTTP API stopped");
    }

    public void Dispose()
    {
        // Each wait is capped at one second. When StopAsync has finished, _app is already null and
        // the next line does nothing.
        StopAsync().Wait(1000);
        _app?.DisposeAsync().AsTask().Wait(1000);
    }

    /// <summary>Returns the first non-loopback IPv4 address on the host computer.</summary>
    private static string? GetLanIp()
    {
        // Any exception while enumerating interfaces is swallowed and gives null, and
        // StatusMessage then shows only the port.
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                // Interfaces that are down, loopback or tunnels are skipped.
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses count; IPv6 ones are passed over.
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(addr.Address)) continue;
                    // The first match wins, in the order the OS lists interfaces and addresses.
                    return addr.Address.ToString();
                }
            }
        }
        catch { /* fall through */ }
        return null;
    }
}
