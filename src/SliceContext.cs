using System.Globalization;
using System.Text;

namespace EVRARO.Editing;

/// <summary>What decides a chunk's output, read off one project at one canvas size.</summary>
/// <remarks>
/// A description names the content relative to the slice itself, never where the slice sits on the
/// timeline, so the same clip part at another place gives the same text and so the same key.
/// </remarks>
public sealed class SliceContext(Project project, int canvasWidth, int canvasHeight)
{
    private readonly FrameRate _rate = project.Sequence.FrameRate;
    private readonly Dictionary<string, MediaSource> _sources = project.Sources
        .GroupBy(s => s.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

    /// <summary>The text of [<paramref name="start"/>, +<paramref name="count"/>) of <paramref name="kind"/>'s role, or null when nothing is drawn or heard there.</summary>
    /// <remarks>The slice is taken to lie between two clip edges, as <see cref="ChunkPlanner"/> cuts it.</remarks>
    public string? Describe(TrackKind kind, long start, int count)
    {
        var role = TrackKinds.RoleOf(kind);
        var sequence = project.Sequence;
        var text = new StringBuilder();
        var any = false;
        var bottom = true;
        foreach (var track in project.Tracks.Where(t => t.Enabled && TrackKinds.RoleOf(t.Kind) == role))
        {
            var clip = ProjectQueries.ClipAt(track, start) as MediaClip;
            if (role == TrackRole.Picture)
            {
                // The lowest picture track is laid on the opaque canvas, every later one over it.
                if (clip is VideoClip video) { Clip(text.Append(bottom ? "\nb " : "\no "), video, start - video.Start, count); any = true; }
                else if (bottom) text.Append("\nb -");
                bottom = false;
            }
            else if (clip is AudioClip audio)
            {
                Clip(text.Append("\na "), audio, start - audio.Start, count);
                text.Append(" db=").Append(N(audio.VolumeDb));
                any = true;
            }
        }
        if (!any) return null;
        var head = role == TrackRole.Picture
            ? $"video {canvasWidth}x{canvasHeight} of {sequence.Width}x{sequence.Height} at {_rate} {Conform.SequenceMatrix(sequence)} {(Conform.FullRangeSequence(sequence) ? "pc" : "tv")} frames={count}"
            : $"audio {Conform.Audio(sequence)} samples={_rate.SampleAt(start + count, sequence.SampleRate) - _rate.SampleAt(start, sequence.SampleRate)}";
        return head + text;
    }

    /// <summary>One clip's part, <paramref name="offset"/> frames in: its source and read position, and every value that moves over the part, as times from the part's start.</summary>
    private void Clip(StringBuilder text, MediaClip clip, long offset, int count)
    {
        var source = _sources.GetValueOrDefault(clip.SourceId);
        if (source is null || source.IsOffline) text.Append("offline");
        else
        {
            text.Append(source.ResolvedPath).Append('|').Append(source.Size).Append('|').Append(source.Modified.Ticks)
                .Append('|').Append(source.Width).Append('x').Append(source.Height).Append('|').Append(source.FrameRate)
                .Append('|').Append(source.ColorMatrix).Append('|').Append(source.FullRange ? "pc" : "tv");
            // A still shows the same picture wherever it is read.
            if (source.Still) text.Append("|still");
            else text.Append(source.Loops ? "|loop " + N(source.LoopSeconds) : "").Append("|in=").Append(clip.In + offset);
        }
        var (fadeIn, fadeOut) = FadeEffect.Hits(clip, offset, count);
        if (fadeIn) text.Append(" in=").Append(clip.FadeIn!.Length).Append('@').Append(offset);
        if (fadeOut) text.Append(" out=").Append(clip.FadeOut!.Length).Append('@').Append(clip.Length - offset);
        if (clip is VideoClip video)
            foreach (var property in Enum.GetValues<TransformProperty>())
                Value(text.Append(' ').Append(property).Append('='), video.Transform.Get(property), offset, count);
        foreach (var entry in clip.Effects)
        {
            text.Append(" fx ").Append(entry.Id);
            foreach (var (key, value) in entry.Values) Value(text.Append(' ').Append(key).Append('='), value, offset, count);
        }
    }

    private static void Value(StringBuilder text, AnimatedValue value, long offset, int count)
    {
        var (animated, constant, keys) = KeyframeExpression.Over(value, offset, offset + count);
        if (!animated) { text.Append(N(constant)); return; }
        foreach (var key in keys) text.Append('[').Append(key.At - offset).Append(':').Append(N(key.Value)).Append(':').Append(key.Ease).Append(']');
    }

    private static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
