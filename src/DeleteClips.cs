/*
 * Removes the given clips, with their linked partners unless WithLinked is off, and unlinks groups
 * left incomplete. With Ripple, each remaining clip moves left by the total length of the removed
 * clips from its track that ended at or before its start. Shifts that would split a linked group
 * are refused, and unused sources are pruned last.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace EVRARO.Editing;

/// <summary>지운 몸통의 쌍도 같이 간다</summary>
public sealed record DeleteClips(IReadOnlyList<string> ClipIds, bool Ripple, bool WithLinked = true) : EditCommand("클립 뺌")
{
    public override EditResult Apply(Project project)
    {
        // A null ClipIds counts as empty and leads to the refusal below.
        var ids = WithLinked ? ProjectQueries.WithLinked(project, ClipIds ?? Array.Empty<string>())
                              : ProjectQueries.Existing(project, ClipIds ?? Array.Empty<string>());
        if (ids.IsEmpty) return CommandHelpers.Refuse(project, "뺄 클립이 없습니다");
        var located = ids.Select(id => ProjectQueries.Locate(project, id)!.Value).ToList();
        var edits = new TrackEdits(project);
        edits.RemoveMany(located);
        // 짝이 빠진 묶음은 푼다
        var next = ProjectRules.DissolveBrokenLinks(edits.Apply(project), out _);
        if (Ripple)
        {
            var pulled = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var track in next.Tracks)
            {
                var gone = located.Where(r => r.Track.Id == track.Id).Select(r => r.Clip).OrderBy(c => c.End).ToList();
                if (gone.Count == 0) continue;
                // prefix[k] sums the first k removed lengths in end order, e.g. lengths 10 and 5
                // give 0, 10, 15.
                var prefix = new long[gone.Count + 1];
                for (int index = 0; index < gone.Count; index++) prefix[index + 1] = prefix[index] + gone[index].Length;
                foreach (var clip in track.Clips)
                {
                    // Counts the removed clips that end at or before this clip's start; with ends
                    // 10 and 25, a clip at 30 gets lo = 2 and moves by -15.
                    int lo = 0, hi = gone.Count;
                    while (lo < hi)
                    {
                        var middle = (lo + hi) >>> 1;
                        if (gone[middle].End <= clip.Start) lo = middle + 1; else hi = middle;
                    }
                    var remove = prefix[lo];
                    if (remove > 0) pulled[clip.Id] = -remove;
                }
            }
            {
                // 묶인 짝이 서로 다르게 밀리면 거절한다
                var torn = CommandHelpers.CheckLinkedShifts(next, pulled);
                if (torn is not null) return CommandHelpers.Refuse(project, torn);
            }
            next = CommandHelpers.ShiftClips(next, pulled);
        }
        return new EditResult(ProjectRules.PruneSources(next));
    }
}
