using System.Globalization;
using System.Text;

namespace EVRARO.Editing;

/// <summary>The caption clips of a range as one ASS subtitle document, placed on the output canvas.</summary>
/// <remarks>A caption's X and Y are the middle of its text block; the alignment lines its rows up inside the block.</remarks>
public static class CaptionBurn
{
    /// <summary>One caption to draw, on the layer of its track.</summary>
    public sealed record Line(CaptionClip Clip, int Layer);

    /// <summary>
    /// The document for <paramref name="lines"/> over [<paramref name="from"/>, <paramref name="to"/>), times from
    /// <paramref name="from"/>, positions scaled by <paramref name="scale"/> and moved by the offsets; null when no line shows.
    /// </summary>
    public static string? Build(IReadOnlyList<Line> lines, long from, long to, FrameRate rate, int canvasWidth, int canvasHeight,
        double offsetX, double offsetY, double scale, string font, Func<CaptionClip, string, double>? measure)
    {
        var events = new StringBuilder();
        foreach (var (clip, layer) in lines.OrderBy(l => l.Clip.Start))
        {
            var start = Math.Max(clip.Start, from) - from;
            var end = Math.Min(clip.End, to) - from;
            var text = (clip.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            if (end <= start || text.Length == 0) continue;
            var look = clip.Look ?? new CaptionLook();
            var size = Math.Max(1, look.Size * scale);
            // Left and right rows hang from the block's edge, half its width from the middle.
            var edge = look.Align == CaptionAlign.Center || measure is null ? 0 : measure(clip, font) * scale / 2;
            var (an, x) = look.Align switch
            {
                CaptionAlign.Left => (4, look.X * scale + offsetX - edge),
                CaptionAlign.Right => (6, look.X * scale + offsetX + edge),
                _ => (5, look.X * scale + offsetX),
            };
            var alpha = (int)Math.Round(255 * (1 - Math.Clamp(look.Opacity, 0, 100) / 100));
            events.Append(CultureInfo.InvariantCulture, $"Dialogue: {layer},{Time(start, rate)},{Time(end, rate)},Default,,0,0,0,,")
                .Append(CultureInfo.InvariantCulture, $"{{\\an{an}\\pos({N(x)},{N(look.Y * scale + offsetY)})\\fs{N(size)}")
                .Append(CultureInfo.InvariantCulture, $"\\b{(look.Bold ? 1 : 0)}\\i{(look.Italic ? 1 : 0)}\\1c{Color(look.Color, ProjectRules.DefaultColor)}\\3c{Color(look.Outline, ProjectRules.DefaultOutline)}")
                .Append(CultureInfo.InvariantCulture, $"\\bord{N(Math.Max(0, look.OutlineWidth) * size)}\\shad{N(look.Shadow ? Math.Max(1, size * 0.05) : 0)}\\alpha&H{alpha:X2}&}}")
                // libass has no escape for a backslash: a word joiner after it keeps "\n" or "\h" as written.
                .Append(text.Replace("\\", "\\\u2060").Replace("{", "\\{").Replace("}", "\\}").Replace("\n", "\\N")).Append('\n');
        }
        if (events.Length == 0) return null;
        return $"""
            [Script Info]
            ScriptType: v4.00+
            PlayResX: {canvasWidth}
            PlayResY: {canvasHeight}
            WrapStyle: 2
            ScaledBorderAndShadow: yes

            [V4+ Styles]
            Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding
            Style: Default,{font},48,&H00FFFFFF,&H00FFFFFF,&H00000000,&H80000000,0,0,0,0,100,100,0,0,1,0,0,5,0,0,0,1

            [Events]
            Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text

            """ + events;
    }

    /// <summary>h:mm:ss.cc, rounded down: a caption starting on a frame shows on it, and one ending on a frame does not.</summary>
    private static string Time(long frames, FrameRate rate)
    {
        var centiseconds = frames * 100 * rate.Den / rate.Num;
        return string.Create(CultureInfo.InvariantCulture, $"{centiseconds / 360000}:{centiseconds / 6000 % 60:00}:{centiseconds / 100 % 60:00}.{centiseconds % 100:00}");
    }

    /// <summary>"#RRGGBB" as ASS writes it, &amp;HBBGGRR&amp;.</summary>
    private static string Color(string? value, string fallback)
    {
        var hex = ColorText.Clean(value, fallback);
        return $"&H{hex[5..7]}{hex[3..5]}{hex[1..3]}&";
    }

    private static string N(double value) => FilterGraph.Number(Math.Round(value, 2));
}
