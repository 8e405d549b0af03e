using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>The single sequence-to-filter-graph compiler behind preview, project export and
/// subtitle burn. Clip positions are scaled from the sequence size to the requested canvas, the
/// picture tracks are composited there, and the audio bus is mixed to fltp at the sequence's sample
/// rate and channel layout. Offline media and the timeline tail get explicit stand-ins.</summary>
public sealed partial class RenderCompiler : IRenderCompiler
{
    /// <summary>
    /// One shared, stateless front; every Compile call builds its own Session, so concurrent
    /// compiles share no graph state.
    /// </summary>
    public static RenderCompiler Instance { get; } = new();

    public const string VideoOut = "vout";
    public const string AudioOut = "aout";
    /// <summary>Opaque, unmistakably offline.</summary>
    public const string OfflineColor = "0x5A1010";
    /// <summary>Prescale cap.</summary>
    public const double MaxPrescale = 2.0;
    /// <summary>Prescale cap as output area.</summary>
    public const double MaxFullScaleArea = 4.0;

    /// <summary>
    /// A Session is single-use: its graph, inputs and temp file list belong to this one compile and
    /// go out in the returned job.
    /// </summary>
    public FfmpegJob Compile(RenderRequest request) => new Session(request).Run();

    /// <summary>The distinct originals a range touches that have no resolved file — what the offline
    /// stand-ins are made of.</summary>
    public static IReadOnlyList<MediaSource> OfflineSources(Project project, long from, long to)
        => ProjectQueries.OfflineSources(project, from, to, true);

    /// <summary>One piece of a track inside the rendered range: an empty gap when
    /// <paramref name="Clip"/> is null, else the clip's part starting <paramref name="Offset"/>
    /// frames into it.</summary>
    private readonly record struct Slice(long Start, long Length, MediaClip? Clip, long Offset);

    /// <summary>One animatable transform value over a window: a constant, or its relevant keyframes.</summary>
    private readonly record struct Shape(bool Animated, double Constant, ImmutableArray<Keyframe> Keys);

    private sealed partial class Session
    {
        private readonly RenderRequest request;
        private readonly Project project;
        private readonly SequenceSettings sequence;
        private readonly FrameRate rate;
        private readonly int width, height;
        private readonly double sx, sy;
        private readonly bool export;
        private readonly long lo, hi;
        private readonly int sampleRate;
        private readonly int channels;
        private readonly string layout;
        private readonly Dictionary<string, MediaSource> sources;
        private int outWidth;
        private int outHeight;
        private readonly FilterGraph graph = new();
        private readonly List<FfmpegInput> inputs = new();
        private readonly List<string> temps = new();

        /// <summary>
        /// Rejects an empty or reversed range and canvases under 2 pixels, so later trims and
        /// scales never get zero or negative sizes.
        /// </summary>
        public Session(RenderRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Project, "request.Project");
            if (request.From < 0 || request.To <= request.From)
                throw new ArgumentException("구간이 비었습니다(From < To 여야 한다).", nameof(request));
            if (request.CanvasWidth < 2 || request.CanvasHeight < 2)
                throw new ArgumentException("캔버스 크기가 너무 작습니다.", nameof(request));
            this.request = request;
            project = request.Project;
            // A project without sequence settings falls back to defaults rather than failing.
            sequence = project.Sequence ?? new SequenceSettings();
            rate = sequence.FrameRate;
            width = request.CanvasWidth;
            height = request.CanvasHeight;
            // Scale factors from sequence units to canvas pixels; a zero sequence size is clamped
            // to 1 to avoid dividing by zero. For example a 1920-wide sequence on a 960-wide
            // canvas gives sx = 0.5.
            sx = (double)width / Math.Max(1, sequence.Width);
            sy = (double)height / Math.Max(1, sequence.Height);
            export = request.Purpose == RenderPurpose.Export;
            lo = request.From;
            hi = request.To;
            (sampleRate, channels, layout) = Conform.Audio(sequence);
            // Ordinal lookup by source id; on duplicate ids the first source in the project wins.
            sources = new Dictionary<string, MediaSource>(StringComparer.Ordinal);
            foreach (var source in project.Sources)
                sources.TryAdd(source.Id, source);
        }

