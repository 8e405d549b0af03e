/*
 * Sets one edge's fade on a media clip, capped so both fades fit within the clip, and returns the
 * project unchanged when nothing differs.
 */
namespace EVRARO.Editing;

/// <summary>미디어 클립의 들어오기·나가기 페이드 길이를 바꾼다 · 다른 쪽 페이드와 겹치지 않게 자른다.</summary>
public sealed record SetFade(string ClipId, FadeEdge Edge, long Length) : EditCommand("페이드 바꿈") {
    public override EditResult Apply(Project project) {
        if (project.FindClip(ClipId) is not MediaClip clip)
            return CommandHelpers.Refuse(project, "페이드를 걸 클립을 찾을 수 없습니다");
        long other = Edge == FadeEdge.In ? clip.FadeOut?.Length ?? 0 : clip.FadeIn?.Length ?? 0;
        // Example: a 100-long clip with a 30 fade-out asked for a 90 fade-in gets 70; negative
        // requests become 0.
        long length = Math.Clamp(Length, 0, Math.Max(0, clip.Length - other));
        static Fade? Keep (Fade? old, ref long length) {
            if (length <= 0) return null;
            // Returning the same instance lets the reference check below spot a no-op.
            if (old?.Length == length) return old;
            return new Fade { Length = length };
        }
        Fade? fadeIn, fadeOut;
        if (Edge == FadeEdge.In) { fadeIn = Keep(clip.FadeIn, ref length); fadeOut = clip.FadeOut; }
        else { fadeOut = Keep(clip.FadeOut, ref length); fadeIn = clip.FadeIn; }
        // A zero length on an edge that had no fade also ends here.
        if (ReferenceEquals(fadeIn, clip.FadeIn) && ReferenceEquals(fadeOut, clip.FadeOut))
            return new EditResult(project);
        return new EditResult(CommandHelpers.ReplaceClip(project, clip with { FadeIn = fadeIn, FadeOut = fadeOut }));
    }
}
