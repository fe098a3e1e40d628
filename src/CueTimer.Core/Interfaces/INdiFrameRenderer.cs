using CueTimer.Core.Models;

namespace CueTimer.Core.Interfaces;

/// <summary>
/// Renders a frame of timer state into raw BGRA pixel data for NDI output.
/// Completely decoupled from NDI — just produces a byte array.
/// </summary>
public interface INdiFrameRenderer
{
    /// <summary>
    /// Render a frame. Returns BGRA byte array of size width*height*4.
    /// </summary>
    byte[] RenderFrame(TimerSnapshot snapshot, OutputSettings settings, int width, int height, bool transparentBackground = false);
}
