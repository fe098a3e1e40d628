using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// HTTP server for the mobile PWA connection (v2 protocol).
/// Serves state at /api/state, unified command endpoints, and static web files.
/// </summary>
public interface ICueStateHttpServer : IDisposable
{
    bool IsRunning { get; }
    int Port { get; }
    bool AllowLan { get; }

    /// <summary>
    /// allowLan decides whether the server accepts connections from other hosts on the network.
    /// </summary>
    Task StartAsync(int port, bool allowLan);
    Task StopAsync();
}
