/*
 * Draws one output frame with WPF and returns it as raw pixels. Render builds a DrawingVisual with
 * the background, a centred timer, an optional cue title above it, subtitle or overlay text, a
 * status label and a progress bar, then rasterises it into a RenderTargetBitmap and copies out
 * width*height*4 bytes. Every size is scaled from a 1080-line reference by height/1080, and text
 * is laid out inside a safe area inset by SafeAreaPercent on each side. Colours come from strings
 * in the settings, through ParseBrush or GetTimerColor. RenderFrame forwards to the static Render,
 * so the interface call and the mock's direct call run the same drawing code.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueTimer.Core.Interfaces;
using CueTimer.Core.Models;

namespace CueTimer.Services.Ndi;

/// <summary>
/// Rendering logic used by the mock NDI service, and the frame renderer of the real one.
/// Draws the timer, cue name, subtitle, status label, and progress bar
/// into a BGRA pixel buffer.
/// </summary>
public sealed class NdiRenderer : INdiFrameRenderer
{
    public byte[] RenderFrame(TimerSnapshot snapshot, OutputSettings settings, int width, int height, bool transparentBackground = false)
        => Render(snapshot, settings, width, height, transparentBackground);

    public static byte[] Render(TimerSnapshot snapshot, OutputSettings settings, int width, int height, bool transparentBackground = false)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Background
            var bg = transparentBackground ? Brushes.Transparent : ParseBrush(settings.BackgroundColor);
            // The whole frame is filled first; with transparentBackground a transparent brush is
            // used, so only the elements drawn afterwards are opaque.
            dc.DrawRectangle(bg, null, new Rect(0, 0, width, height));

            // Safe area
            double safeX = width  * (settings.SafeAreaPercent / 100.0);
            // With SafeAreaPercent 5 on a 1920×1080 frame, safeX is 96 and safeY is 54, which
            // leaves a 1728×972 region centred in the frame.
            double safeY = height * (settings.SafeAreaPercent / 100.0);
            double safeW = width  - safeX * 2;
            double safeH = height - safeY * 2;

            // Timer color
            var timerBrush = new SolidColorBrush(GetTimerColor(snapshot, settings));

            // Format text
            string timerStr = FormatTime(snapshot, settings);
            var typeface = new Typeface(
                new FontFamily(settings.FontFamily),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // Font sizes are given for 1080 lines: a TimerFontSize of 200 becomes about 133.3 at
            // height 720.
            double fontSize = settings.TimerFontSize * (height / 1080.0);
            var formattedTimer = new FormattedText(
                timerStr, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, fontSize, timerBrush,
                VisualTreeHelper.GetDpi(visual).PixelsPerDip);

            // The timer is centred in the safe area using its measured width and height.
            double timerX = safeX + (safeW - formattedTimer.Width) / 2;
            double timerY = safeY + (safeH - formattedTimer.Height) / 2;

            // Offset up if cue name shown
            if (settings.ShowCueTitle && !string.IsNullOrEmpty(snapshot.CueName))
                timerY -= formattedTimer.Height * 0.25;

            dc.DrawText(formattedTimer, new Point(timerX, timerY));

            // Cue name
            if (settings.ShowCueTitle && !string.IsNullOrEmpty(snapshot.CueName))
            {
                var titleTf = new Typeface(new FontFamily(settings.FontFamily),
                    FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                double titleSize = settings.TitleFontSize * (height / 1080.0);
                var formattedTitle = new FormattedText(
                    snapshot.CueName, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, titleTf, titleSize,
                    ParseBrush(settings.TitleColor),
                    VisualTreeHelper.GetDpi(visual).PixelsPerDip);
                double titleX = safeX + (safeW - formattedTitle.Width) / 2;
                // The title sits directly above the timer, with a 10-unit gap scaled by height
                // between its bottom and the timer's top.
                double titleY = timerY - formattedTitle.Height - 10 * (height / 1080.0);
                dc.DrawText(formattedTitle, new Point(titleX, titleY));
            }

            // Subtitle or overlay
            string? subtitle = !string.IsNullOrEmpty(snapshot.OverlayMessage) ? snapshot.OverlayMessage : (settings.ShowSubtitle ? snapshot.Subtitle : null);
            if (!string.IsNullOrEmpty(subtitle))
            {
                var subTf = new Typeface(new FontFamily(settings.FontFamily),
                    FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                double subSize = settings.OverlayFontSize * (height / 1080.0);
                var formattedSub = new FormattedText(
                    subtitle, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, subTf, subSize,
                    ParseBrush(settings.SubtitleColor),
                    VisualTreeHelper.GetDpi(visual).PixelsPerDip);

                double subX = safeX + (safeW - formattedSub.Width) / 2;
                // "Top" uses the safe area's top edge, and "Center" centres on the full frame
                // height rather than the safe area. Any other value, including null, places the
                // text at the bottom of the safe area.
                double subY = settings.OverlayPosition switch
                {
                    "Top"    => safeY,
                    "Center" => (height - formattedSub.Height) / 2.0,
                    _        => safeY + safeH - formattedSub.Height
                };
                dc.DrawText(formattedSub, new Point(subX, subY));
            }

            // Status label (PAUSED / OVERRUN etc.)
            if (settings.ShowStatusLabel)
            {
                string label = GetStatusLabel(snapshot);
                if (!string.IsNullOrEmpty(label))
                {
                    var labelTf = new Typeface(new FontFamily(settings.FontFamily),
                        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    double labelSize = 24 * (height / 1080.0);
                    // The label uses the paused colour while paused and otherwise the same colour
                    // as the timer.
                    var labelBrush = snapshot.Status == TimerStatus.Paused
                        ? ParseBrush(settings.PausedColor) : timerBrush;
                    var formattedLabel = new FormattedText(
                        label, System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, labelTf, labelSize, labelBrush,
                        VisualTreeHelper.GetDpi(visual).PixelsPerDip);
                    // Bottom-left corner of the safe area, inset by a fixed 10 units that are not
                    // scaled by height.
                    dc.DrawText(formattedLabel,
                        new Point(safeX + 10, safeY + safeH - formattedLabel.Height - 10));
                }
            }

            // Progress bar — "Fill" mode shows the remaining fraction, otherwise the elapsed fraction
            if (settings.ShowProgressBar)
            {
                double barH = settings.ProgressBarHeight * (height / 1080.0);
                // The bar spans the full frame width, ignoring the safe area, and sits on either
                // the top or the bottom edge.
                double barY = settings.ProgressBarAtTop ? 0.0 : height - barH;
                dc.DrawRectangle(ParseBrush(settings.ProgressBarBackgroundColor), null,
                    new Rect(0, barY, width, barH));

                // In "Fill" mode, matched in any casing, the bar shows what remains: a Progress of
                // 0.3 gives 0.7, which at width 1920 draws 1344 units of fill.
                double filled = string.Equals(settings.ProgressBarFillMode, "Fill", StringComparison.OrdinalIgnoreCase)
                    ? 1.0 - snapshot.Progress
                    : snapshot.Progress;
                // Clamping stops a Progress outside 0..1 from giving a negative or over-wide bar;
                // an empty fill is not drawn at all.
                filled = Math.Clamp(filled, 0.0, 1.0);

                if (filled > 0)
                {
                    var fillBrush = ParseBrush(GetProgressBarFillColor(snapshot, settings));
                    dc.DrawRectangle(fillBrush, null,
                        new Rect(0, barY, width * filled, barH));
                }
            }
        }

        // Render to bitmap
        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        // The bitmap is created at 96 DPI, so one drawing unit is one pixel and the layout above
        // maps straight onto the width×height bitmap; Pbgra32 stores premultiplied alpha.
        rtb.Render(visual);

        // Extract BGRA bytes (stride = width * 4)
        var pixels = new byte[width * height * 4];
        // The stride is width*4 with no padding, so a 1920×1080 frame yields 8,294,400 bytes, each
        // pixel stored as B, G, R, A.
        rtb.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string GetProgressBarFillColor(TimerSnapshot snapshot, OutputSettings settings)
        => snapshot.StateColor switch
        {
            CueStateColor.Warning  => settings.WarningColor,
            CueStateColor.Critical => settings.CriticalColor,
            CueStateColor.Overrun  => settings.OverrunColor,
            _                      => "#22C55E"
        };

    /// <summary>
    /// Builds the timer text from DisplayTime. Negative values get "-", an overrun that is not
    /// negative gets "+", and hours appear only from one hour up. For -1:05.25 with milliseconds
    /// on, the result is "-01:05.2"; 1:02:03 gives "01:02:03".
    /// </summary>
    private static string FormatTime(TimerSnapshot snapshot, OutputSettings settings)
    {
        var ts    = snapshot.DisplayTime;
        bool neg  = ts < TimeSpan.Zero;
        if (neg) ts = ts.Negate();

        string prefix = neg ? "-" : (snapshot.IsOverrun ? "+" : "");
        if (!settings.ShowSeconds)
            return $"{prefix}{(int)ts.TotalMinutes:D2}";

        var time = ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        // Only tenths are shown: 250 ms becomes ".2".
        if (settings.ShowMilliseconds) time += $".{ts.Milliseconds / 100:D1}";
        return prefix + time;
    }

    /// <summary>
    /// The Paused, Stopped and Finished labels take priority. OVERRUN shows only for other
    /// statuses, and an empty string means no label is drawn.
    /// </summary>
    private static string GetStatusLabel(TimerSnapshot snapshot)
        => snapshot.Status switch
        {
            TimerStatus.Paused   => "PAUSED",
            TimerStatus.Stopped  => "STOPPED",
            TimerStatus.Finished => "FINISHED",
            _ when snapshot.IsOverrun => "OVERRUN",
            _ => string.Empty
        };

    /// <summary>
    /// Paused overrides the state colour. There is no fallback here as in ParseBrush, so a colour
    /// string that ColorConverter cannot parse throws out of Render.
    /// </summary>
    private static Color GetTimerColor(TimerSnapshot snapshot, OutputSettings settings)
    {
        if (snapshot.Status == TimerStatus.Paused)
            return (Color)ColorConverter.ConvertFromString(settings.PausedColor)!;
        return snapshot.StateColor switch
        {
            CueStateColor.Warning  => (Color)ColorConverter.ConvertFromString(settings.WarningColor)!,
            CueStateColor.Critical => (Color)ColorConverter.ConvertFromString(settings.CriticalColor)!,
            CueStateColor.Overrun  => (Color)ColorConverter.ConvertFromString(settings.OverrunColor)!,
            _                      => (Color)ColorConverter.ConvertFromString(settings.NormalColor)!
        };
    }

    /// <summary>
    /// Any parse failure falls back to black, so the frame is still drawn.
    /// </summary>
    private static SolidColorBrush ParseBrush(string hex)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); }
        catch { return Brushes.Black; }
    }
}
