/*
 * Runs a TCP server that reads '$'-terminated text commands from any number of clients and raises
 * CommandReceived with the text before and after the first '#'. BroadcastStatusAsync sends every
 * connected client a JSON status frame built from a TimerSnapshot and output colours. StartAsync
 * opens the listener and starts an accept loop without awaiting it; each accepted client gets its
 * own reader task and an entry in _clients. The accept loop, reader tasks, broadcasts and
 * StopAsync all add to or remove from _clients, and one cancellation token ends both the accept
 * loop and the readers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.Extensions.Logging;

namespace CueTimer.Services.Companion;

/// <summary>
/// Companion Satellite TCP server.
/// Protocol: $-delimited, # separates command from parameter.
/// </summary>
public sealed class CompanionTcpService : ICompanionTcpService, IDisposable
{
    private const char Delimiter = '$';
    private readonly ILogger<CompanionTcpService> _logger;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Keyed by a short random id. It is a concurrent dictionary because the accept loop, the
    /// reader tasks, broadcasts and StopAsync change it from different tasks.
    /// </summary>
    private readonly ConcurrentDictionary<string, TcpClient> _clients = new();

    public bool IsRunning { get; private set; }
    public int Port { get; private set; }
    public int ClientCount => _clients.Count;

    public event EventHandler<CompanionCommand>? CommandReceived;

    public CompanionTcpService(ILogger<CompanionTcpService> logger) => _logger = logger;

    public async Task StartAsync(int port)
    {
        // A call while running restarts the server, possibly on a new port, instead of being
        // ignored.
        if (IsRunning) await StopAsync();
        Port = port;
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, port);
        // Start throws when the port can't be bound; that happens before IsRunning is set, so the
        // service stays stopped and the caller gets the exception.
        _listener.Start();
        IsRunning = true;
        _logger.LogInformation("Companion TCP server started on port {Port}", port);
        // Not awaited: StartAsync returns as soon as the listener is up, and the loop runs until
        // the token is cancelled.
        _ = AcceptLoopAsync(_cts.Token);
    }

    public async Task StopAsync()
    {
        if (!IsRunning) return;
        // Cancelling ends the accept loop and the pending reads; the readers' finally blocks then
        // look for entries already cleared below and find nothing.
        _cts?.Cancel();
        _listener?.Stop();
        foreach (var kv in _clients)
        {
            try { kv.Value.Close(); } catch { }
        }
        _clients.Clear();
        IsRunning = false;
        _logger.LogInformation("Companion TCP server stopped");
        // Nothing here waits on I/O, so the whole stop completes before the returned task does.
        await Task.CompletedTask;
    }

    public async Task BroadcastStatusAsync(TimerSnapshot snapshot, OutputSettings outputSettings,
        bool isFullscreenOpen, bool isNdiRunning, bool isBlackout = false)
    {
        // With no clients the JSON isn't built at all.
        if (!IsRunning || _clients.IsEmpty) return;
        var json = BuildStatusJson(snapshot, outputSettings, isFullscreenOpen, isNdiRunning, isBlackout);
        // The status goes out as one frame ended by the same '$' delimiter used for incoming
        // commands.
        var data = Encoding.UTF8.GetBytes(json + Delimiter);
        var dead = new List<string>();
        foreach (var kv in _clients)
        {
            // Clients are written one after another, so a slow client delays the ones after it.
            try { await kv.Value.GetStream().WriteAsync(data); }
            catch { dead.Add(kv.Key); }
        }
        foreach (var id in dead)
        {
            // Clients whose write failed are removed after the pass; TryRemove skips any that a
            // reader task already removed.
            if (_clients.TryRemove(id, out var c)) try { c?.Close(); } catch { }
        }
    }

    // ── Server accept loop ────────────────────────────────────────────────────

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Once the token is cancelled this throws OperationCanceledException, which ends
                // the loop below.
                var client = await _listener!.AcceptTcpClientAsync(ct);
                // The id is the first 8 hex characters of a new GUID, used only as a key and in
                // log lines.
                var id = Guid.NewGuid().ToString("N")[..8];
                _clients[id] = client;
                _logger.LogInformation("Companion client connected: {Id} ({Endpoint})", id, client.Client.RemoteEndPoint);
                _ = ReadClientAsync(id, client, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Other accept failures are logged and the loop keeps accepting while the token is
                // live.
                _logger.LogWarning(ex, "Companion accept error");
            }
        }
    }

    // ── Per-client reader ─────────────────────────────────────────────────────

    private async Task ReadClientAsync(string id, TcpClient client, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var partial = new StringBuilder();
        // One decoder per client keeps a multi-byte character that is split across two reads.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized by GetMaxCharCount so one full buffer always decodes without overflow.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        try
        {
            var stream = client.GetStream();
            while (!ct.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(buffer, ct);
                // A read of 0 bytes means the client closed its side.
                if (n == 0) break;

                partial.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                // Example: reads "start$pau" and then "se$": the first dispatches "start" and
                // keeps "pau", the second builds "pause$" and dispatches "pause".
                var all = partial.ToString();

                int delim;
                while ((delim = all.IndexOf(Delimiter)) >= 0)
                {
                    // Trim drops whitespace around a frame, such as a newline after the delimiter,
                    // and empty frames from "$$" are skipped.
                    var raw = all[..delim].Trim();
                    all = all[(delim + 1)..];
                    if (!string.IsNullOrEmpty(raw))
                        ProcessCommand(id, raw);
                }

                // Unterminated text longer than 4096 characters closes the connection, which caps
                // what one client can make this buffer hold.
                if (all.Length > buffer.Length)
                {
                    _logger.LogWarning("Companion client {Id} sent {Length} characters without a delimiter; closing connection", id, all.Length);
                    break;
                }

                // Only the unterminated tail is carried into the next read.
                partial.Clear();
                partial.Append(all);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug("Companion client {Id} disconnected: {Msg}", id, ex.Message);
        }
        finally
        {
            // Runs on every exit path, whether a clean close, cancellation or a read error.
            _clients.TryRemove(id, out _);
            try { client.Close(); } catch { }
            _logger.LogInformation("Companion client {Id} removed", id);
        }
    }

    // ── Command processing ────────────────────────────────────────────────────

    private void ProcessCommand(string clientId, string message)
    {
        // Splits at the first '#' only: "load#2#x" gives action "load" and parameter "2#x", and
        // with no '#' the parameter is empty.
        var hashIdx = message.IndexOf('#');
        var action = hashIdx < 0 ? message : message[..hashIdx];
        var param = hashIdx < 0 ? string.Empty : message[(hashIdx + 1)..];

        _logger.LogDebug("Companion [{Id}] cmd: {Action} / {Param}", clientId, action, param);
        // Raised synchronously on the client's reader task, so a slow handler stalls further reads
        // from that client.
        CommandReceived?.Invoke(this, new CompanionCommand(action, param));
    }

    // ── JSON status builder ───────────────────────────────────────────────────

    private static string BuildStatusJson(TimerSnapshot snap, OutputSettings o,
        bool fullscreen, bool ndi, bool blackout = false)
    {
        var t = snap.DisplayTime;
        // Overrun forces the minus sign even when the time itself is positive.
        bool neg = t < TimeSpan.Zero || snap.IsOverrun;
        if (t < TimeSpan.Zero) t = t.Negate();

        // The sign is put on each part, so -00:01:05 gives "-00", "-01", "-05". Hours come from
        // TotalHours, so 26 hours shows "26" rather than wrapping at 24.
        var h = (neg ? "-" : "") + ((int)t.TotalHours).ToString("D2");
        var m = (neg ? "-" : "") + t.Minutes.ToString("D2");
        var s = (neg ? "-" : "") + t.Seconds.ToString("D2");

        var fgHex = ToCompanionColor(GetFg(snap, o));
        var bgHex = ToCompanionColor(o.BackgroundColor);
        // When not overrun this is the clock time plus the remaining time, e.g. 5 minutes left at
        // 14:00:00 gives "14:05:00"; when overrun it is the current clock time.
        var endTime = snap.IsOverrun
            ? DateTime.Now.ToString("HH:mm:ss")
            : (DateTime.Now + t).ToString("HH:mm:ss");

        var payload = new StatusPayload
        {
            h = h, m = m, s = s,
            speed = "100",
            name = snap.CueName,
            endTime = endTime,
            nextTimerName = snap.NextCueName ?? string.Empty,
            nextTimerDuration = string.Empty,
            scheduleOffset = "00:00:00",
            scheduleOffsetStatus = string.Empty,
            fg = fgHex,
            bg = bgHex,
            Fullscreen = fullscreen,
            Preview = false,
            Presenter = false,
            NDI = ndi,
            Message = !string.IsNullOrEmpty(snap.OverlayMessage),
            STM = false,
            Clock = false,
            Pause = snap.Status == TimerStatus.Paused,
            Blackout = blackout,
            MultitimerPreview = false,
            MultitimerFullscreen = fullscreen,
            MultitimerNDI = ndi,
            listGUID = string.Empty,
            lists = Array.Empty<object>(),
            timers = new Dictionary<string, object>()
        };

        // A null naming policy keeps property names exactly as declared, so lowercase and
        // capitalised fields go out as written.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = null
        });
    }

    private static string GetFg(TimerSnapshot s, OutputSettings o)
    {
        // Paused takes priority over the state colour.
        if (s.Status == TimerStatus.Paused) return o.PausedColor;
        return s.StateColor switch
        {
            CueStateColor.Warning => o.WarningColor,
            CueStateColor.Critical => o.CriticalColor,
            CueStateColor.Overrun => o.OverrunColor,
            _ => o.NormalColor
        };
    }

    private static string ToCompanionColor(string hex)
    {
        hex = hex.TrimStart('#');
        // "#1A2B3C" becomes "#FF1A2B3C", an 8-digit value is kept as given, and any other length
        // falls back to "#FFFFFFFF".
        var argb = hex.Length == 6 ? "FF" + hex : hex.Length == 8 ? hex : "FFFFFFFF";
        return $"#{argb}";
    }

    /// <summary>
    /// StopAsync does all its work before its first await, so the server is stopped by the time
    /// Dispose returns even though the task isn't awaited.
    /// </summary>
    public void Dispose() => StopAsync();

    /// <summary>
    /// The property names and their casing are the wire format of the status JSON, so renaming one
    /// changes what clients receive.
    /// </summary>
    private sealed class StatusPayload
    {
        public string h { get; set; } = "00";
        public string m { get; set; } = "00";
        public string s { get; set; } = "00";
        public string speed { get; set; } = "100";
        public string name { get; set; } = string.Empty;
        public string endTime { get; set; } = string.Empty;
        public string nextTimerName { get; set; } = string.Empty;
        public string nextTimerDuration { get; set; } = string.Empty;
        public string scheduleOffset { get; set; } = "00:00:00";
        public string scheduleOffsetStatus { get; set; } = string.Empty;
        public string fg { get; set; } = "#FF000000";
        public string bg { get; set; } = "#FF000000";
        public bool Fullscreen { get; set; }
        public bool Preview { get; set; }
        public bool Presenter { get; set; }
        public bool NDI { get; set; }
        public bool Message { get; set; }
        public bool STM { get; set; }
        public bool Clock { get; set; }
        public bool Pause { get; set; }
        public bool Blackout { get; set; }
        public bool MultitimerPreview { get; set; }
        public bool MultitimerFullscreen { get; set; }
        public bool MultitimerNDI { get; set; }
        public string listGUID { get; set; } = string.Empty;
        public object[] lists { get; set; } = Array.Empty<object>();
        public Dictionary<string, object> timers { get; set; } = new();
    }
}
