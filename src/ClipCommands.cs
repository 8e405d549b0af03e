/*
 * Defines two edit commands that each turn a Project into an EditResult, either a changed project
 * or a refusal. SplitClips collects the chosen clips (with their linked partners when WithLinked
 * is set), keeps those that strictly contain the cut frame, and cuts each one into a front that
 * replaces the original and a rear added to the same track. TrimClip moves one edge of a clip, and
 * of its link group when WithLinked is set. It limits the move by source media bounds, the
 * timeline head and neighbouring clips, and in ripple mode it shifts the later clips instead. Both
 * commands finish by dissolving links the edit broke.
 */
using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>클립을 자른다. At은 타임라인 프레임이다.</summary>
public sealed record SplitClips(IReadOnlyList<string> ClipIds, long At, bool WithLinked = true) : EditCommand("클립 자름")
{
    public override EditResult Apply(Project project)
    {
        // 고른 클립 중 자름 자리가 안에 들어 있는 것만 자른다.
        var targets = (WithLinked ? ProjectQueries.WithLinked(project, ClipIds ?? [])
                                  : ProjectQueries.Existing(project, ClipIds ?? []))
            .Select(id => ProjectQueries.Locate(project, id)!.Value)
            .Where(x => x.Clip.Start < At && At < x.Clip.End)
            .ToList();
        // The comparisons are strict, so a cut frame lying exactly on a clip's start or end
        // excludes that clip; if nothing remains, the project comes back with a refusal.
        if (targets.Count == 0) return CommandHelpers.Refuse(project, "자를 자리가 고른 클립 안에 있지 않습니다");

        var cut = targets.Select(t => t.Clip.Id)
                         .ToHashSet(StringComparer.Ordinal);
        var ids = new IdPool(project);
        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        var edit = new TrackEdits(project);
        foreach (var (track, clip) in targets)
        {
            // For example, a clip starting at 100 cut at At 130 gives offset 30, so the front is
            // 30 frames long and the rear starts at 130.
            var offset = At - clip.Start;
            string? back = null;
            // A rear gets a new link only when every member of its link group is being cut. The
            // rears of one group share the id stored under the old link, and otherwise back stays
            // null.
            if (clip is MediaClip { LinkId: { } oldLink }
                && ProjectQueries.LinkGroup(project, clip.Id).All(c => cut.Contains(c.Id))
                && !links.TryGetValue(oldLink, out back))
                links[oldLink] = back = ids.Take("L"); // 묶음이 통째로 잘리면 뒤쪽 조각들은 새 링크로 묶는다
            var (front, rear) = Split(clip, offset, ids.Take("c"), back);
            edit.Replace(track.Id, front);
            edit[track.Id].Add(rear);
        }
        // Stamp follows the link cleanup so the ids drawn from the pool are recorded on the final
        // project.
        return new(ids.Stamp(ProjectRules.DissolveBrokenLinks(edit.Apply(project), out _)));
    }

    /// <summary>한 클립을 offset 프레임 자리에서 자른다. 뒤쪽은 backId와 backLink로 나간다.</summary>
    internal static (Clip Front, Clip Back) Split(Clip clip, long offset, string backId, string? backLink)
    {
        var front = clip with { Length = offset };
        var back = clip with { Id = backId, Start = clip.Start + offset, Length = clip.Length - offset };
        // The rear's In advances by offset so source frames stay continuous, e.g. In 10 with
        // offset 30 gives 40.
        if (back is MediaClip media) back = media with { In = media.In + offset, LinkId = backLink };
        return ClipEffects.Split(front, back, offset);
    }
}

