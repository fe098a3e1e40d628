/*
 * Drives a countdown engine and polls its snapshot until an expected status or colour appears. The
 * test starts, pauses and resumes the timer, jumps its time near each threshold, then stops it.
 * Along the way it checks that the display time freezes while paused and after stopping.
 */
using CueTimer.Core.Engine;
using CueTimer.Core.Models;

namespace CueTimer.Tests;

public class TimerEngineTests
{
    /// <summary>
    /// Wraps the snapshot in a completed task to fit Poll.Until, which gives up after three
    /// seconds.
    /// </summary>
    private static Task<TimerSnapshot> WaitFor(TimerEngine engine, Func<TimerSnapshot, bool> condition)
        => Poll.Until(() => Task.FromResult(engine.CurrentSnapshot), condition);

    [Fact]
    public async Task Countdown_runs_pauses_resumes_stops_and_changes_colour()
    {
        using var engine = new TimerEngine();
        // Wide windows between the thresholds, so a busy machine's pauses can't skip a colour.
        var cue = new Cue
        {
            Name = "Opening",
            Duration = TimeSpan.FromSeconds(10),
            WarningThreshold = TimeSpan.FromSeconds(6),
            CriticalThreshold = TimeSpan.FromSeconds(3)
        };
        engine.LoadCue(cue, 0, 1, null);

        engine.Start();
        await Task.Delay(100);
        engine.Pause();
        var paused = await WaitFor(engine, s => s.Status == TimerStatus.Paused);
        await Task.Delay(150);
        Assert.Equal(paused.DisplayTime, engine.CurrentSnapshot.DisplayTime);
        Assert.True(paused.DisplayTime < cue.Duration);
        Assert.Equal(CueStateColor.Normal, paused.StateColor);

        // Each threshold is brought 100 ms away, then passed by running time.
        engine.Resume();
        // Setting 6.1 s remaining leaves 100 ms of running before the 6 s warning threshold.
        engine.SetTime(cue.WarningThreshold + TimeSpan.FromMilliseconds(100));
        await WaitFor(engine, s => s.StateColor == CueStateColor.Warning);
        engine.SetTime(cue.CriticalThreshold + TimeSpan.FromMilliseconds(100));
        await WaitFor(engine, s => s.StateColor == CueStateColor.Critical);

        engine.Stop();
        var stopped = await WaitFor(engine, s => s.Status == TimerStatus.Stopped);
        await Task.Delay(100);
        Assert.Equal(stopped.DisplayTime, engine.CurrentSnapshot.DisplayTime);
        // The stopped time must lie in (0, 3 s], so it holds where critical was reached instead of
        // going to zero or back to the full 10 s.
        Assert.True(stopped.DisplayTime > TimeSpan.Zero && stopped.DisplayTime <= cue.CriticalThreshold);
    }
}
