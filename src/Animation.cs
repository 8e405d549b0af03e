using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVRARO.Editing;

/// <summary>
/// 영상 클립에서 트랜스폼 하나(위치·크기·회전·불투명도)를 바꾼다.
///
/// <para>
/// <see cref="At"/>가 비어 있으면 값 하나가 바뀐다; 키프레임이 있는 값이면 재생헤드가 있는
/// <paramref name="At"/>에 키프레임을 놓거나 그 값을 고친다. 들어맞는 키프레임의 값이 그대로면
/// 사건을 쌓지 않는다 — 정해진 값으로 다시 읽어도 역사가 느는 일은 없게.
/// </para>
/// </summary>
/// <param name="ClipId">바꿀 클립.</param>
/// <param name="Property">바꿀 속성.</param>
/// <param name="Value">정할 값 — 정해지지 않았거나 수가 아니면 정제에서 거부한다.</param>
/// <param name="At">키프레임 시각(프로젝트 초) — <c>null</c>이면 정적으로 정한다.</param>
public sealed record SetTransformValue(
    string ClipId,
    TransformProperty Property,
    double Value,
    long? At = null) : EditCommand("트랜스폼 바꿈")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not VideoClip video)
        {
            return CommandHelpers.Refuse(project, "트랜스폼을 바꿀 영상 클립을 찾을 수 없습니다");
        }

        // Cleaning may reject the value outright; only a value that passes is stored, so the
        // raw Value is never written.
        if (ProjectRules.CleanTransformValue(Property, Value) is not double value)
        {
            return CommandHelpers.Refuse(project, "트랜스폼 값이 수가 아닙니다");
        }

        var now = video.Transform.Get(Property);
        AnimatedValue next;
        if (now.IsAnimated)
        {
            // An animated value has no single static value to overwrite, so a time is required; a
            // static write here would be lost behind the curve.
            if (At is not long at)
            {
                return CommandHelpers.Refuse(project, "키프레임이 있는 값은 시각이 있어야 바꿀 수 있습니다");
            }

            // The keyframe time is clip-relative: valid values run from 0 up to Length - 1, so a
            // clip of length 10 accepts 0 through 9.
            if (at < 0 || at >= video.Length)
            {
                return CommandHelpers.Refuse(project, "재생헤드가 클립 밖에 있습니다");
            }

            var keys = now.Keys;

            var index = -1;
            for (var i = 0; i < keys.Length; i++)
            {
                if (keys[i].At == at)
                {
                    index = i;
                    break;
                }
            }

            if (index >= 0)
            {
                // An exact match with the stored value returns the unchanged project, so
                // re-entering the same value at the playhead adds no history entry.
                if (keys[index].Value == value)
                {
                    return new EditResult(project);
                }

                // Replacing in place keeps the key's Ease and its position, so no re-sort is
                // needed because At is unchanged.
                next = now with { Keys = keys.SetItem(index, keys[index] with { Value = value }) };
            }
            else
            {
                // A new keyframe is appended and then the whole array is re-sorted by time, so the
                // keys stay ordered by At; later lookups and evaluation may rely on that order.
                next = now with
                {
                    Keys = keys.Add(new Keyframe { At = at, Value = value })
                        .OrderBy(static k => k.At).ToImmutableArray(),
                };
            }
        }
        else
        {
            if (now.Value == value)
            {
                return new EditResult(project);
            }

            next = now with { Value = value };
        }

        return new EditResult(CommandHelpers.ReplaceClip(project,
            video with { Transform = video.Transform.With(Property, next) }));
    }
}

/// <summary>
/// 속성 하나의 키프레임 놓기를 켜고 끈다.
///
/// <para>
/// 켜면 재생헤드 값에 키프레임 하나를 둔 곡선이 된다 — 키프레임이 하나인 곡선은 그 값 하나로
/// 읽혀 보이는 모양을 바꾸지 않는다. 끄면 재생헤드의 곡선 값 하나가 된다 — 그 쪽도 그 시각의
/// 보이는 모양을 지킨다. 이미 바라는 상태면 아무것도 바꾸지 않는다.
/// </para>
/// </summary>
/// <param name="ClipId">바꿀 클립.</param>
/// <param name="Property">바꿀 속성.</param>
/// <param name="On">키프레임 놓기를 켤지.</param>
/// <param name="At">켤 때 키프레임을 두는 시각(프로젝트 초).</param>
public sealed record SetKeyframing(
    string ClipId,
    TransformProperty Property,
    bool On,
    long At) : EditCommand("키프레임 놓기 바꿈")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not VideoClip video)
        {
            return CommandHelpers.Refuse(project, "영상 클립을 찾을 수 없습니다");
        }

        var now = video.Transform.Get(Property);
        // Already in the requested state: return the project unchanged and record nothing.
        if (now.IsAnimated == On)
        {
            return new EditResult(project);
        }

        AnimatedValue next;
        if (On)
        {
            if (At < 0 || At >= video.Length)
            {
                return CommandHelpers.Refuse(project, "재생헤드가 클립 밖에 있습니다");
            }

            // The single key takes the current static value, so turning keyframing on leaves the
            // visible result unchanged at every time.
            next = now with { Keys = ImmutableCollectionsMarshal.AsImmutableArray([new Keyframe { At = At, Value = now.Value }]) };
        }
        else
        {
            // Turning off collapses the curve to its value at At, so the frame at the playhead
            // looks the same while other times may change.
            next = new AnimatedValue(now.Evaluate(At));
        }

        return new EditResult(CommandHelpers.ReplaceClip(project,
            video with { Transform = video.Transform.With(Property, next) }));
    }
}

