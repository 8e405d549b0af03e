using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>The caption clips of a range as one ASS subtitle document, placed on the output canvas.</summary>
public static class CaptionBurn
{
    /// <summary>One caption to draw, on the layer of its track.</summary>
    public sealed record Line(CaptionClip Clip, int Layer);

    public static string? Build(IReadOnlyList<Line> lines, long from, long to, FrameRate rate, int canvasWidth, int canvasHeight,
        double offsetX, double offsetY, double scale, string font, Func<CaptionClip, string, double>? measure)
        => throw new NotImplementedException();
}