/// <summary>클립의 한쪽 끝을 끈다. NewEdge는 타임라인 프레임(새 시작 또는 새 끝)이다.</summary>
public sealed record TrimClip(string ClipId, ClipEdge Edge, long NewEdge, bool Ripple = false,
                              bool WithLinked = true) : EditCommand("클립 다듬음")
{
    public override EditResult Apply(Project project)
    {
        var anchor = ProjectQueries.Locate(project, ClipId);
        if (anchor is null) return CommandHelpers.Refuse(project, "다듬을 클립을 찾을 수 없습니다");

        var group = (WithLinked ? ProjectQueries.LinkGroup(project, ClipId) : [anchor.Value.Clip])
            .Select(c => ProjectQueries.Locate(project, c.Id)!.Value).ToList();

        var (start, end, length) = (anchor.Value.Clip.Start, anchor.Value.Clip.End, anchor.Value.Clip.Length);
        var media = group.Select(m => m.Clip).OfType<MediaClip>().ToList();

        long delta;
        if (Edge == ClipEdge.Start)
        {
            // The start can be pulled left at most as far as the smallest In, e.g. In 20 allows
            // delta down to -20. With no media, a quartered sentinel stands in so that later
            // arithmetic does not overflow.
            var lowest = media.Count > 0 ? -media.Min(m => m.In) : long.MinValue / 4; // 원본 머리에 닿으면 멈춘다
            if (!Ripple)
            {
                lowest = Math.Max(lowest, -start); // 타임라인 머리(음수 시간)로는 못 내민다
                // A non-ripple trim stops at the end of the previous clip on each track of the
                // group.
                foreach (var m in group) lowest = Math.Max(lowest, CommandHelpers.PreviousEnd(m.Track, m.Clip) - start);
            }
            // The upper bound keeps at least one frame, e.g. start 100, length 50, NewEdge 160
            // gives delta 49.
            delta = Math.Clamp(NewEdge - start, Math.Min(lowest, 0), length - 1);
        }
        else
        {
            var highest = media.Count > 0 ? media.Min(m => TailRoom(project, m)) : long.MaxValue / 4;
            if (!Ripple)
                foreach (var m in group)
                    if (CommandHelpers.NextStart(m.Track, m.Clip) is { } next) highest = Math.Min(highest, next - end);
            delta = Math.Clamp(NewEdge - end, 1 - length, Math.Max(highest, 0));
        }
        // A zero delta returns the project unchanged, without a refusal.
        if (delta == 0) return new(project);

        var edit = new TrackEdits(project);
        foreach (var (track, clip) in group)
        {
            Clip resized;
            if (Edge == ClipEdge.Start)
            {
                // In ripple mode the clip keeps its timeline start, and only its length and source
                // In change.
                resized = clip with { Start = Ripple ? clip.Start : clip.Start + delta, Length = clip.Length - delta };
                if (resized is MediaClip m) resized = m with { In = m.In + delta };
                resized = ClipEffects.MoveStart(resized, delta);
            }
            else resized = ClipEffects.FitToLength(clip with { Length = clip.Length + delta });
            edit.Replace(track.Id, resized);
        }
        var result = edit.Apply(project);
        if (Ripple)
        {
            var dir = Edge == ClipEdge.Start ? -delta : delta; // 오른쪽 클립만 민다, 왼쪽은 제 자리
            var shift = new Dictionary<string, long>(StringComparer.Ordinal);
            var groupIds = group.Select(m => m.Clip.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var trackId in group.Select(m => m.Track.Id).Distinct())
                foreach (var clip in ProjectQueries.FindTrack(result, trackId).Clips)
                    if (!groupIds.Contains(clip.Id) && clip.Start >= end) shift[clip.Id] = dir;
            if (CommandHelpers.CheckLinkedShifts(result, shift) is { } refusal) return CommandHelpers.Refuse(project, refusal);
            result = CommandHelpers.ShiftClips(result, shift);
        }
        // A clip trimmed alone no longer matches its partners, so it is detached from its group.
        if (!WithLinked) result = CommandHelpers.DetachFromGroups(result, new HashSet<string>(StringComparer.Ordinal) { ClipId });
        return new(ProjectRules.DissolveBrokenLinks(result, out _));
    }

    /// <summary>클립이 원본 끝으로 밀려나기 전까지 늘릴 수 있는 프레임 수다.</summary>
    private static long TailRoom(Project project, MediaClip clip)
    {
        var source = ProjectQueries.FindSource(project, clip.SourceId);
        // A missing source allows no extension. For example, 300 source frames with In 100 and
        // Length 150 leaves 50.
        return source is null ? 0 : ProjectQueries.SourceFrames(project, source) - clip.In - clip.Length;
    }
}
