/*
 * Four undoable edit commands add an effect to a media clip, remove it, change one effect value,
 * and switch keyframing on or off for one value. Each Apply looks up the clip and the effect. A
 * failed lookup or check returns CommandHelpers.Refuse with a message and the same project. An
 * edit that would change nothing returns the project untouched. Real changes build a new clip
 * record with a new Effects array and swap it in through CommandHelpers.ReplaceClip, and value
 * edits go through EffectEdit.Put so that only one key of one entry is replaced.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace EVRARO.Editing;

/// <summary>클립에 효과를 더한다.</summary>
public sealed record AddEffect(string ClipId, string EffectId) : EditCommand("효과 더함")
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not MediaClip media)
        {
            return CommandHelpers.Refuse(project, "효과를 걸 클립을 찾을 수 없습니다");
        }

        if (EffectTable.Find(EffectId) is not ParameterEffect effect)
        {
            return CommandHelpers.Refuse(project, "알 수 없는 효과입니다");
        }

        if (!effect.AppliesTo(media))
        {
            return CommandHelpers.Refuse(project, $"{effect.Name} 은(는) 이 클립에 걸 수 없습니다");
        }

        // 같은 효과를 같은 클립에 두 번 걸지 않는다.
        if (effect.EntryOf(media) is not null)
        {
            // Adding an effect that is already attached succeeds without change instead of
            // refusing, so repeating the command is harmless.
            return new EditResult(project);
        }

        return new EditResult(CommandHelpers.ReplaceClip(project, media with { Effects = media.Effects.Add(effect.NewEntry()) }));
    }
}

/// <summary>클립에서 효과를 뺀다.</summary>
public sealed record RemoveEffect(string ClipId, string EffectId) : EditCommand("효과 뺌")
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not MediaClip media)
        {
            return CommandHelpers.Refuse(project, "효과를 뺄 클립을 찾을 수 없습니다");
        }

        // The IsDefaultOrEmpty guard avoids enumerating a default array. The fallback tuple makes
        // a missing id yield -1, and only the first entry with a matching Id is removed.
        var index = media.Effects.IsDefaultOrEmpty
            ? -1
            : media.Effects.Select((e, i) => (entry: e, index: i)).FirstOrDefault(x => x.entry.Id == EffectId, (null!, -1)).index;

        // 안 걸려 있으면 할 일이 없이 성공한다.
        if (index < 0)
        {
            return new EditResult(project);
        }

        return new EditResult(CommandHelpers.ReplaceClip(project, media with { Effects = media.Effects.RemoveAt(index) }));
    }
}

/// <summary>
/// 효과 값 하나를 바꾼다. 키프레임을 걸지 않은 값은 <paramref name="At"/> 을 무시하고 바꾸고,
/// 키프레임을 건 값은 그 자리의 건반을 바꾸거나 <paramref name="At"/> 이 가리키는 자리에 건반을 만든다.
/// </summary>
public sealed record SetEffectValue(string ClipId, string EffectId, string Key, double Value, long? At = null)
    : EditCommand("효과 값 바꿈")
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not MediaClip media)
        {
            return CommandHelpers.Refuse(project, "효과를 바꿀 클립을 찾을 수 없습니다");
        }

        // An unknown effect id and an effect that is not attached to this clip get the same
        // refusal.
        if (EffectTable.Find(EffectId) is not ParameterEffect effect || effect.EntryOf(media) is not { } entry)
        {
            return CommandHelpers.Refuse(project, "클립에 그 효과가 없습니다");
        }

        if (effect.Row(Key) is not { } row)
        {
            return CommandHelpers.Refuse(project, "알 수 없는 효과 값입니다");
        }

        // A null from Clamp means the input is not usable as a number. Otherwise the clamped
        // result, not the raw Value, is what gets stored.
        if (ParameterEffect.Clamp(row, Value) is not { } value)
        {
            return CommandHelpers.Refuse(project, "효과 값이 수가 아닙니다");
        }

        var current = ParameterEffect.ValueOf(entry, row);
        AnimatedValue updated;

        if (current.IsAnimated)
        {
            if (At is not { } at)
            {
                return CommandHelpers.Refuse(project, "키프레임이 있는 값은 시각이 있어야 바꿀 수 있습니다");
            }

            // The time must lie in the half-open range from 0 to Length. With Length 100, times 0
            // through 99 are accepted and 100 is refused.
            if (at < 0 || at >= media.Length)
            {
                return CommandHelpers.Refuse(project, "재생헤드가 클립 밖에 있습니다");
            }

            // This finds the index of the keyframe placed exactly at this time, or -1 if none sits
            // there.
            var existing = current.Keys
                .Select((k, i) => (key: k, index: i))
                .FirstOrDefault(x => x.key.At == at, (null!, -1)).index;

            if (existing >= 0)
            {
                // Writing the same value onto an existing keyframe returns the unchanged project.
                if (current.Keys[existing].Value == value)
                {
                    return new EditResult(project);
                }

                updated = current with
                {
                    Keys = current.Keys.SetItem(existing, current.Keys[existing] with { Value = value })
                };
            }
            else
            {
                // The new keyframe is appended and the list is re-sorted by At, so keys stay in
                // time order. For example, keys at 0 and 50 plus a new one at 20 become 0, 20, 50.
                updated = current with
                {
                    Keys = ImmutableCollectionsMarshal.AsImmutableArray(current.Keys.Add(new Keyframe
                    {
                        At = at,
                        Value = value
                    })
                    .OrderBy(k => k.At)
                    .ToArray())
                };
            }
        }
        else
        {
            // 값이 같고 서식에도 이미 놓여 있으면 건드릴 것이 없다 — 같은 명령이 되풀이돼도 같은 값을 낸다.
            if (current.Value == value && entry.Values.ContainsKey(Key))
            {
                return new EditResult(project);
            }

            // For a value without keyframes, At plays no part and the constant is replaced.
            updated = current with { Value = value };
        }

        return new EditResult(EffectEdit.Put(project, media, entry, Key, updated));
    }
}

/// <summary>
/// 효과 값 하나의 키프레임 사용을 켜고 끈다. 켜면 그 자리의 값 하나의 서식이 되고, 끄면 <paramref name="At"/> 의
/// 값이 된다.
/// </summary>
public sealed record SetEffectKeyframing(string ClipId, string EffectId, string Key, bool On, long At)
    : EditCommand("효과 키프레임 정함")
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not MediaClip media)
        {
            return CommandHelpers.Refuse(project, "클립을 찾을 수 없습니다");
        }

        if (EffectTable.Find(EffectId) is not ParameterEffect effect || effect.EntryOf(media) is not { } entry)
        {
            return CommandHelpers.Refuse(project, "클립에 그 효과가 없습니다");
        }

        // Only rows marked Animatable can have keyframing switched.
        if (effect.Row(Key) is not { Animatable: true } row)
        {
            return CommandHelpers.Refuse(project, "키프레임을 걸 수 없는 값입니다");
        }

        var current = ParameterEffect.ValueOf(entry, row);

        // 이미 그 상태면 할 일이 없이 성공한다.
        if (current.IsAnimated == On)
        {
            return new EditResult(project);
        }

        AnimatedValue updated;

        if (On)
        {
            // The time is range-checked only when turning keyframing on, because only then is a
            // keyframe created at that time.
            if (At < 0 || At >= media.Length)
            {
                return CommandHelpers.Refuse(project, "재생헤드가 클립 밖에 있습니다");
            }

            // The single keyframe holds the current constant, so the value does not change at the
            // moment keyframing starts.
            updated = current with { Keys = ImmutableArray.Create(new Keyframe { At = At, Value = current.Value }) };
        }
        else
        {
            // Turning keyframing off evaluates the curve at At and keeps that result as a plain
            // constant. All other keyframes are dropped.
            updated = new AnimatedValue(current.Evaluate(At));
        }

        return new EditResult(EffectEdit.Put(project, media, entry, Key, updated));
    }
}
