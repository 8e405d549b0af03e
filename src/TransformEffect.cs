/*
 * A single shared effect that edits the Transform already stored on each video clip instead of
 * keeping values in an effect entry. Check goes through every TransformProperty and reports
 * non-finite values, missing key lists, bad key values and keys out of time order. Clean hands the
 * transform to ProjectRules.CleanTransform. Split and MoveStart shift key times through ShiftKeys,
 * so keyed moments stay put when a clip's start changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVRARO.Editing;

/// <summary>
/// The picture's position, size, turn, and fading over time — these five numbers already lived on
/// every <see cref="VideoClip"/> in their own model, so this effect edits that model in place
/// instead of keeping its own copy.
/// </summary>
public sealed class TransformEffect : Effect
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static TransformEffect Instance { get; } = new();

    private TransformEffect()
    {
    }

    public override string Id => "transform";
    public override string Name => "트랜스폼";

    public override bool AppliesTo(Clip clip) => clip is VideoClip;
    /// <summary>
    /// The effect applies to any video clip but counts as changing output only when its transform
    /// is not identity.
    /// </summary>
    public override bool ChangesOutput(MediaClip clip) => clip is VideoClip video && !video.Transform.IsIdentity;

    public override bool HasOwnInspector => true;

    /// <summary>
    /// Position and rotation run across the full double range, zoom is bounded by ProjectRules, and
    /// opacity stays between 0 and 1 with a start value of 1.
    /// </summary>
    public override IReadOnlyList<EffectRowDef> Rows { get; } =
    [
        new("positionX", "위치 X",
            double.MinValue, double.MaxValue, 0, 1, "px", 1, true),
        new("positionY", "위치 Y",
            double.MinValue, double.MaxValue, 0, 1, "px", 1, true),
        new("zoom", "크기",
            ProjectRules.MinZoom, ProjectRules.MaxZoom, 1, 0.01, "%", 100, true),
        new("rotation", "회전",
            double.MinValue, double.MaxValue, 0, 0.1, "°", 1, true),
        new("opacity", "불투명도",
            0, 1, 1, 0.01, "%", 100, true),
    ];

    public override void Check(MediaClip clip, Action<string> problem)
    {
        if (clip is not VideoClip video)
            return;
        // A missing transform is reported once, and the per-property checks are skipped because
        // they would read through it.
        if (video.Transform is null)
        {
            problem("트랜스폼이 없습니다 · " + clip.Id);
            return;
        }
        foreach (TransformProperty property in Enum.GetValues(typeof(TransformProperty)))
        {
            var value = video.Transform.Get(property);
            if (value is null || !double.IsFinite(value.Value))
            {
                problem($"{property} 값이 잘못됐습니다 · " + clip.Id);
                continue;
            }
            if (value.Keys.IsDefault)
            {
                problem($"{property} 키 목록이 없습니다 · " + clip.Id);
                continue;
            }
            // Keys must rise strictly in time, so times 0, 10, 10 are reported at the third key.
            // Only the first bad key of each property is reported before the loop stops.
            for (var i = 0; i < value.Keys.Length; i++)
            {
                var key = value.Keys[i];
                if (key is null || !double.IsFinite(key.Value))
                {
                    problem($"{property} 키 값이 잘못됐습니다 · " + clip.Id);
                    break;
                }
                if (i > 0 && value.Keys[i - 1]?.At >= key.At)
                {
                    problem($"{property} 키 시각이 겹치거나 차례가 아닙니다 · " + clip.Id);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Clips that are not video clips pass through unchanged.
    /// </summary>
    public override MediaClip Clean(MediaClip clip) =>
        clip is VideoClip video
            ? video with { Transform = ProjectRules.CleanTransform(video.Transform!) }
            : clip;

    /// <summary>
    /// The front half keeps its start, so only the back half is shifted. With offset 10, a back key
    /// at 30 moves to 20, measured from the new start.
    /// </summary>
    public override (Clip Front, Clip Back) Split(Clip front, Clip back, long offset) =>
        back is VideoClip rear ? (front, rear with { Transform = ShiftKeys(rear.Transform, -offset) }) : (front, back);

    /// <summary>
    /// Moving the start by 5 moves every key by -5, so each keyed moment stays at the same point in
    /// the picture.
    /// </summary>
    public override Clip MoveStart(Clip clip, long by) =>
        clip is not VideoClip video || by == 0 ? clip : video with { Transform = ShiftKeys(video.Transform, -by) };

    public override bool TiedToEnd(Clip clip) =>
        clip is VideoClip video && Enum.GetValues<TransformProperty>().Any(p => video.Transform.Get(p).IsAnimated);

    /// <summary>
    /// Moves every keyframe of a transform by the same amount, leaving the other properties alone.
    /// Static values have no keys and are left untouched.
    /// </summary>
    public static Transform ShiftKeys(Transform transform, long by)
    {
        // A zero shift returns the same transform instance.
        if (by == 0)
            return transform;
        var result = transform;
        foreach (TransformProperty property in Enum.GetValues(typeof(TransformProperty)))
        {
            var animated = transform.Get(property);
            // Values without keys are left as they are.
            if (!animated.IsAnimated)
                continue;
            // Each animated property is replaced on the running result, so earlier replacements
            // are kept.
            result = result.With(property, animated with
            {
                Keys = ImmutableCollectionsMarshal.AsImmutableArray(animated.Keys.Select(key => key with { At = key.At + by }).ToArray())
            });
        }
        return result;
    }
}