        /// <summary>
        /// Export pays for the sharper scaler, while preview keeps to the faster bilinear one.
        /// </summary>
        private string ScaleFlags => export ? "lanczos" : "bilinear";

        private static string N(double value) => FilterGraph.Number(value);
        private static string N(decimal value) => FilterGraph.Number(value);

        private int AddInput(string path, decimal seek, decimal duration, bool accurate = true, bool picture = false, MediaSource? source = null)
        {
            // Negative seeks or durations are clamped to zero before they reach the input list.
            inputs.Add(new FfmpegInput(path, Math.Max(0m, seek), Math.Max(0m, duration), accurate, picture, RepeatOptions(source)));
            return inputs.Count - 1;
        }

        /// <summary>Input options that keep a still image or a looping source running.</summary>
        private string[]? RepeatOptions(MediaSource? source)
        {
            // A still image is looped at the sequence rate so it yields frames for the whole
            // slice; a still takes precedence over the loop flag.
            if (source is { Still: true })
                return ["-loop", "1", "-framerate", Rate];
            return source is { Loops: true } ? ["-stream_loop", "-1"] : null;
        }

        private MediaSource? Source(string id) => sources.GetValueOrDefault(id);

        /// <summary>The file to decode, or null when the source is missing or offline.</summary>
        private static string? Online(MediaSource? source)
            => source is { IsOffline: false } ? source.ResolvedPath : null;

        /// <summary>Cuts a track into gap and clip slices covering the rendered range; video clips with
        /// dense keyframes are split further.</summary>
        private List<Slice> Slices(Track track)
        {
            var slices = new List<Slice>();
            // The cursor walks from the range start; clips sorted by start are clipped against it,
            // so an overlapping clip loses its part already covered by an earlier one.
            var cursor = lo;
            foreach (var clip in track.Clips.OfType<MediaClip>().Where(c => c.Length > 0).OrderBy(c => c.Start))
            {
                var start = Math.Max(clip.Start, cursor);
                var end = Math.Min(clip.End, hi);
                // Clips entirely outside the range, or fully hidden by earlier clips, add nothing.
                if (end <= start)
                    continue;
                // Any hole before the clip becomes a gap slice, so the slices tile [lo, hi) with
                // no holes.
                if (start > cursor)
                    slices.Add(new Slice(cursor, start - cursor, null, 0));
                if (clip is VideoClip video)
                {
                    // Video pieces are positioned at clip start plus their offset, which equals
                    // the trimmed start for the first piece.
                    foreach (var (offset, length) in KeySplit(video, start - clip.Start, end - start))
                        slices.Add(new Slice(clip.Start + offset, length, clip, offset));
                }
                else
                {
                    slices.Add(new Slice(start, end - start, clip, start - clip.Start));
                }
                cursor = end;
            }
            // The tail after the last clip is a gap, so the total slice length is always hi - lo.
            if (cursor < hi)
                slices.Add(new Slice(cursor, hi - cursor, null, 0));
            return slices;
        }

        /// <summary>Halves a clip window at its middle keyframe until no transform property has more
        /// than 64 keyframes inside a piece.</summary>
        private static IEnumerable<(long Offset, long Length)> KeySplit(VideoClip clip, long offset, long length)
        {
            var transform = clip.Transform ?? Transform.Identity;
            var densest = Enum.GetValues<TransformProperty>()
                .Select(p => KeyframeExpression.Relevant(transform.Get(p).Keys, offset, offset + length))
                .MaxBy(k => k.IsDefaultOrEmpty ? 0 : k.Length);
            // Stops once the densest property has at most 64 keyframes in the window, or when the
            // window is a single frame and cannot be halved.
            if (densest.IsDefaultOrEmpty || densest.Length <= 64 || length < 2)
            {
                yield return (offset, length);
                yield break;
            }
            // Clamped inside the window so both halves are at least one frame long and the
            // recursion always shrinks.
            var middle = Math.Clamp(densest[densest.Length / 2].At, offset + 1, offset + length - 1);
            foreach (var piece in KeySplit(clip, offset, middle - offset))
                yield return piece;
            foreach (var piece in KeySplit(clip, middle, offset + length - middle))
                yield return piece;
        }
    }
}
