namespace EVRARO.Editing.Tests;

public class KeyTests
{
    static readonly Project Start = Make.Project();
    static readonly string Video = Start.Clip<VideoClip>(TrackKind.Video).Id;
    static readonly string Audio = Start.Clip<AudioClip>(TrackKind.Audio).Id;
    static VideoClip V(Project p) => p.Clip<VideoClip>(TrackKind.Video);

    [Fact]
    public void SetFade_sets_one_edge_held_clear_of_the_other()
    {
        var project = Start.Apply(new SetFade(Video, FadeEdge.In, 30)).Apply(new SetFade(Video, FadeEdge.Out, 500));

        Assert.Equal((30L, 270L), (V(project).FadeIn!.Length, V(project).FadeOut!.Length));
        Assert.Null(project.Apply(new SetFade(Video, FadeEdge.In, 0)).Clip<VideoClip>(TrackKind.Video).FadeIn);
        Assert.Same(project, project.Apply(new SetFade(Video, FadeEdge.In, 30)));
        // Cut in two, the front keeps the fade-in and the back the fade-out.
        var split = project.Apply(new SplitClips([Video], 100));
        Assert.Equal((30L, (long?)null), (V(split).FadeIn!.Length, V(split).FadeOut?.Length));
        Assert.Equal(((long?)null, 200L), (split.Clip<VideoClip>(TrackKind.Video, 1).FadeIn?.Length, split.Clip<VideoClip>(TrackKind.Video, 1).FadeOut!.Length));
    }

    [Fact]
    public void SetVolume_takes_decibels_within_bounds_on_sound_clips()
    {
        Assert.Equal(-6, Start.Apply(new SetVolume(Audio, -6)).Clip<AudioClip>(TrackKind.Audio).VolumeDb);
        Assert.Equal(24, Start.Apply(new SetVolume(Audio, 40)).Clip<AudioClip>(TrackKind.Audio).VolumeDb);
        Assert.Contains("수가 아닙니다", Start.Refusal(new SetVolume(Audio, double.NaN)));
        Assert.Contains("소리 클립", Start.Refusal(new SetVolume(Video, 3)));
    }

    [Fact]
    public void Transform_values_and_their_keys_are_set_moved_eased_and_deleted()
    {
        var zoomed = Start.Apply(new SetTransformValue(Video, TransformProperty.Zoom, 500));
        Assert.Equal(100, V(zoomed).Transform.Zoom.Value);

        var keyed = zoomed.Apply(new SetTransformValue(Video, TransformProperty.Zoom, 2))
            .Apply(new SetKeyframing(Video, TransformProperty.Zoom, true, 10))
            .Apply(new SetTransformValue(Video, TransformProperty.Zoom, 4, 110));
        Assert.Equal([(10L, 2d), (110L, 4d)], V(keyed).Transform.Zoom.Keys.Select(k => (k.At, k.Value)));
        Assert.Equal(3, V(keyed).Transform.Zoom.Evaluate(60));
        Assert.Contains("시각이 있어야", keyed.Refusal(new SetTransformValue(Video, TransformProperty.Zoom, 3)));
        Assert.Contains("클립 밖", keyed.Refusal(new SetTransformValue(Video, TransformProperty.Zoom, 3, 300)));

        var moved = keyed.Apply(new MoveKeyframe(Video, TransformProperty.Zoom, 110, 210)).Apply(new SetEase(Video, TransformProperty.Zoom, 10, Ease.Hold));
        Assert.Equal([10L, 210L], V(moved).Transform.Zoom.Keys.Select(k => k.At));
        Assert.Equal(2, V(moved).Transform.Zoom.Evaluate(200));
        Assert.Contains("이미 키프레임", moved.Refusal(new MoveKeyframe(Video, TransformProperty.Zoom, 210, 10)));

        var one = moved.Apply(new DeleteKeyframe(Video, TransformProperty.Zoom, 10));
        Assert.Equal(210, Assert.Single(V(one).Transform.Zoom.Keys).At);
        var off = one.Apply(new DeleteKeyframe(Video, TransformProperty.Zoom, 210));
        Assert.Equal((false, 4d), (V(off).Transform.Zoom.IsAnimated, V(off).Transform.Zoom.Value));
        // Turning keys off keeps the value at the playhead.
        var flat = keyed.Apply(new SetKeyframing(Video, TransformProperty.Zoom, false, 60));
        Assert.Equal((false, 3d), (V(flat).Transform.Zoom.IsAnimated, V(flat).Transform.Zoom.Value));
    }

