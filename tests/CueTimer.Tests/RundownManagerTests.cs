/*
 * Tests RundownManager in memory and through files in a fresh temporary folder, which is deleted
 * with its contents after each test. Cue builds a cue from a name and minutes, and Names lists the
 * cue names in order for comparison.
 */
using CueTimer.Core.Models;
using CueTimer.Services.Rundown;
using Microsoft.Extensions.Logging.Abstractions;

namespace CueTimer.Tests;

public class RundownManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cuetimer-rundown-").FullName;
    private readonly RundownManager _rundown = new(NullLogger<RundownManager>.Instance);

    public void Dispose() => Directory.Delete(_dir, true);

    private static Cue Cue(string name, int minutes) => new() { Name = name, Duration = TimeSpan.FromMinutes(minutes) };

    private string[] Names() => _rundown.Rundown.Cues.Select(c => c.Name).ToArray();

    [Fact]
    public void Editing_inserts_duplicates_moves_removes_and_updates_by_id()
    {
        var a = Cue("A", 1);
        var b = Cue("B", 2);
        // Counts RundownChanged: two adds, the insert, the duplicate, the move, the update and two
        // removals make 8; GoTo raises none.
        var changes = 0;
        _rundown.RundownChanged += (_, _) => changes++;

        _rundown.AddCue(a);
        _rundown.AddCue(b);
        _rundown.InsertCue(1, Cue("C", 3));
        Assert.Equal(["A", "C", "B"], Names());

        _rundown.DuplicateCue(a.Id);
        // The assertions expect the copy to get a new Id and a "(copy)" name suffix.
        Assert.Equal(["A", "A (copy)", "C", "B"], Names());
        Assert.NotEqual(a.Id, _rundown.Rundown.Cues[1].Id);

        _rundown.MoveCue(3, 0);
        Assert.Equal(["B", "A", "A (copy)", "C"], Names());

        _rundown.UpdateCue(new Cue { Id = b.Id, Name = "B2" });
        Assert.Equal(["B2", "A", "A (copy)", "C"], Names());

        // At index 3, removing that cue clamps the index to 2; removing A at index 1 then leaves
        // two cues and clamps it to 1.
        _rundown.GoTo(3);
        _rundown.RemoveCue(_rundown.Rundown.Cues[3].Id);
        _rundown.RemoveCue(a.Id);
        Assert.Equal(["B2", "A (copy)"], Names());
        Assert.Equal(1, _rundown.CurrentIndex);
        Assert.Equal(8, changes);
    }

    [Fact]
    public void Navigation_stops_at_both_ends_and_follows_go_to()
    {
        var changed = new List<string>();
        _rundown.CurrentCueChanged += (_, cue) => changed.Add(cue.Name);
        _rundown.AddCue(Cue("A", 1));
        _rundown.AddCue(Cue("B", 1));
        var c = Cue("C", 1);
        _rundown.AddCue(c);

        // AddCue raises no CurrentCueChanged, so only the moves to B, C and A are recorded.
        Assert.False(_rundown.GoPrevious());
        Assert.True(_rundown.GoNext());
        Assert.Equal("B", _rundown.CurrentCue!.Name);
        Assert.Equal("C", _rundown.NextCue!.Name);

        _rundown.GoTo(c.Id);
        Assert.False(_rundown.GoNext());
        Assert.Null(_rundown.NextCue);
        // Index 7 and an unknown id are out of range and leave the position at 2.
        _rundown.GoTo(7);
        _rundown.GoTo("unknown");
        Assert.Equal(2, _rundown.CurrentIndex);

        _rundown.GoTo(0);
        Assert.Equal(["B", "C", "A"], changed);
    }

    [Fact]
    public void Total_remaining_is_the_rest_of_the_current_cue_plus_the_cues_after_it()
    {
        _rundown.AddCue(Cue("A", 10));
        _rundown.AddCue(Cue("B", 5));
        _rundown.AddCue(Cue("C", 3));
        _rundown.GoNext();

        // 5 − 1 + 3 = 7 minutes.
        Assert.Equal(TimeSpan.FromMinutes(7), _rundown.GetTotalRemaining(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public async Task Save_and_load_round_trip_and_save_reuses_the_remembered_path()
    {
        var path = Path.Combine(_dir, "show.json");
        _rundown.AddCue(new Cue { Name = "Walk-in", Mode = CueMode.CountUp, Duration = TimeSpan.FromSeconds(90) });
        _rundown.AddCue(Cue("Keynote", 20));
        // Moving to the second cue before saving does not carry over, because LoadAsync resets to
        // index 0.
        _rundown.GoNext();
        await _rundown.SaveAsync(path);

        var loaded = new RundownManager(NullLogger<RundownManager>.Instance);
        Cue? current = null;
        loaded.CurrentCueChanged += (_, cue) => current = cue;
        await loaded.LoadAsync(path);
        Assert.Equal(0, loaded.CurrentIndex);
        Assert.Equal("Walk-in", current?.Name);
        Assert.Equal(CueMode.CountUp, current?.Mode);
        Assert.Equal(TimeSpan.FromSeconds(90), current?.Duration);

        loaded.AddCue(Cue("Q&A", 15));
        // With no path, the save reuses the one LoadAsync remembered.
        await loaded.SaveAsync();
        var again = new RundownManager(NullLogger<RundownManager>.Instance);
        await again.LoadAsync(path);
        Assert.Equal(["Walk-in", "Keynote", "Q&A"], again.Rundown.Cues.Select(c => c.Name));
    }

    [Fact]
    public async Task Csv_export_imports_back_with_commas_quotes_and_line_breaks()
    {
        var path = Path.Combine(_dir, "show.csv");
        var source = new Cue
        {
            Name = "Panel, \"live\"",
            Notes = "line one\nline two",
            Mode = CueMode.Stopwatch,
            Duration = TimeSpan.FromSeconds(75),
            AutoNext = true
        };
        _rundown.AddCue(source);
        _rundown.AddCue(Cue("Close", 2));
        await _rundown.ExportCsvAsync(path);

        var imported = new RundownManager(NullLogger<RundownManager>.Instance);
        await imported.ImportCsvAsync(path);

        Assert.Equal(["Panel, \"live\"", "Close"], imported.Rundown.Cues.Select(c => c.Name));
        var cue = imported.Rundown.Cues[0];
        // Comparing Id shows that the Id column survives the round trip.
        Assert.Equal((source.Id, source.Notes, source.Mode, source.Duration, source.AutoNext),
            (cue.Id, cue.Notes, cue.Mode, cue.Duration, cue.AutoNext));
    }
}
