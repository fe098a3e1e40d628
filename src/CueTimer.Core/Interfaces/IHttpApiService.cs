using System.Threading.Tasks;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// Local HTTP API for integration with macros (Bitfocus Companion, Stream Deck) and web tools.
/// 
/// Endpoints:
///   GET  /api/status           — current timer state (JSON)
///   POST /api/start            — start/resume
///   POST /api/pause            — pause
///   POST /api/stop             — stop
///   POST /api/reset            — reset to start
///   POST /api/next             — next cue
///   POST /api/previous         — previous cue
///   POST /api/goto/{n}         — jump to cue index (0-based)
///   POST /api/message          — show overlay message (body: {"text":"...", "persistent":false})
///   POST /api/message/clear    — clear overlay message
///   POST /api/blackout         — toggle blackout
///   POST /api/ndi/start        — start NDI
///   POST /api/ndi/stop         — stop NDI
///   GET  /api/label?n=3        — get label at index
///   GET  /                     — minimal web control page
/// </summary>
public interface IHttpApiService : IDisposable
{
    bool IsRunning { get; }
    int Port { get; }
    /// <summary>
    /// Human-readable state of the listener for display in the interface.
    /// </summary>
    string StatusMessage { get; }

    /// <summary>Raised when a command arrives via HTTP.</summary>
    event EventHandler<ApiCommand>? CommandReceived;

    Task StartAsync(int port);
    Task StopAsync();
}
