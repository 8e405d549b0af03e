namespace EVRARO.Editing;

/// <summary>
/// 키프레임을 건 수치 변환자 값 하나를 바꾸는 기구.
/// </summary>
internal static class KeyframeEdit
{
    /// <summary>영상의 변환자 묶음 값 하나를 키프레임까지 찾는다.</summary>
    public static string? Find(Project project, string clipId, TransformProperty property, long at,
        out VideoClip? video, out AnimatedValue? value, out int index)
    {
        // Out values start empty so callers see null video, null value and index -1 whenever a
        // message is returned.
        video = null;
        value = null;
        index = -1;

        if (ProjectQueries.FindClip(project, clipId) is not VideoClip target)
        {
            return "영상 클립을 찾을 수 없습니다";
        }

        video = target;
        value = target.Transform.Get(property);

        // First key whose time equals at wins; index stays -1 and a message is returned when none
        // matches.
        for (var i = 0; i < value.Keys.Length; i++)
        {
            if (value.Keys[i].At != at)
            {
                continue;
            }

            index = i;
            return null;
        }

        return "그 자리에 키프레임이 없습니다";
    }

    /// <summary>바뀐 변환자 묶음을 제자리에 놓는다.</summary>
    public static Project Put(Project project, VideoClip video, TransformProperty property, AnimatedValue value)
    {
        // Only this property of the transform changes; the clip keeps its id so ReplaceClip puts
        // it back in place.
        return CommandHelpers.ReplaceClip(project, video with { Transform = video.Transform.With(property, value) });
    }
}