    [Fact]
    public void Trimming_the_start_keeps_each_key_on_its_source_frame()
    {
        var keyed = Start.Apply(new SetKeyframing(Video, TransformProperty.Rotation, true, 100));

        var trimmed = keyed.Apply(new TrimClip(Video, ClipEdge.Start, 40));

        Assert.Equal(60, Assert.Single(V(trimmed).Transform.Rotation.Keys).At);
    }
}

public class EffectTests
{
    /// <summary>A caller's own effect, registered the way the library offers.</summary>
    sealed class Blur : ParameterEffect
    {
        public override string Id => "test-blur";
        public override string Name => "흐림";
        public override IReadOnlyList<EffectRowDef> Rows { get; } = [new("radius", "반경", 0, 10, 1), new("mix", "섞기", 0, 1, 1, Animatable: false)];
        protected override string? VideoFilter(VideoEffectContext context, Func<EffectRowDef, string> value) => $"gblur=sigma={value(Rows[0])}";
    }

    static EffectTests() => EffectTable.Register(new Blur());

    static readonly Project Start = Make.Project();
    static readonly string Video = Start.Clip<VideoClip>(TrackKind.Video).Id;
    static EffectEntry Entry(Project p) => Assert.Single(p.Clip<VideoClip>(TrackKind.Video).Effects);

    [Fact]
    public void Parameter_effects_are_added_valued_keyed_and_removed()
    {
        var project = Start.Apply(new AddEffect(Video, "test-blur")).Apply(new SetEffectValue(Video, "test-blur", "radius", 25));
        Assert.Equal(10, Entry(project).Values["radius"].Value);

        var keyed = project.Apply(new SetEffectKeyframing(Video, "test-blur", "radius", true, 0))
            .Apply(new SetEffectValue(Video, "test-blur", "radius", 4, 100));
        Assert.Equal([(0L, 10d), (100L, 4d)], Entry(keyed).Values["radius"].Keys.Select(k => (k.At, k.Value)));

        var deleted = keyed.Apply(new DeleteEffectKeyframe(Video, "test-blur", "radius", 0));
        Assert.Equal(100, Assert.Single(Entry(deleted).Values["radius"].Keys).At);
        Assert.Contains("키프레임이 없습니다", deleted.Refusal(new DeleteEffectKeyframe(Video, "test-blur", "radius", 0)));

        var removed = deleted.Apply(new RemoveEffect(Video, "test-blur"));
        Assert.Empty(removed.Clip<VideoClip>(TrackKind.Video).Effects);
    }

    [Fact]
    public void Effect_commands_refuse_what_the_effect_does_not_have()
    {
        var project = Start.Apply(new AddEffect(Video, "test-blur"));
        Assert.Same(project, project.Apply(new AddEffect(Video, "test-blur")));
        Assert.Contains("알 수 없는 효과", Start.Refusal(new AddEffect(Video, "fade")));
        Assert.Contains("그 효과가 없습니다", Start.Refusal(new SetEffectValue(Video, "test-blur", "radius", 1)));
        Assert.Contains("알 수 없는 효과 값", project.Refusal(new SetEffectValue(Video, "test-blur", "size", 1)));
        Assert.Contains("걸 수 없는 값", project.Refusal(new SetEffectKeyframing(Video, "test-blur", "mix", true, 0)));
    }

    [Fact]
    public void Effect_keys_follow_the_source_through_splits_and_rules_find_bad_ones()
    {
        var keyed = Start.Apply(new AddEffect(Video, "test-blur"))
            .Apply(new SetEffectKeyframing(Video, "test-blur", "radius", true, 150));

        var split = keyed.Apply(new SplitClips([Video], 100));
        Assert.Equal(50, Assert.Single(split.Clip<VideoClip>(TrackKind.Video, 1).Effects[0].Values["radius"].Keys).At);

        var clip = keyed.Clip<VideoClip>(TrackKind.Video);
        var entry = clip.Effects[0];
        var broken = clip with { Effects = [entry with { Values = entry.Values.SetItem("radius", new AnimatedValue(50) { Keys = [new Keyframe { At = 5, Value = 1 }, new Keyframe { At = 5, Value = 2 }] }) }, entry] };
        var problems = new List<string>();
        ClipEffects.Check(broken, problems.Add);
        Assert.Contains(problems, p => p.Contains("두 번"));
        Assert.Contains(problems, p => p.Contains("차례가 아닙니다"));
        var cleaned = Assert.Single(ClipEffects.Clean(broken).Effects);
        Assert.Equal((10d, 1), (cleaned.Values["radius"].Value, cleaned.Values["radius"].Keys.Length));
    }
}
