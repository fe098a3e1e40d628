/*
 * Runs one cue's clock, where elapsed time is _baseOffset plus the stopwatch's live span. Two
 * thread-pool timers drive it: a 10 ms tick detects a countdown reaching zero and, when overrun is
 * not allowed, finishes the cue; a 20 ms publish builds a TimerSnapshot under the lock and raises
 * SnapshotUpdated and StateColorChanged after releasing it. LoadCue installs a cue and clears the
 * clock. Start, Pause, Resume, Stop, Reset and SetTime then move the status and the offset. Every
 * mutable field is guarded by _lock because control calls and both timer callbacks arrive on
 * different threads.
 */
using System.Diagnostics;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;

namespace CueTimer.Core.Engine;

/// <summary>
/// High-precision timer engine that publishes snapshots at a fixed rate.
/// Elapsed time is measured with Stopwatch (<see cref="Stopwatch"/>).
/// </summary>
public sealed class TimerEngine : ITimerEngine
{
    /// <summary>
    /// Serialises public control calls with both timer callbacks, which run on thread-pool threads
    /// and can overlap each other.
    /// </summary>
    private readonly object _lock = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly System.Threading.Timer _internalTimer;
    private readonly System.Threading.Timer _publishTimer;

    private Cue? _currentCue;
    private int _currentCueIndex;
    private int _totalCues;
    private string? _nextCueName;
    /// <summary>
    /// SetTime can make this negative or larger than the duration. Finishing a countdown pins it to
    /// exactly the duration.
    /// </summary>
    private TimeSpan _baseOffset = TimeSpan.Zero; // accumulated pause elapsed
    private TimerSnapshot _currentSnapshot = TimerSnapshot.Empty;
    private TimerStatus _status = TimerStatus.Idle;
    private CueStateColor _lastStateColor = CueStateColor.Normal;
    private string _overlayMessage = string.Empty;
    /// <summary>
    /// Ensures CueReachedZero is raised at most once per run. LoadCue, Start and Reset clear it.
    /// </summary>
    private bool _zeroFired;
    /// <summary>
    /// BuildSnapshot measures the end-effect window from this wall-clock moment.
    /// </summary>
    private DateTime? _zeroReachedAtUtc;
    /// <summary>
    /// Length of the blink and invert window that follows zero.
    /// </summary>
    private const double EndEffectSeconds = 5.0;

    public TimerSnapshot CurrentSnapshot
    {
        get { lock (_lock) return _currentSnapshot; }
    }

    public TimerStatus Status
    {
        get { lock (_lock) return _status; }
    }

    public event EventHandler<TimerSnapshot>? SnapshotUpdated;
    public event EventHandler<Cue>? CueFinished;
    public event EventHandler<Cue>? CueReachedZero;
    public event EventHandler<CueStateColor>? StateColorChanged;

    public TimerEngine()
    {
        // Internal tick at 10ms (100Hz effective). Timer.Change drift is fine, Stopwatch is source of truth.
        _internalTimer = new System.Threading.Timer(_ => InternalTick(), null, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10));

