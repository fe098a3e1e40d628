using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

public interface ISoundService
{
    /// <summary>Global sound library. Referenced by OscMapping actions and SoundPad.</summary>
    IReadOnlyList<SoundEntry> Library { get; }

    /// <summary>Play a sound by library name.</summary>
    void Play(string name);

    /// <summary>Play directly from a file path (not stored in library).</summary>
    void PlayPath(string path);

    /// <summary>Stop all currently playing sounds.</summary>
    void Stop();

    /// <summary>Import a file into the library.</summary>
    SoundEntry AddFromFile(string path);

    /// <summary>Remove a sound from the library by name.</summary>
    void Remove(string name);
}
