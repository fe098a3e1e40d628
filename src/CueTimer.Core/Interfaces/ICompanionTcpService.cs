using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// TCP service for the Windows companion client (v2 protocol).
/// Multi-client, LAN-only, optional password auth.
/// </summary>
public interface ICompanionTcpService : IDisposable
{
    bool IsRunning { get; }
    int Port { get; }
    /// <summary>
    /// Number of currently connected companion clients.
    /// </summary>
    int ClientCount { get; }

    /// <summary>Raised when a companion client sends a command (play/pause/etc).</summary>
    event EventHandler<CompanionCommand>? CommandReceived;

    Task StartAsync(int port);
    Task StopAsync();

    /// <summary>Broadcast the current timer snapshot to all connected clients.</summary>
    Task BroadcastStatusAsync(TimerSnapshot snapshot, OutputSettings outputSettings, bool isFullscreenOpen, bool isNdiRunning, bool isBlackout = false);
}