        // Publish at ~50Hz
        _publishTimer = new System.Threading.Timer(_ => PublishSnapshot(), null, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20));
    }

    /// <summary>
    /// Leaves the status Idle and keeps the overlay message. It also forgets the remembered colour,
    /// so the next publish compares against Normal.
    /// </summary>
    public void LoadCue(Cue cue, int cueIndex, int totalCues, string? nextCueName)
    {
        lock (_lock)
        {
            _currentCue = cue;
            _currentCueIndex = cueIndex;
            _totalCues = totalCues;
            _nextCueName = nextCueName;
            _stopwatch.Reset();
            _baseOffset = TimeSpan.Zero;
            _status = TimerStatus.Idle;
            _lastStateColor = CueStateColor.Normal;
            _zeroFired = false;
            _zeroReachedAtUtc = null;
        }
    }

    /// <summary>
    /// Ignored without a cue or while already running. From Paused, Stopped or Finished it restarts
    /// from zero and discards the offset; Resume is the call that continues a pause.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_currentCue == null) return;
            if (_status == TimerStatus.Running) return;
            _stopwatch.Restart();
            _baseOffset = TimeSpan.Zero;
            _status = TimerStatus.Running;
            _zeroFired = false;
            _zeroReachedAtUtc = null;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (_status != TimerStatus.Running) return;
            // Banks the span run so far, so Resume can restart the stopwatch from zero without
            // losing time.
            _baseOffset += _stopwatch.Elapsed;
            _stopwatch.Stop();
            _status = TimerStatus.Paused;
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            if (_status != TimerStatus.Paused) return;
            // Restart zeroes the stopwatch, because the paused total already lives in _baseOffset.
            _stopwatch.Restart();
            _status = TimerStatus.Running;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Fold the running span in, as Pause does, so Stopped keeps the elapsed time.
            if (_stopwatch.IsRunning) _baseOffset += _stopwatch.Elapsed;
            _stopwatch.Stop();
            _status = TimerStatus.Stopped;
        }
    }

    /// <summary>
    /// Unlike LoadCue, keeps the cue, its indices and the last state colour.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _stopwatch.Reset();
            _baseOffset = TimeSpan.Zero;
            _status = TimerStatus.Idle;
            _zeroFired = false;
            _zeroReachedAtUtc = null;
        }
    }

    public void SetTime(TimeSpan time)
    {
        lock (_lock)
        {
            if (_currentCue == null) return;

            // The live span is subtracted because it keeps being added on top of the offset
            // afterwards.
            var runningElapsed = _stopwatch.IsRunning ? _stopwatch.Elapsed : TimeSpan.Zero;
            if (_currentCue.Mode == CueMode.Countdown)
            {
                // Solves Duration - (offset + running) = time. Example: for a 10 min cue set to 3
                // min with 1 min already running, the offset becomes 6 min, so 3 min remains.
                _baseOffset = _currentCue.Duration - time - runningElapsed;
            }
            else
            {
                // Count-up modes solve offset + running = time.
                _baseOffset = time - runningElapsed;
            }
        }
    }

    public void SetOverlayMessage(string message)
    {
        lock (_lock) { _overlayMessage = message; }
    }

    public void ClearOverlayMessage()
    {
        lock (_lock) { _overlayMessage = string.Empty; }
    }

    // ---- internal ----

    private void InternalTick()
    {
        if (_disposed) return;

        lock (_lock)
        {
            // Only a running cue advances. Non-countdown modes never reach zero or finish here.
            if (_status != TimerStatus.Running || _currentCue == null) return;

            var totalElapsed = _baseOffset + _stopwatch.Elapsed;
            if (_currentCue.Mode == CueMode.Countdown)
            {
                var remaining = _currentCue.Duration - totalElapsed;

                // Fire CueReachedZero exactly once per cue when countdown crosses zero
                if (!_zeroFired && remaining <= TimeSpan.Zero)
                {
                    _zeroFired = true;
                    _zeroReachedAtUtc = DateTime.UtcNow;
                    var zeroCue = _currentCue;
                    // Raised on the thread pool, so handlers run without _lock held and don't
                    // stall the tick.
                    _ = Task.Run(() => CueReachedZero?.Invoke(this, zeroCue));
                }

                // When overrun is allowed, the countdown keeps going negative and BuildSnapshot
                // flags IsOverrun instead.
                if (!_currentCue.AllowOverrun && remaining <= TimeSpan.Zero)
                {
                    // Pins elapsed to the duration and stops the clock, so the display holds
                    // exactly zero. A stopped stopwatch's span is ignored by BuildSnapshot.
                    _baseOffset = _currentCue.Duration;
                    _stopwatch.Stop();
                    _status = TimerStatus.Finished;
                    var finishedCue = _currentCue;
                    _ = Task.Run(() => CueFinished?.Invoke(this, finishedCue));
                }
            }
        }
    }

    private void PublishSnapshot()
    {
        if (_disposed) return;

        TimerSnapshot snapshot;
        CueStateColor currentColor;
        bool colorChanged;

        lock (_lock)
        {
            snapshot = BuildSnapshot();
            currentColor = snapshot.StateColor;
            // Compared and written under the lock, so LoadCue's reset and an overlapping publish
            // can't interleave with it.
            colorChanged = currentColor != _lastStateColor;
            _lastStateColor = currentColor;
        }

        _currentSnapshot = snapshot;
        // Handlers run after the lock is released, so other threads can keep driving the engine
        // meanwhile.
        SnapshotUpdated?.Invoke(this, snapshot);

        if (colorChanged)
        {
            StateColorChanged?.Invoke(this, currentColor);
        }
    }

    private TimerSnapshot BuildSnapshot()
    {
        // A stopped stopwatch's span is either folded into _baseOffset already (Pause, Stop) or
        // replaced by it (finish), so adding it again would double-count.
        var totalElapsed = _baseOffset + (_stopwatch.IsRunning ? _stopwatch.Elapsed : TimeSpan.Zero);
        var cue = _currentCue;

        // Without a cue, the snapshot is a zeroed countdown that still carries status, overlay and
        // cue count.
        if (cue == null)
        {
            return new TimerSnapshot
            {
                Status = _status,
                StateColor = CueStateColor.Normal,
                Mode = CueMode.Countdown,
                DisplayTime = TimeSpan.Zero,
                Elapsed = TimeSpan.Zero,
                OverlayMessage = _overlayMessage,
                CurrentCueIndex = 0,
                TotalCues = _totalCues
            };
        }

        TimeSpan displayTime;
        bool isOverrun = false;

        switch (cue.Mode)
        {
            case CueMode.Countdown:
                displayTime = cue.Duration - totalElapsed;
                // A negative remaining time means the countdown has passed zero; this drives the
                // Overrun colour and zero progress.
                if (displayTime < TimeSpan.Zero) { isOverrun = true; }
                break;
            case CueMode.CountUp:
            case CueMode.Stopwatch:
                displayTime = totalElapsed;
                break;
            case CueMode.TimeOfDay:
                // Local wall-clock time; the stopwatch plays no part.
                displayTime = DateTime.Now.TimeOfDay;
                totalElapsed = displayTime; // for TimeOfDay, elapsed = time of day
                break;
            default:
                displayTime = totalElapsed;
                break;
        }

        var stateColor = ComputeStateColor(cue, displayTime, isOverrun);

        // Cue End Effects
        double progress = ComputeProgress(cue, totalElapsed, isOverrun);
        bool blinkHidden = false;
        bool invert = false;

        // For 5 s after zero, BlinkOnEnd hides the text in the second half of each second, and
        // InvertOnEnd inverts throughout.
        if (_zeroReachedAtUtc.HasValue)
        {
            var sinceZero = (DateTime.UtcNow - _zeroReachedAtUtc.Value).TotalSeconds;
            if (sinceZero >= 0 && sinceZero < EndEffectSeconds)
            {
                if (cue.BlinkOnEnd)
                    blinkHidden = (int)(sinceZero * 2) % 2 == 1;
                if (cue.InvertOnEnd)
                    invert = true;
            }
        }

        return new TimerSnapshot
        {
            Status = _status,
            StateColor = stateColor,
            Mode = cue.Mode,
            DisplayTime = displayTime,
            Elapsed = totalElapsed,
            CueName = cue.Name,
            Subtitle = cue.Subtitle,
            OverlayMessage = _overlayMessage,
            CurrentCueIndex = _currentCueIndex,
            TotalCues = _totalCues,
            NextCueName = _nextCueName,
            IsOverrun = isOverrun,
            BlinkTextHidden = blinkHidden,
            InvertColors = invert,
            Progress = progress,
            TotalRemaining = TotalRemainingEstimate(totalElapsed)
        };
    }

    private static double ComputeProgress(Cue cue, TimeSpan elapsed, bool isOverrun)
    {
        // A zero or negative duration yields 0, which avoids dividing by zero.
        if (cue.Duration <= TimeSpan.Zero) return 0.0;

        return cue.Mode switch
        {
            CueMode.Countdown => isOverrun ? 0.0 : Math.Clamp(1.0 - (elapsed / cue.Duration), 0.0, 1.0),
            CueMode.CountUp or CueMode.Stopwatch => Math.Clamp(elapsed / cue.Duration, 0.0, 1.0),
            _ => 0.0
        };
    }

    private static CueStateColor ComputeStateColor(Cue cue, TimeSpan displayTime, bool isOverrun)
    {
        // Critical is tested before Warning. With warning at 60 s and critical at 10 s, 5 s left
        // shows Critical and 30 s shows Warning.
        if (isOverrun) return CueStateColor.Overrun;
        if (cue.Mode == CueMode.Countdown)
        {
            if (displayTime <= cue.CriticalThreshold) return CueStateColor.Critical;
            if (displayTime <= cue.WarningThreshold) return CueStateColor.Warning;
        }
        return CueStateColor.Normal;
    }

    private TimeSpan TotalRemainingEstimate(TimeSpan currentElapsed)
    {
        if (_currentCue == null) return TimeSpan.Zero;
        if (_currentCue.Mode != CueMode.Countdown) return TimeSpan.Zero;
        // Covers only the current cue's countdown and goes negative during overrun.
        return _currentCue.Duration - currentElapsed;
    }

    private bool _disposed;

    /// <summary>
    /// Repeat calls do nothing. Afterwards both timer callbacks return early on _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _internalTimer.Dispose();
        _publishTimer.Dispose();
        _stopwatch.Stop();
    }
}
