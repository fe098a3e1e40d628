/*
 * Holds a named list of cues with a generated string id and UTC creation and modification times;
 * NextCueId starts at 0.
 */
namespace CueTimer.Core.Models;

public class RundownModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Untitled Rundown";
    public List<Cue> Cues { get; set; } = new();
    public int NextCueId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
}
