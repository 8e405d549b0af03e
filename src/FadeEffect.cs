/*
 * Implements fades at both ends of a media clip, stored as two frame lengths, FadeIn and FadeOut.
 * Editing hooks check these lengths and keep them fitting the clip through ProjectRules.FitFades
 * when the clip is trimmed, moved or split. Rendering hooks use Hits to find whether the current
 * slice reaches either ramp. They then append fade filters to the video chain or sample-based
 * afade filters to the audio chain.
 */
namespace EVRARO.Editing;

public sealed class FadeEffect : Effect
{
    FadeEffect() {
        Rows = [
            new("in", "페이드 인", 0, double.MaxValue, 0, 1, "프레임", 1, false),
            new("out", "페이드 아웃", 0, double.MaxValue, 0, 1, "프레임", 1, false)
        ];
    }

    public static FadeEffect Instance { get; } = new();

    public override string                 Id             => "fade";
    public override string                 Name           => "페이드";
    public override bool                   HasOwnInspector => true;

    public override IReadOnlyList<EffectRowDef> Rows { get; }

    public override void Check(MediaClip clip, Action<string> problem) {
        var fin = clip.FadeIn;
        var fout = clip.FadeOut;
        if ((fin?.Length ?? 0) < 0 || (fout?.Length ?? 0) < 0 || fin?.Length == 0 || fout?.Length == 0)
            problem("페이드 길이가 잘못됐습니다 · " + clip.Id);
        // For example, a fade-in of 10 plus a fade-out of 20 on a 25-frame clip gives 30, which is
        // more than 25, so it is reported.
        if ((fin?.Length ?? 0) + (fout?.Length ?? 0) > clip.Length)
            problem("페이드가 클립보다 깁니다 · " + clip.Id);
    }

    public override MediaClip Clean(MediaClip clip) => (MediaClip)FitToLength(clip, false);

    public override (Clip Front, Clip Back) Split(Clip front, Clip back, long offset) {
        // The front part keeps only the fade-in and the back part keeps only the fade-out, and
        // each is refitted to its own new length.
        if (front is not MediaClip left || back is not MediaClip right) return (front, back);
        var (fin, _) = ProjectRules.FitFades(left.FadeIn, null, left.Length, false);
        var (_, fout) = ProjectRules.FitFades(null, right.FadeOut, right.Length, false);
        return (left with { FadeIn = fin, FadeOut = null }, right with { FadeIn = null, FadeOut = fout });
    }
    public override Clip MoveStart(Clip clip, long by) => FitToLength(clip, true);

    public override Clip FitToLength(Clip clip, bool shrinkInFirst) {
        if (clip is not MediaClip media) return clip;
        var (fin, fout) = ProjectRules.FitFades(media.FadeIn, media.FadeOut, media.Length, shrinkInFirst);
        return fin == media.FadeIn && fout == media.FadeOut ? clip : media with { FadeIn = fin, FadeOut = fout };
    }

    public override bool TiedToEnd(Clip clip) => clip is MediaClip media && media.FadeOut is { Length: > 0 };

    public override bool ChangesOutput(MediaClip clip)
        => clip.FadeIn is { Length: > 0 } || clip.FadeOut is { Length: > 0 };

    /// <summary>This clip's own ramps, when the given slice of its timeline touches them.</summary>
    public static (bool In, bool Out) Hits(MediaClip clip, long offset, long length) {
        // The slice covers frames offset to offset+length. The in ramp is hit when the slice
        // starts before frame fadeIn, and the out ramp when it ends after Length-fadeOut. For a
        // 100-frame clip with a 20-frame fade-out, a slice at 78 of length 5 ends at 83, which is
        // past 80.
        var fadeIn = Math.Max(0, clip.FadeIn?.Length ?? 0);
        var fadeOut = Math.Max(0, clip.FadeOut?.Length ?? 0);
        return (fadeIn > 0 && offset < fadeIn, fadeOut > 0 && offset + length > clip.Length - fadeOut);
    }

    public override bool NeedsAlpha(VideoEffectContext context) {
        var (fadeIn, fadeOut) = Hits(context.Clip, context.Offset, context.Length);
        return (fadeIn || fadeOut) && Conform.FullRangeSequence(context.Sequence);
    }

    public override void Video(VideoEffectContext context) {
        var clip = context.Clip;
        var fadeIn = Math.Max(0, clip.FadeIn?.Length ?? 0);
        var fadeOut = Math.Max(0, clip.FadeOut?.Length ?? 0);
        var (hit, hitsOut) = Hits(clip, context.Offset, context.Length);
        if (!hit && !hitsOut) return;
        // With alpha set, the fade filters change the alpha channel instead of darkening the
        // picture.
        var alpha = context.Alpha ? ":alpha=1" : "";

        // Timestamps are shifted forward by Offset so that fade start times can be given on the
        // whole clip's timeline. They are shifted back afterwards, and fps then holds the output
        // to the context rate.
        context.Chain.Add($"setpts=PTS+{context.ShiftTicks(context.Offset)}");
        if (hit) context.Chain.Add($"fade=t=in:st=0:d={context.Seconds(fadeIn)}{alpha}");
        if (hitsOut) context.Chain.Add($"fade=t=out:st={context.Seconds(clip.Length - fadeOut)}:d={context.Seconds(fadeOut)}{alpha}");
        context.Chain.Add($"setpts=PTS-{context.ShiftTicks(context.Offset)}");
        context.Chain.Add($"fps={context.Rate}");
    }

    public override void Audio(AudioEffectContext context) {
        var clip = context.Clip;
        var sampleOf = context.SampleOf;
        var offset = sampleOf(context.Offset);
        var length = context.Samples;
        var fadeIn = Math.Max(0, clip.FadeIn?.Length ?? 0);
        var fadeOut = Math.Max(0, clip.FadeOut?.Length ?? 0);

        if (fadeIn > 0) {
            // If the slice starts partway into the ramp, the fade starts from level offset/end and
            // runs over the remaining samples; with end 48000 and offset 12000, it runs 36000
            // samples starting from 0.25.
            var end = sampleOf(Math.Min(fadeIn, clip.Length));
            if (offset < end) {
                var level = (double)offset / end;
                context.Chain.Add($"afade=t=in:ss=0:ns={end - offset}:silence={FilterGraph.Number(level)}:unity=1");
            }
        }

        if (fadeOut > 0) {
            var end = sampleOf(clip.Length);
            var start = sampleOf(Math.Max(0, clip.Length - fadeOut));
            var fade = end - start;
            if (fade > 0 && offset + length > start) {
                // outStart is where the ramp begins inside the slice, and unity is the share of
                // the ramp still ahead at that point; with ramp samples 90000 to 100000 and offset
                // 95000, outStart is 0 and unity is 0.5.
                var outStart = Math.Max(0, start - offset);
                var outLength = end - (offset + outStart);
                var full = (double)outLength / fade;
                context.Chain.Add($"afade=t=out:ss={outStart}:ns={Math.Max(1, end - offset - outStart)}:unity={FilterGraph.Number(Math.Clamp(full, 0, 1))}:silence=0");
            }
        }
    }
}
