/*
 * Keeps the set of known clip effects and runs them when a slice of a clip is rendered. Each
 * Effect answers editing questions about a clip, and for rendering it appends filter strings to
 * the Chain list of a context built for one slice. EffectTable keeps the effects in registration
 * order and also in ChainOrder order. Register and Unregister replace both arrays together, and
 * Video and Audio walk the sorted one, skipping effects whose AppliesTo rejects the clip.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace EVRARO.Editing;

/// <summary>
/// Base hooks with do-nothing defaults, so an effect overrides only the editing or rendering steps
/// it needs; by default it applies only to MediaClip instances.
/// </summary>
public abstract class Effect {
    public abstract string Id { get; }
    public abstract string Name { get; }

    public virtual bool AppliesTo(Clip clip) => clip is MediaClip;

    /// <summary>
    /// Lower values run earlier in EffectTable.InChainOrder, and effects with equal values keep
    /// their registration order.
    /// </summary>
    public virtual int ChainOrder => 0;
    public virtual bool HasOwnInspector => false;

    public virtual IReadOnlyList<EffectRowDef> Rows => [];

    public virtual void Check(MediaClip clip, Action<string> problem) { }

    public virtual MediaClip Clean(MediaClip clip) => clip;

    public virtual (Clip Front, Clip Back) Split(Clip front, Clip back, long offset) => (front, back);

    public virtual Clip MoveStart(Clip clip, long by) => clip;

    public virtual Clip FitToLength(Clip clip, bool shrinkInFirst) => clip;

    public virtual bool ChangesOutput(MediaClip clip) => true;
    public virtual bool TiedToEnd(Clip clip) => false;

    public virtual bool NeedsAlpha(VideoEffectContext context) => false;

    public virtual void Video(VideoEffectContext context) { }

    public virtual void Audio(AudioEffectContext context) { }
}

public sealed record EffectRowDef(
    string Key,
    string Label,
    double Min,
    double Max,
    double Default,
    double Step = 0.01,
    string Unit = "",
    double Scale = 1,
    bool Animatable = true);

/// <summary>
/// Render state for one slice of a video clip: Offset is the slice's first frame within the clip,
/// Length is its frame count, and effects add filter text to Chain.
/// </summary>
public sealed class VideoEffectContext(
    VideoClip clip,
    long offset,
    long length,
    bool alpha,
    FrameRate rate,
    SequenceSettings sequence,
    List<string> chain) {
    public VideoClip Clip { get; } = clip;
    public long Offset { get; } = offset;
    public long Length { get; } = length;
    public bool Alpha { get; } = alpha;
    public FrameRate Rate { get; } = rate;
    public SequenceSettings Sequence { get; } = sequence;
    public List<string> Chain { get; } = chain;

    public string Seconds(long frames) => Rate.SecondsText(frames);

    /// <summary>
    /// Builds an expression for the filter graph rather than a number, and the TB time base is
    /// applied when the graph evaluates it; for 30 frames at a 30/1 rate it reads
    /// round(30*1/(30*TB)), which is one second in ticks.
    /// </summary>
    public string ShiftTicks(long frames) => $"round({frames}*{Rate.Den}/({Rate.Num}*TB))";

    /// <summary>
    /// Emits a constant when the value does not change across this slice's frames; otherwise it
    /// emits a keyframe expression whose time variable is the given seconds name, shifted by
    /// Offset.
    /// </summary>
    public string Value(AnimatedValue value, string seconds = "t") {
        var (animated, constant, keyframes) = KeyframeExpression.Over(value, Offset, Offset + Length);
        return animated
            ? KeyframeExpression.Build(keyframes, KeyframeExpression.FromTime(seconds, Rate, Offset))
            : FilterGraph.Number(constant);
    }

    public bool Moves(AnimatedValue value) => KeyframeExpression.Over(value, Offset, Offset + Length).Animated;
}

public sealed class AudioEffectContext(
    AudioClip clip,
    long offset,
    long frames,
    long samples,
    FrameRate rate,
    Func<long, long> sampleOf,
    List<string> chain) {
    public AudioClip Clip { get; } = clip;
    public long Offset { get; } = offset;
    public long Frames { get; } = frames;
    public long Samples { get; } = samples;
    public FrameRate Rate { get; } = rate;
    /// <summary>
    /// Maps a clip frame position to a sample position, so audio effects can turn frame-based
    /// lengths into sample counts.
    /// </summary>
    public Func<long, long> SampleOf { get; } = sampleOf;
    public List<string> Chain { get; } = chain;

    public string Value(AnimatedValue value, string seconds = "t") {
        var (animated, constant, keyframes) = KeyframeExpression.Over(value, Offset, Offset + Frames);
        return animated
            ? KeyframeExpression.Build(keyframes, KeyframeExpression.FromTime(seconds, Rate, Offset))
            : FilterGraph.Number(constant);
    }
}

public static class EffectTable
{
    static readonly Effect[] Table = [
        FadeEffect.Instance,
        VolumeEffect.Instance,
        TransformEffect.Instance
    ];

    /// <summary>
    /// Copies the built-in array before wrapping it, so the wrapped array is not shared with Table.
    /// </summary>
    static ImmutableArray<Effect> _all = ImmutableCollectionsMarshal.AsImmutableArray(Table.ToArray());

    static ImmutableArray<Effect> _chain = Order(_all);

    public static ImmutableArray<Effect> All => _all;
    
    public static ImmutableArray<Effect> InChainOrder => _chain;

    /// <summary>
    /// Sorts by ChainOrder with the original index as tie-breaker; for effects A(0), B(-1), C(0)
    /// the result is B, A, C.
    /// </summary>
    static ImmutableArray<Effect> Order(ImmutableArray<Effect> effects)
        => ImmutableCollectionsMarshal.AsImmutableArray(
            effects.Select((e, i) => (Effect: e, Index: i))
                   .OrderBy(x => x.Effect.ChainOrder)
                   .ThenBy(x => x.Index)
                   .Select(x => x.Effect)
                   .ToArray());

    public static Effect? Find(string id) {
        foreach (var effect in _all)
            if (string.Equals(effect.Id, id, StringComparison.Ordinal)) return effect;
        return null;
    }

    /// <summary>
    /// Ids must be unique under ordinal comparison; a duplicate returns false and leaves both
    /// arrays unchanged.
    /// </summary>
    public static bool Register(Effect effect) {
        ArgumentNullException.ThrowIfNull(effect);
        if (Find(effect.Id) is not null) return false;
        _all = _all.Add(effect);
        _chain = Order(_all);
        return true;
    }

    public static bool Unregister(string id) {
        // Effects listed in Table cannot be removed, and an unknown id also returns false.
        if (Table.Any(e => e.Id == id) || Find(id) is not { } effect) return false;
        _all = _all.Remove(effect);
        _chain = Order(_all);
        return true;
    }

    public static IEnumerable<Effect> For(Clip clip) => _all.Where(e => e.AppliesTo(clip));

    public static bool TiedToEnd(Clip clip) => _all.Any(e => e.AppliesTo(clip) && e.TiedToEnd(clip));

    public static bool NeedsAlpha(VideoEffectContext context) => _all.Any(e => e.AppliesTo(context.Clip) && e.NeedsAlpha(context));

    /// <summary>
    /// Filters from an earlier effect in chain order come first in the graph text.
    /// </summary>
    public static void Video(VideoEffectContext context) {
        foreach (var effect in _chain)
            if (effect.AppliesTo(context.Clip)) effect.Video(context);
    }

    public static void Audio(AudioEffectContext context) {
        foreach (var effect in _chain)
            if (effect.AppliesTo(context.Clip)) effect.Audio(context);
    }
}