/// <summary>
/// 곡선 위에 선 키프레임 하나를 다른 시각으로 옮긴다. 값·곡선 모양은 그대로.
/// </summary>
/// <param name="ClipId">바꿀 클립.</param>
/// <param name="Property">바꿀 속성.</param>
/// <param name="From">옮길 키프레임의 시각(프로젝트 초).</param>
/// <param name="To">새 시각.</param>
public sealed record MoveKeyframe(
    string ClipId,
    TransformProperty Property,
    long From,
    long To) : EditCommand("키프레임 옮김")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        var search = KeyframeEdit.Find(project, ClipId, Property, From,
            out var video, out var animation, out var index);
        if (search is not null)
        {
            return CommandHelpers.Refuse(project, search);
        }

        // Checked before the range test, so moving a key onto its own time succeeds even if the
        // clip has since been shortened.
        if (From == To)
        {
            return new EditResult(project);
        }

        if (To < 0 || To >= video!.Length)
        {
            return CommandHelpers.Refuse(project, "키프레임을 클립 밖으로 옮길 수 없습니다");
        }

        // Two keys at one time would make the curve ambiguous, so a move onto an occupied time is
        // refused instead of merging.
        if (animation!.Keys.Any(k => k.At == To))
        {
            return CommandHelpers.Refuse(project, "그 자리에 이미 키프레임이 있습니다");
        }

        // The moved key keeps its Value and Ease; the re-sort restores time order, since the key
        // may pass its neighbours.
        var keys = animation.Keys.SetItem(index, animation.Keys[index] with { At = To })
            .OrderBy(static k => k.At).ToImmutableArray();

        return new EditResult(KeyframeEdit.Put(project, video, Property, animation with { Keys = keys }));
    }
}

/// <summary>
/// 곡선 위에 선 키프레임을 지운다.
///
/// <para>
/// 키프레임이 하나뿐인 곡선에서는 그 값이 정적인 값이 되어 움직임이 멈춘다.
/// </para>
/// </summary>
/// <param name="ClipId">바꿀 클립.</param>
/// <param name="Property">바꿀 속성.</param>
/// <param name="At">지울 키프레임의 시각(프로젝트 초).</param>
public sealed record DeleteKeyframe(
    string ClipId,
    TransformProperty Property,
    long At) : EditCommand("키프레임 지움")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        var search = KeyframeEdit.Find(project, ClipId, Property, At,
            out var video, out var animation, out var index);
        if (search is not null)
        {
            return CommandHelpers.Refuse(project, search);
        }

        // Removing the last key would leave a curve with no keys, so the property becomes static
        // with that key's value instead.
        AnimatedValue next =
            animation!.Keys.Length == 1
                ? new AnimatedValue(animation.Keys[0].Value)
                : animation with { Keys = animation.Keys.RemoveAt(index) };

        return new EditResult(KeyframeEdit.Put(project, video, Property, next));
    }
}

/// <summary>
/// 곡선 위의 키프레임 하나에서 다음 키프레임으로 건너는 모양을 따로 바꾼다.
/// </summary>
/// <param name="ClipId">바꿀 클립.</param>
/// <param name="Property">바꿀 속성.</param>
/// <param name="At">손볼 키프레임의 시각(프로젝트 초).</param>
/// <param name="Ease">정할 모양.</param>
public sealed record SetEase(
    string ClipId,
    TransformProperty Property,
    long At,
    Ease Ease) : EditCommand("키프레임 모양 바꿈")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        // The enum is checked first because a cast integer can carry a value outside the defined
        // members.
        if (!Enum.IsDefined(Ease))
        {
            return CommandHelpers.Refuse(project, "알 수 없는 키프레임 모양입니다");
        }

        var search = KeyframeEdit.Find(project, ClipId, Property, At,
            out var video, out var animation, out var index);
        if (search is not null)
        {
            return CommandHelpers.Refuse(project, search);
        }

        var keys = animation!.Keys;
        // An unchanged ease returns the project unchanged, so no history entry is added.
        if (keys[index].Ease == Ease)
        {
            return new EditResult(project);
        }

        return new EditResult(KeyframeEdit.Put(project, video!, Property,
            animation with { Keys = keys.SetItem(index, animation.Keys[index] with { Ease = Ease }) }));
    }
}
