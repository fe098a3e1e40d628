using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// OSC (Open Sound Control) service for production automation.
/// Receives OSC/UDP messages over the network to trigger cues, start/stop timer, show messages.
/// </summary>
public interface IOscService : IDisposable
{
    bool IsRunning { get; }
    /// <summary>
    /// The UDP port given to StartAsync.
    /// </summary>
    int ReceivePort { get; }

    /// <summary>Raised when an OSC message is received and the app should react.</summary>
    event EventHandler<OscMessage>? MessageReceived;

    /// <summary>Start listening on the configured port.</summary>
    Task StartAsync(int receivePort);

    /// <summary>Stop listening.</summary>
    Task StopAsync();
}
