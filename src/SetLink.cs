using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>영상과 소리 클립을 엮거나 푼다. Linked true이면 ClipIds의 영상 하나와 소리 클립들을 엮는다.</summary>
public sealed record SetLink(IReadOnlyList<string> ClipIds, bool Linked) : EditCommand("링크 바꿈")
{
    public override EditResult Apply(Project project)
    {
        var clips = ProjectQueries.Existing(project, ClipIds ?? []).Select(id => ProjectQueries.FindClip(project, id)).ToList();

        if (!Linked) // 푸는 쪽은 되묻지 않고 푼다
        {
            // Unlinking clears LinkId only on the chosen clips. Partners left alone are handled by
            // DissolveBrokenLinks.
            var toUnlink = clips.OfType<MediaClip>().Where(m => m.LinkId is not null).ToList();
            if (toUnlink.Count == 0) return new(project);
            return new(ProjectRules.DissolveBrokenLinks(
                toUnlink.Aggregate(project, (p, m) => CommandHelpers.ReplaceClip(p, m with { LinkId = null })), out _));
        }

        // 엮기: 고른 클립이 전부 미디어이고, 영상 하나와 소리 클립이 같은 자리에 있어야 한다
        if (clips.Count < 2 || clips.Any(c => c is not MediaClip))
            return CommandHelpers.Refuse(project, "영상 하나와 소리 클립을 함께 골라야 묶을 수 있습니다");
        var media = clips.Cast<MediaClip>().ToList();
        // Exactly one video clip and at least one audio clip are required.
        if (media.Count(c => c is VideoClip) != 1 || !media.Any(c => c is AudioClip))
            return CommandHelpers.Refuse(project, "영상 하나와 소리 클립을 함께 골라야 묶을 수 있습니다");
        if (!ProjectRules.IsValidLink(media)) return CommandHelpers.Refuse(project, "같은 자리 · 같은 길이의 클립만 묶을 수 있습니다");

        var same = media[0].LinkId; // 이미 이 둘이 한 묶음이면 그대로
        // This is a no-op only when the chosen clips already form exactly one whole group.
        if (same is not null && media.All(m => m.LinkId == same) && ProjectQueries.LinkGroup(project, media[0].Id).Length == media.Count)
            return new(project);

        var ids = new IdPool(project);
        // A fresh link is used even if some clips were linked before. Old partners left behind are
        // dissolved by DissolveBrokenLinks.
        var link = ids.Take("L");
        var result = media.Aggregate(project, (p, m) => CommandHelpers.ReplaceClip(p, m with { LinkId = link }));
        return new(ids.Stamp(ProjectRules.DissolveBrokenLinks(result, out _)));
    }
}
