namespace EVRARO.Editing;

/// <summary>
/// 효과 묶기 값이 바뀌는 명령이 같이 쓰는 끼워 넣기. 서식 값 하나를 바꾸는 일과, 키프레임에 매이지 않은 묶기 값을 바꾸는
/// 일이 같은 갈아 넣기로 선다.
/// </summary>
internal static class EffectEdit
{
    /// <summary>이 매체를 같은 자리에 두고, <paramref name="entry"/> 의 <paramref name="key"/> 묶기 값만 <paramref name="value"/> 로 갈아 넣는다.</summary>
    public static Project Put(Project project, MediaClip media, EffectEntry entry, string key, AnimatedValue value)
    {
        // Looks the entry up by equality in the clip's list, so it must be the same entry the
        // command read from this clip.
        var index = media.Effects.IndexOf(entry);
        // SetItem adds the key if the entry did not yet hold it, otherwise replaces it.
        var kept = entry with { Values = entry.Values.SetItem(key, value) };
        return CommandHelpers.ReplaceClip(project, media with { Effects = media.Effects.SetItem(index, kept) });
    }
}
