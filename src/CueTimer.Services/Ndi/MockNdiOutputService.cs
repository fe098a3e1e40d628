/*
 * Mimics an NDI sender without sending anything. StartAsync launches a background STA thread that
 * renders a frame through NdiRenderer at the configured rate and then discards the pixels, and
 * StopAsync cancels that thread. UpdateSnapshot and UpdateOutputSettings replace the values the
 * loop reads, and all of that shared state is read and written under _lock. Status text goes out
 * through SetStatus and StatusChanged, and render failures through ErrorOccurred. IsAvailable is
 * always true, so callers can use this service where the native library is absent.
 */
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.Extensions.Logging;

namespace CueTimer.Services.Ndi;

/// <summary>
/// Mock NDI output service.
/// Simulates the NDI render loop at the configured frame rate and raises
/// StatusChanged events so the UI can be exercised without Processing.NDI.Lib.dll.
/// Logs that it is NOT transmitting — safe to use on any machine.
/// </summary>
public sealed class MockNdiOutputService : INdiOutputService
{
    private readonly ILogger<MockNdiOutputService> _logger;
    private Thread? _renderThread;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();
    /// <summary>
    /// Latest timer state to draw; UpdateSnapshot replaces it and the render loop copies it out
    /// under _lock.
    /// </summary>
    private TimerSnapshot _currentSnapshot = TimerSnapshot.Empty;
    private OutputSettings _outputSettings = new();
    private NdiSettings _ndiSettings = new();
    private bool _disposed;
    /// <summary>
    /// Frames rendered since _fpsTimer was last reset; StartAsync resets both, and after that only
    /// the render thread changes them.
    /// </summary>
    private int _frameCount;
    private DateTime _fpsTimer = DateTime.UtcNow;

    public bool IsRunning { get; private set; }
    public bool IsAvailable => true;
    public string StatusMessage { get; private set; } = "NDI: Mock (not transmitting)";
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public MockNdiOutputService(ILogger<MockNdiOutputService> logger)
    {
        _logger = logger;
    }

    public Task<bool> StartAsync(NdiSettings settings, OutputSettings outputSettings)
    {
        lock (_lock)
        {
            // A second start while running does nothing, keeps the first settings and still
            // reports success.
            if (IsRunning) return Task.FromResult(true);
            _ndiSettings = settings;
            _outputSettings = outputSettings.Clone();
            _cts = new CancellationTokenSource();
            _frameCount = 0;
            _fpsTimer = DateTime.UtcNow;
            _renderThread = new Thread(RenderLoop) { IsBackground = true, Name = "NDI-MockRender" };
            // WPF drawing in NdiRenderer needs an STA thread, and the apartment can only be set
            // before Start.
            _renderThread.TrySetApartmentState(ApartmentState.STA);
            _renderThread.Start(_cts.Token);
            IsRunning = true;
        }
        SetStatus($"NDI Mock: {settings.Width}x{settings.Height} @ {settings.FrameRate}fps (no transmission)");
        _logger.LogInformation(
            "Mock NDI started — {W}x{H}@{Fps}fps. Source name: {Name}",
            settings.Width, settings.Height, settings.FrameRate, settings.SourceName);
        return Task.FromResult(true);
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            if (!IsRunning) return;
            cts = _cts;
            _cts = null;
            IsRunning = false;
        }
        cts?.Cancel();
        // The short wait gives the loop a chance to see the cancellation before the token source
        // is disposed; the thread itself is not joined.
        await Task.Delay(200);
        cts?.Dispose();
        SetStatus("NDI: Stopped");
        _logger.LogInformation("Mock NDI stopped");
    }

    public void UpdateSnapshot(TimerSnapshot snapshot)
    {
        lock (_lock) _currentSnapshot = snapshot;
    }

    public void UpdateOutputSettings(OutputSettings outputSettings)
    {
        lock (_lock) _outputSettings = outputSettings.Clone();
    }

    public IReadOnlyList<string> GetAvailableSources() => new List<string> { "Mock Source" };

    private void RenderLoop(object? obj)
    {
        var ct = obj is CancellationToken token ? token : CancellationToken.None;
        // The frame period is fixed from the settings when the thread starts; at 30 fps it is
        // about 33.3 ms.
        var frameTime = TimeSpan.FromSeconds(1.0 / _ndiSettings.FrameRate);

        while (!ct.IsCancellationRequested)
        {
            var start = DateTime.UtcNow;
            try
            {
                TimerSnapshot snap;
                OutputSettings os;
                NdiSettings ndi;
                lock (_lock) { snap = _currentSnapshot; os = _outputSettings; ndi = _ndiSettings; }

                // Render the frame (not sent)
                NdiRenderer.Render(snap, os, ndi.Width, ndi.Height);
                _frameCount++;

                // Report FPS every 5 seconds via debug log
                if ((DateTime.UtcNow - _fpsTimer).TotalSeconds >= 5)
                {
                    var elapsed = (DateTime.UtcNow - _fpsTimer).TotalSeconds;
                    // For example, 150 frames over 5.0 s logs 30.0 fps, and then the counter and
                    // timer restart.
                    var fps = _frameCount / elapsed;
                    _frameCount = 0;
                    _fpsTimer = DateTime.UtcNow;
                    _logger.LogDebug("Mock NDI render: {Fps:F1} fps", fps);
                }
            }
            catch (Exception ex)
            {
                // After Stop or Dispose the error ends the loop, as it must not escape the thread.
                if (ct.IsCancellationRequested) break;
                _logger.LogError(ex, "Mock NDI render error");
                ErrorOccurred?.Invoke(this, ex.Message);
            }

            // Sleeps only for the rest of the period. If a frame at 30 fps took 10 ms to render,
            // the wait is about 23.3 ms; a frame that ran past the period starts the next one at
            // once.
            var wait = frameTime - (DateTime.UtcNow - start);
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }

    private void SetStatus(string message)
    {
        StatusMessage = message;
        StatusChanged?.Invoke(this, message);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; Dispose cancels the loop but does not wait for it to end.
        if (_disposed) return;
        _disposed = true;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
