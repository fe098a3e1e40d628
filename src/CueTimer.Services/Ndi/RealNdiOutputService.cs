/*
 * Sends rendered frames to NDI receivers through native interop. The constructor initialises the
 * library once and sets IsAvailable. StartAsync then creates a sender named after the source and
 * starts a background STA thread; on each frame that thread copies the shared snapshot and
 * settings under _lock, hides elements switched off in the NDI settings, renders BGRA pixels
 * through the injected INdiFrameRenderer and sends them. StopAsync cancels and joins that thread
 * before destroying the sender, and Dispose does the same before shutting the library down. Status
 * text and receiver counts go out through StatusChanged, and failures through ErrorOccurred.
 */
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace CueTimer.Services.Ndi;

/// <summary>
/// Real NDI output service. Creates a native sender using Processing.NDI.Lib.x64.dll via P/Invoke.
/// Each render frame is rendered by <see cref="INdiFrameRenderer"/> and sent as a BGRA video frame.
/// Requires the NDI SDK or Runtime to be installed (provides the DLL).
/// </summary>
public sealed class RealNdiOutputService : INdiOutputService
{
    private readonly ILogger<RealNdiOutputService> _logger;
    private readonly INdiFrameRenderer _frameRenderer;
    private Thread? _renderThread;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();
    private TimerSnapshot _currentSnapshot = TimerSnapshot.Empty;
    private OutputSettings _outputSettings = new();
    private NdiSettings _ndiSettings = new();
    /// <summary>
    /// This is the native sender handle. It is non-zero only between a successful send_create and
    /// its destruction, and it is always swapped under _lock.
    /// </summary>
    private IntPtr _sendInstance = IntPtr.Zero;
    /// <summary>
    /// Set once by the constructor; it stays false when the DLL cannot be loaded or refuses to
    /// initialise. It gates StartAsync and the library shutdown in Dispose.
    /// </summary>
    private bool _ndiInitialized;
    private bool _disposed;
    private int _frameCount;
    private DateTime _fpsTimer = DateTime.UtcNow;

