/*
 * Builds the picture half of the graph and its helpers. The first enabled picture track becomes an
 * opaque bottom layer, and each later track's clips are overlaid one by one, shifted in time to
 * where they sit in the range. VisibleCrop works out a source crop that decoding can apply before
 * scaling. OpacityMask applies keyframed opacity to a layer's alpha. Captions writes the text
 * tracks to a temporary ASS file, records it in temps and returns its path. All of these add nodes
 * to the shared graph and read the shared lo and hi range.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace EVRARO.Editing;

public sealed partial class RenderCompiler
{
    private sealed partial class Session
    {
        /// <summary>The first enabled picture track is concatenated into the bottom layer; every
        /// later one is overlaid clip by clip.</summary>
        private string ComposeVideo()
        {
            // Used only when no picture track is enabled; a black canvas then covers the whole
            // range.
            var frames = hi - lo;
            string? video = null;
            foreach (var track in project.Tracks.Where(t => TrackKinds.RoleOf(t.Kind) is TrackRole.Picture && t.Enabled))
            {
                var slices = Slices(track);
                // The first enabled track becomes the bottom even if it is all gaps, since gaps
                // become opaque canvas. The bottom call is read through .Value, so VideoPiece is
                // expected to return a layer whenever bottom is true.
                if (video is null)
                {
                    video = ConcatVideo(slices
                        .Select(s => s.Clip is VideoClip clip ? VideoPiece(clip, s, true).Value.Label : Canvas(s.Length, true))
                        .ToList());
                    continue;
                }
                foreach (var slice in slices)
                {
                    // Upper tracks skip gaps, and they also skip any clip for which VideoPiece
                    // yields no layer.
                    if (slice.Clip is not VideoClip clip || VideoPiece(clip, slice, false) is not Layer layer)
                        continue;
                    // An overlay starts at time zero, so a later slice is delayed by its distance
                    // from lo. For example, lo 100 and Start 130 give a shift of 30 frames, passed
                    // to ShiftTicks.
                    var shift = slice.Start - lo;
                    var label = shift == 0
                        ? layer.Label
                        : graph.Chain(layer.Label, "setpts=PTS+" + ShiftTicks(shift), graph.Label("s"));
                    // eof_action=pass lets the lower video continue once this layer's stream ends.
                    video = graph.Chain([video, label], $"overlay=x={layer.X}:y={layer.Y}:format=yuv420:eof_action=pass", graph.Label("v"));
                }
            }
            return Finish(video ?? Canvas(frames, true));
        }

        /// <summary>An empty canvas: opaque black at the bottom, transparent above it.</summary>
        private string Canvas(long frames, bool bottom) => graph.Source(bottom
            ? $"color=black:s={width}x{height}:r={Rate},format=yuv420p,trim=end_frame={frames}"
            : $"color=black@0:s={width}x{height}:r={Rate},format=yuva420p,trim=end_frame={frames}", graph.Label("k"));

        /// <summary>The stand-in for media that has no file.</summary>
        private string Offline(long frames, bool bottom) => graph.Source(
            $"color={OfflineColor}:s={width}x{height}:r={Rate},format={(bottom ? "yuv420p" : "yuva420p")},trim=end_frame={frames}",
            graph.Label("o"));

        /// <summary>The part of a source that stays visible once its scaled content is placed on the
        /// canvas, so decoding can crop before scaling.</summary>
        private static SourceCrop VisibleCrop(int sourceW, int sourceH, int contentW, int contentH, int left, int top, int canvasW, int canvasH)
        {
            var h = Axis(sourceW, contentW, left, canvasW);
            var v = Axis(sourceH, contentH, top, canvasH);
            return new SourceCrop(h.From, v.From, h.To - h.From, v.To - v.From, h.Out, v.Out, h.Offset, v.Offset,
                h.Exact && v.Exact, h.Saves || v.Saves);

            // Solves one axis at a time, working in content pixels for the visible span [first,
            // last). For example, content 1000 at offset -200 on a canvas of 1920 gives first 200
            // and last 1000.
            static (int From, int To, int Out, int Offset, bool Exact, bool Saves) Axis(int src, int content, int offset, int canvas)
            {
                var first = Math.Max(0, -offset);
                var last = Math.Min(content, canvas - offset);
                // If nothing is clipped or the source size is unknown, the whole source is used,
                // with no saving.
                if (src <= 0 || first == 0 && last >= content)
                    return (0, Math.Max(0, src), content, 0, true, false);
                var ratio = (double)src / content;
                // The margin adds extra source pixels around the visible span, scaled up for
                // downscales, so the scaler has neighbours at the crop edges.
                var margin = (int)Math.Ceiling(8 * Math.Max(1.0, ratio)) + 4;
                var low = first * ratio - margin;
                var high = last * ratio + margin;
                // Source and content line up every srcStep source pixels and contentStep content
                // pixels, so a crop on that lattice scales to a whole number of output pixels.
                // When either step is odd, align 2 keeps the lattice index even.
                var gcd = Gcd(src, content);
                var srcStep = src / gcd;
                var contentStep = content / gcd;
                long align = srcStep % 2 == 0 && contentStep % 2 == 0 ? 1 : 2;
                var start = Math.Max(0L, (long)Math.Floor(low / srcStep));
                start -= start % align;
                var end = Math.Min(gcd, (long)Math.Ceiling(high / srcStep));
                if (end % align != 0)
                    end = Math.Min(gcd, end + align - end % align);
                // Worked case: src 3840, content 1920, offset -960, canvas 1920. This gives steps
                // 2:1, margin 20, start 950 and end 1920, so the crop covers 1900–3840, outputs
                // 970 wide and is offset 950.
                if (end > start && (end - start) * srcStep < src)
                    return ((int)(start * srcStep), (int)(end * srcStep), (int)((end - start) * contentStep), (int)(start * contentStep), true, true);
                // If the lattice crop would not save anything, it falls back to an even-floored
                // pixel crop. Here the output size and offset are rounded, so Exact is false.
                var from = Math.Max(0, (int)Math.Floor(low)) & ~1;
                var to = Math.Min(src, (int)Math.Ceiling(high));
                if (to - from >= src)
                    return (0, src, content, 0, true, false);
                return (from, to, Math.Max(2, (int)Math.Round((to - from) / ratio)), Conform.Even(from / ratio), false, true);
            }
        }

        /// <summary>
        /// Euclid's algorithm, returning a non-negative result.
        /// </summary>
        private static long Gcd(long a, long b)
        {
            while (b != 0)
            {
                var t = b;
                b = a % b;
                a = t;
            }
            return Math.Abs(a);
        }

        private static bool Moves(AnimatedValue value, long length)
        {
            // Only the first flag of the result is used. It reports whether the value changes
            // anywhere over frames 0 to length.
            var (moves, _, _) = KeyframeExpression.Over(value, 0, length);
            return moves;
        }

        /// <summary>Multiplies the content's alpha by the keyframed opacity.</summary>
        private string OpacityMask(string content, ImmutableArray<Keyframe> keys, long offset, long length, int width, int height)
        {
            var opacity = KeyframeExpression.Build(keys, KeyframeExpression.FromCount("N", offset, 0));
            // The mask is a 2×2 source whose alpha per frame is the opacity clamped to 0–1 and
            // scaled to 255. It is then scaled with nearest-neighbour to the content size, so the
            // image stays uniform.
            var mask = graph.Source(
                $"nullsrc=s=2x2:r={Rate},trim=end_frame={length},format=yuva420p," +
                $"geq=lum=0:cb=128:cr=128:a={FilterGraph.Expr("255*clip(" + opacity + ",0,1)")}," +
                $"scale={width}:{height}:flags=neighbor", graph.Label("m"));
            // Colour planes pass through unchanged. The alpha becomes content alpha times mask
            // alpha divided by 255, with rounding to nearest.
            return graph.Chain([content, mask], "lut2=c0=x:c1=x:c2=x:c3=" + FilterGraph.Expr("(x*y+127)/255"), graph.Label("c"));
        }

        /// <summary>Writes the ASS document for the caption tracks to a temporary file and returns its
        /// path, or null when there is no text to draw.</summary>
        private string? Captions(int canvasW, int canvasH, double offsetX, double offsetY, BurnOptions burn)
        {
            var lines = new List<CaptionBurn.Line>();
            // Layer counts every text track, disabled ones included, so each track keeps the same
            // layer index whether or not the others are enabled.
            var layer = 0;
            foreach (var track in project.Tracks.Where(t => TrackKinds.RoleOf(t.Kind) is TrackRole.Text))
            {
                if (track.Enabled)
                    lines.AddRange(track.Clips.OfType<CaptionClip>()
                        .Where(c => c.Start < hi && c.End > lo)
                        .Select(c => new CaptionBurn.Line(c, layer)));
                layer++;
            }
            if (lines.Count == 0) return null;
            var ass = CaptionBurn.Build(
                lines, lo, hi, rate, canvasW, canvasH, offsetX, offsetY, sy,
                project.CaptionFont, burn.MeasureCaption);
            if (ass is null) return null;
            var folder = burn.TempFolder ?? Path.Combine(Path.GetTempPath(), "EVRARO");
            Directory.CreateDirectory(folder);
            // A fresh GUID gives every render its own file name in the shared folder.
            var path = Path.Combine(folder, $".captions-{Guid.NewGuid():N}.ass");
            // The UTF8Encoding(true) argument writes a byte order mark at the start of the file.
            File.WriteAllText(path, ass, new UTF8Encoding(true));
            temps.Add(path);
            return path;
        }

        /// <summary>A rendered clip layer and where it sits on the canvas.</summary>
        private readonly record struct Layer(string Label, int X, int Y);

        /// <summary>The source rectangle to decode and the size and canvas offset it scales to.</summary>
        private sealed record SourceCrop(int X, int Y, int W, int H, int OutW, int OutH, int OffsetX, int OffsetY, bool Exact, bool Saves);
    }
}
