/*
 * Holds the ordered cue list and a current index, which is kept on a cue or at 0 when there are
 * none. Edits go through Edit, which clamps the index and raises RundownChanged. Navigation goes
 * through MoveTo, which ignores out-of-range targets and raises CurrentCueChanged. Loading,
 * importing and NewRundown replace the cues and go through Reloaded, which resets to the first
 * cue. JSON files hold the whole model; CSV holds only the cue fields that SavedFields picks by
 * reflection.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic.FileIO;

namespace CueTimer.Services.Rundown;

/// <summary>
/// The list of cues with the current position. Saved and loaded as the <see cref="RundownModel"/>
/// in JSON; exported and imported as JSON or as CSV (a header row, then one row per cue).
/// </summary>
public sealed class RundownManager : IRundownManager
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>The cue fields that are saved: the JSON ones, and the CSV columns.</summary>
    private static readonly PropertyInfo[] SavedFields = typeof(Cue).GetProperties()
        .Where(p => p.CanWrite && !p.IsDefined(typeof(JsonIgnoreAttribute)))
        .ToArray();

    private readonly ILogger<RundownManager> _logger;
    /// <summary>
    /// The file last loaded or saved; SaveAsync reuses it when called with no path.
    /// </summary>
    private string? _path;

    public RundownModel Rundown { get; private set; } = new();
    public int CurrentIndex { get; private set; }
    public Cue? CurrentCue => CueAt(CurrentIndex);
    public Cue? NextCue => CueAt(CurrentIndex + 1);

    public event EventHandler<Cue>? CurrentCueChanged;
    public event EventHandler? RundownChanged;

    public RundownManager(ILogger<RundownManager> logger) => _logger = logger;

    // ── Editing ───────────────────────────────────────────────────────────────

    public void AddCue(Cue cue) => Edit(() => Rundown.Cues.Add(cue));

    public void InsertCue(int index, Cue cue) => Edit(() => Rundown.Cues.Insert(index, cue));

    public void RemoveCue(string cueId)
    {
        var index = IndexOf(cueId);
        if (index >= 0) Edit(() => Rundown.Cues.RemoveAt(index));
    }

    public void DuplicateCue(string cueId)
    {
        var index = IndexOf(cueId);
        // The copy is inserted directly after the original.
        if (index >= 0) Edit(() => Rundown.Cues.Insert(index + 1, Rundown.Cues[index].Clone()));
    }

    public void MoveCue(int fromIndex, int toIndex)
    {
        // The cue is read before it is removed, and toIndex refers to the list after removal:
        // moving index 3 to 0 in A,B,C,D gives D,A,B,C.
        var cue = Rundown.Cues[fromIndex];
        Edit(() =>
        {
            Rundown.Cues.RemoveAt(fromIndex);
            Rundown.Cues.Insert(toIndex, cue);
        });
    }

    public void UpdateCue(Cue cue)
    {
        var index = IndexOf(cue.Id);
        if (index >= 0) Edit(() => Rundown.Cues[index] = cue);
    }

    private void Edit(Action change)
    {
        change();
        // Keeps the index on a cue after removals: with four cues and index 3, removing one clamps
        // it to 2, and an empty list clamps to 0. Edit raises no CurrentCueChanged even when the
        // current cue changes.
        CurrentIndex = Math.Clamp(CurrentIndex, 0, Math.Max(0, Rundown.Cues.Count - 1));
        Rundown.ModifiedAt = DateTime.UtcNow;
        RundownChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── Navigation ────────────────────────────────────────────────────────────

    public bool GoNext() => MoveTo(CurrentIndex + 1);

    public bool GoPrevious() => MoveTo(CurrentIndex - 1);

    public void GoTo(int index) => MoveTo(index);

    public void GoTo(string cueId) => MoveTo(IndexOf(cueId));

    private bool MoveTo(int index)
    {
        var cue = CueAt(index);
        // Out-of-range indexes, including -1 from an unknown id, leave the position as it was and
        // raise nothing.
        if (cue is null) return false;
        CurrentIndex = index;
        CurrentCueChanged?.Invoke(this, cue);
        return true;
    }

    public TimeSpan GetTotalRemaining(TimeSpan currentElapsed)
    {
        if (CurrentCue is not { } current) return TimeSpan.Zero;
        // Sums the durations of all cues after the current one: with cues of 10, 5 and 3 minutes,
        // at the second cue with 1 minute elapsed, 5 − 1 + 3 gives 7 minutes.
        var after = Rundown.Cues.Skip(CurrentIndex + 1).Aggregate(TimeSpan.Zero, (sum, c) => sum + c.Duration);
        return current.Duration - currentElapsed + after;
    }

    private Cue? CueAt(int index) => index >= 0 && index < Rundown.Cues.Count ? Rundown.Cues[index] : null;

    private int IndexOf(string cueId) => Rundown.Cues.FindIndex(c => c.Id == cueId);

    // ── Files ─────────────────────────────────────────────────────────────────

    public async Task SaveAsync(string? path = null)
    {
        // An explicit path wins, then the remembered one; with neither, saving throws.
        path ??= _path ?? throw new InvalidOperationException("The rundown has not been loaded from or saved to a file yet.");
        await ExportJsonAsync(path);
        // The path is remembered only after the write succeeded.
        _path = path;
    }

    public async Task LoadAsync(string path)
    {
        Rundown = await ReadJsonAsync(path);
        _path = path;
        _logger.LogInformation("Rundown loaded from {Path}: {Count} cues", path, Rundown.Cues.Count);
        Reloaded();
    }

    public Task ExportJsonAsync(string path)
        => File.WriteAllTextAsync(path, JsonSerializer.Serialize(Rundown, JsonOpts));

    /// <summary>
    /// Only the cues are taken from the file; the rest of the current model and the remembered path
    /// stay.
    /// </summary>
    public async Task ImportJsonAsync(string path) => ReplaceCues((await ReadJsonAsync(path)).Cues);

    public Task ExportCsvAsync(string path)
    {
        var rows = Rundown.Cues
            .Select(cue => SavedFields.Select(p => Converter(p).ConvertToInvariantString(p.GetValue(cue)) ?? ""))
            .Prepend(SavedFields.Select(p => p.Name));
        return File.WriteAllLinesAsync(path, rows.Select(row => string.Join(',', row.Select(QuoteCsv))));
    }

    public Task ImportCsvAsync(string path)
    {
        using var parser = new TextFieldParser(path)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(",");
        // An empty file yields no columns and so no cues.
        var header = parser.EndOfData ? Array.Empty<string>() : parser.ReadFields()!;
        // Header names that match no saved field map to null, and that column is skipped on every
        // row.
        var columns = header.Select(name => SavedFields.FirstOrDefault(p => p.Name == name)).ToArray();

        var cues = new List<Cue>();
        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields()!;
            var cue = new Cue();
            // Rows shorter or longer than the header are cut to the common length; fields that are
            // missing keep the new Cue's defaults.
            for (var i = 0; i < Math.Min(fields.Length, columns.Length); i++)
                columns[i]?.SetValue(cue, Converter(columns[i]!).ConvertFromInvariantString(fields[i]));
            cues.Add(cue);
        }

        ReplaceCues(cues);
        return Task.CompletedTask;
    }

    public void NewRundown()
    {
        Rundown = new RundownModel();
        Reloaded();
    }

    private static async Task<RundownModel> ReadJsonAsync(string path)
        => JsonSerializer.Deserialize<RundownModel>(await File.ReadAllTextAsync(path), JsonOpts) ?? new RundownModel();

    private void ReplaceCues(List<Cue> cues)
    {
        Rundown.Cues = cues;
        Rundown.ModifiedAt = DateTime.UtcNow;
        Reloaded();
    }

    /// <summary>Back to the first cue after the rundown's cues were replaced.</summary>
    private void Reloaded()
    {
        CurrentIndex = 0;
        RundownChanged?.Invoke(this, EventArgs.Empty);
        // Raised only when the new rundown has a first cue.
        if (CurrentCue is { } cue) CurrentCueChanged?.Invoke(this, cue);
    }

    private static TypeConverter Converter(PropertyInfo property) => TypeDescriptor.GetConverter(property.PropertyType);

    private static string QuoteCsv(string field)
        => field.IndexOfAny([',', '"', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
}