    public bool IsRunning { get; private set; }
    public bool IsAvailable => _ndiInitialized;
    public string StatusMessage { get; private set; } = "NDI: Initialising…";

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public RealNdiOutputService(ILogger<RealNdiOutputService> logger, INdiFrameRenderer frameRenderer)
    {
        _logger = logger;
        _frameRenderer = frameRenderer;

        try
        {
            // A DLL that cannot be loaded shows up as an exception on this first native call and
            // is caught below; a false return means the library loaded but declined to initialise.
            _ndiInitialized = NdiInterop.initialize();
            if (_ndiInitialized)
                _logger.LogInformation("NDI library initialised (NDI 6 SDK)");
            else
                _logger.LogWarning("NDIlib_initialize returned false — CPU may not support NDI SSE4.2 requirement");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not load Processing.NDI.Lib.x64.dll. " +
                "Ensure the NDI SDK or Runtime is installed and the DLL is in the application directory.");
            SetStatus("NDI: Library missing");
        }
    }

    public Task<bool> StartAsync(NdiSettings settings, OutputSettings outputSettings)
    {
        lock (_lock)
        {
            // Already running: report success without touching the sender or the settings.
            if (IsRunning) return Task.FromResult(true);
            if (!_ndiInitialized)
            {
                SetStatus("NDI: Library not available");
                return Task.FromResult(false);
            }

            _ndiSettings    = settings;
            _outputSettings = outputSettings.Clone();
            _cts            = new CancellationTokenSource();
            _frameCount     = 0;
            _fpsTimer       = DateTime.UtcNow;

            // Create NDI sender
            var namePtr = Utf8Ptr(settings.SourceName);
            // With clock_video set, the NDI send call paces itself to the frame rate, which is why
            // this render loop has no sleep of its own, unlike the mock's.
            var createArgs = new NdiInterop.send_create_t
            {
                p_ndi_name  = namePtr,
                p_groups    = IntPtr.Zero,
                clock_video = true,
                clock_audio = false
            };

            _sendInstance = NdiInterop.send_create(ref createArgs);
            Marshal.FreeHGlobal(namePtr);

            // On failure the service stays stopped and returns false; no thread has been started.
            if (_sendInstance == IntPtr.Zero)
            {
                SetStatus("NDI: Failed to create sender");
                _logger.LogError("NDIlib_send_create returned NULL");
                return Task.FromResult(false);
            }

            _renderThread = new Thread(RenderLoop) { IsBackground = true, Name = "NDI-Render" };
            _renderThread.TrySetApartmentState(ApartmentState.STA);
            _renderThread.Start(_cts.Token);
            IsRunning = true;
        }

        SetStatus($"NDI: {_ndiSettings.SourceName} — {_ndiSettings.Width}×{_ndiSettings.Height} @ {_ndiSettings.FrameRate}fps");
        _logger.LogInformation("NDI sender started — {W}×{H}@{Fps}fps, source \"{Name}\"",
            _ndiSettings.Width, _ndiSettings.Height, _ndiSettings.FrameRate, _ndiSettings.SourceName);
        return Task.FromResult(true);
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Thread? renderThread;
        IntPtr sender;
        lock (_lock)
        {
            if (!IsRunning) return;
            cts = _cts;
            renderThread = _renderThread;
            // The handle is captured now, so the later comparison can tell whether a new start has
            // since replaced it.
            sender = _sendInstance;
            IsRunning = false;
        }
        // Cancelling first lets the loop exit at its next check; the join runs on the thread pool,
        // so the awaiting caller is not blocked.
        cts?.Cancel();
        // The sender is destroyed only after the render thread has ended, so no frame or status
        // poll still uses its handle.
        await Task.Run(() => renderThread?.Join());

        lock (_lock)
        {
            // A start made meanwhile has its own sender, which stays; only this stop's one goes.
            if (_sendInstance == sender) DestroySender();
            else NdiInterop.send_destroy(sender);
        }

        SetStatus("NDI: Stopped");
        _logger.LogInformation("NDI sender stopped");
    }

    public void UpdateSnapshot(TimerSnapshot snapshot)
    {
        lock (_lock) _currentSnapshot = snapshot;
    }

    public void UpdateOutputSettings(OutputSettings outputSettings)
    {
        lock (_lock) _outputSettings = outputSettings.Clone();
    }

    /// <summary>
    /// No discovery is done; the list is always empty.
    /// </summary>
    public IReadOnlyList<string> GetAvailableSources() => Array.Empty<string>();

    // ── Render loop ────────────────────────────────────────────────────────────

    private void RenderLoop(object? obj)
    {
        // The token arrives as the thread's start argument; anything else falls back to a token
        // that never cancels.
        var ct = obj is CancellationToken token ? token : CancellationToken.None;

        while (!ct.IsCancellationRequested)
        {
            var start = DateTime.UtcNow;
            try
            {
                TimerSnapshot snap;
                OutputSettings os;
                NdiSettings ndi;
                lock (_lock) { snap = _currentSnapshot; os = _outputSettings; ndi = _ndiSettings; }

                // Hidden elements from the NDI settings are applied on every frame, to the
                // settings copied out under the lock.
                var frameOutputSettings = ApplyElementVisibility(os, ndi);

                // Render via platform-agnostic renderer contract
                byte[] pixels = _frameRenderer.RenderFrame(snap, frameOutputSettings, ndi.Width, ndi.Height,
                    ndi.TransparentBackground);

                // Send frame
                SendFrame(pixels, ndi.Width, ndi.Height, ndi.FrameRate);
                _frameCount++;

                // Log FPS and receiver connections every 5 s
                if ((DateTime.UtcNow - _fpsTimer).TotalSeconds >= 5)
                {
                    // For example, 300 frames over 5.0 s logs 60.0 fps, and then the counter and
                    // timer restart.
                    var fps = _frameCount / (DateTime.UtcNow - _fpsTimer).TotalSeconds;
                    _frameCount = 0;
                    _fpsTimer = DateTime.UtcNow;
                    // This reads _sendInstance without the lock; Stop and Dispose destroy it only
                    // after this thread has ended. It is polled only every 5 s to keep native calls
                    // off the per-frame path.
                    int conn = NdiInterop.send_get_no_connections(_sendInstance, 0);
                    _logger.LogDebug("NDI: {Fps:F1} fps — {Conn} receiver(s)", fps, conn);
                    // This runs on the render thread, so StatusChanged handlers are invoked on
                    // that thread, not on the caller's.
                    SetStatus($"NDI: {ndi.SourceName} — {conn} receiver(s)");
                }
            }
            catch (Exception ex)
            {
                // After Stop or Dispose the error ends the loop, as it must not escape the thread.
                if (ct.IsCancellationRequested) break;
                _logger.LogError(ex, "NDI render/send error");
                ErrorOccurred?.Invoke(this, ex.Message);
                Thread.Sleep(100); // back off on error
            }
        }
    }

    // ── Frame sending ──────────────────────────────────────────────────────────

    private void SendFrame(byte[] pixels, int width, int height, int frameRate)
    {
        IntPtr instance;
        // The handle is read under the lock and the send is skipped when it is zero, so a frame
        // produced after the sender is cleared is dropped.
        lock (_lock) { instance = _sendInstance; }
        if (instance == IntPtr.Zero) return;

        // Pinning stops the managed buffer from moving while native code reads it through
        // AddrOfPinnedObject; finally releases it even if the send throws.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            // The frame rate is given as a ratio, so 30 fps becomes 30000/1000. The stride is
            // width*4 to match the renderer's BGRA buffer, and the timecode is left for NDI to
            // synthesise.
            var frame = new NdiInterop.video_frame_v2_t
            {
                xres               = width,
                yres               = height,
                FourCC             = NdiInterop.FourCC_type_e.FourCC_type_BGRA,
                frame_rate_N       = frameRate * 1000,
                frame_rate_D       = 1000,
                picture_aspect_ratio = 0f,
                frame_format_type  = NdiInterop.frame_format_type_e.frame_format_type_progressive,
                timecode           = NdiInterop.send_timecode_synthesize,
                p_data             = handle.AddrOfPinnedObject(),
                line_stride_in_bytes = width * 4,
                p_metadata         = IntPtr.Zero,
                timestamp          = 0
            };
            NdiInterop.send_send_video_v2(instance, ref frame);
        }
        finally
        {
            handle.Free();
        }
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static OutputSettings ApplyElementVisibility(OutputSettings settings, NdiSettings ndi)
    {
        // With no visibility entries, the input object is returned as it is, and no clone is made.
        if (ndi.ElementVisible.Count == 0) return settings;

        var clone = settings.Clone();
        foreach (var (elementId, isVisible) in ndi.ElementVisible)
        {
            // Only entries marked hidden change anything; a hidden id with no existing config gets
            // a new disabled one, so it is hidden even before it is configured.
            if (isVisible) continue;
            if (clone.Elements.TryGetValue(elementId, out var element))
                element.IsEnabled = false;
            else
                clone.Elements[elementId] = new OutputElementConfig { IsEnabled = false };
        }

        return clone;
    }

    private void DestroySender()
    {
        // A zero handle means there is nothing to destroy, and clearing the handle afterwards
        // makes a second call do nothing; callers hold _lock.
        if (_sendInstance == IntPtr.Zero) return;
        NdiInterop.send_destroy(_sendInstance);
        _sendInstance = IntPtr.Zero;
    }

    private void SetStatus(string msg)
    {
        StatusMessage = msg;
        StatusChanged?.Invoke(this, msg);
    }

    private static IntPtr Utf8Ptr(string s)
    {
        // The appended '\0' gives native code its terminator; the caller owns the returned memory
        // and must free it with FreeHGlobal.
        var bytes = System.Text.Encoding.UTF8.GetBytes(s + '\0');
        var ptr   = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The render thread is joined first, then the sender is
        // destroyed, and then the library is shut down.
        if (_disposed) return;
        _disposed = true;
        _cts?.Cancel();
        // The render thread may still be in a native call that uses the sender.
        _renderThread?.Join();
        _cts?.Dispose();
        lock (_lock) { DestroySender(); }
        if (_ndiInitialized)
        {
            // The library is shut down last, after the sender it created is gone.
            NdiInterop.destroy();
            _ndiInitialized = false;
        }
    }
}
