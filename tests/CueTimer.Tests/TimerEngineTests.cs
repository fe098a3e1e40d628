using CueTimer.Core.Engine;
using CueTimer.Core.Models;

namespace CueTimer.Tests;

public class TimerEngineTests
{
    private static TimerSnapshot WaitFor(TimerEngine engine, Func<TimerSnapshot, bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < deadline)
        {
            var snapshot = engine.CurrentSnapshot;
            if (condition(snapshot)) return snapshot;
            Thread.Sleep(10);
        }
        throw new TimeoutException("The engine never published the expected snapshot.");
    }

    [Fact]
    public void Countdown_runs_pauses_resumes_stops_and_changes_colour()
    {
        using var engine = new TimerEngine();
        var cue = new Cue
        {
            Name = "Opening",
            Duration = TimeSpan.FromSeconds(2),
            WarningThreshold = TimeSpan.FromSeconds(1.4),
            CriticalThreshold = TimeSpan.FromSeconds(0.8)
        };
        engine.LoadCue(cue, 0, 1, null);

        engine.Start();
        Thread.Sleep(100);

        engine.Pause();
        var paused = WaitFor(engine, s => s.Status == TimerStatus.Paused);
        Thread.Sleep(150);
        Assert.Equal(paused.DisplayTime, engine.CurrentSnapshot.DisplayTime);
        Assert.True(paused.DisplayTime < cue.Duration);
        Assert.Equal(CueStateColor.Normal, paused.StateColor);

        engine.Resume();
        WaitFor(engine, s => s.StateColor == CueStateColor.Warning);
        WaitFor(engine, s => s.StateColor == CueStateColor.Critical);

        engine.Stop();
        var stopped = WaitFor(engine, s => s.Status == TimerStatus.Stopped);
        Thread.Sleep(100);
        Assert.Equal(stopped.DisplayTime, engine.CurrentSnapshot.DisplayTime);
        Assert.True(stopped.DisplayTime <= cue.CriticalThreshold);
        Assert.True(stopped.DisplayTime > TimeSpan.Zero);
    }
}
