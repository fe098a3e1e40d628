/*
 * Defines an ordered cue list with a current position. It covers editing by id or index,
 * navigation where GoNext and GoPrevious return a bool, a remaining-time estimate from the current
 * elapsed time, and saving, loading and JSON or CSV import and export.
 */
using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

public interface IRundownManager
{
    RundownModel Rundown { get; }
    int CurrentIndex { get; }
    Cue? CurrentCue { get; }
    Cue? NextCue { get; }

    event EventHandler<Cue>? CurrentCueChanged;
    event EventHandler? RundownChanged;

    void AddCue(Cue cue);
    void InsertCue(int index, Cue cue);
    void RemoveCue(string cueId);
    void DuplicateCue(string cueId);
    void MoveCue(int fromIndex, int toIndex);
    void UpdateCue(Cue cue);

    bool GoNext();
    bool GoPrevious();
    void GoTo(int index);
    void GoTo(string cueId);

    TimeSpan GetTotalRemaining(TimeSpan currentElapsed);

    Task SaveAsync(string? path = null);
    Task LoadAsync(string path);
    Task ExportJsonAsync(string path);
    Task ImportJsonAsync(string path);
    Task ExportCsvAsync(string path);
    Task ImportCsvAsync(string path);
    void NewRundown();
}
