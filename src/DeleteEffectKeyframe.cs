using System.Linq;


namespace EVRARO.Editing;

/// <summary>이 클립의 파라미터 효과에서 그 자리의 키프레임을 지운다. 다른 자리도, 이 미디어도 바꾸지 않는다.
/// 키프레임이 한 장뿐이면 그것을 지울 때 그 값의 정지값으로 접힌다. 그 정지값은 쓰기(<see cref="SetEffectValue"/>)처럼
/// 살균하지 않는다 — 있던 자료를 건드리지 않는다.</summary>
public sealed record DeleteEffectKeyframe(string ClipId, string EffectId, string Key, long At) : EditCommand("키프레임 지움")
{
    public override EditResult Apply(Project project)
    {
        if (ProjectQueries.FindClip(project, ClipId) is not MediaClip clip)
            return CommandHelpers.Refuse(project, "클립을 찾을 수 없습니다");

        if (EffectTable.Find(EffectId) is not ParameterEffect def
            || def.EntryOf(clip) is not { } entry || def.Row(Key) is not { } row)
            return CommandHelpers.Refuse(project, "클립에 그 효과가 없습니다");

        var current = ParameterEffect.ValueOf(entry, row);
        // The (null!, -1) fallback makes a missing key give index -1, so the refusal below covers
        // it; a default array is tested first since Select would throw on it.
        int index = current.Keys.IsDefaultOrEmpty
            ? -1 : current.Keys.Select((k, i) => (k, i)).FirstOrDefault(x => x.k.At == At, (null!, -1)).i;

        if (index < 0) return CommandHelpers.Refuse(project, "그 자리에 키프레임이 없습니다");

        // Removing the only key would leave an animation with no frames, so it folds to a static
        // value holding that key's value instead.
        var next = current.Keys.Length == 1
            ? new AnimatedValue(current.Keys[0].Value)
            : current with { Keys = current.Keys.RemoveAt(index) };

        // Only this key of this effect entry is replaced; other rows and the media stay as they
        // are.
        return new(EffectEdit.Put(project, clip, entry, Key, next));
    }
}
