/*
 * Moves one clip of the first video track to a new slot and lays that track out back to back from
 * its first clip's start, so gaps close. Linked partners take their leading clip's new start, and
 * the edit is refused if any track would then overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRARO.Editing;

/// <summary>V1 클립 하나를 다른 자리에 넣고 V1 을 빈틈 없이 다시 잇는다</summary>
public sealed record ReorderClip(string ClipId, int Slot) : EditCommand("클립 순서 바꿈")
{
    public override EditResult Apply(Project project)
    {
        var video = ProjectQueries.FirstTrack(project, TrackKind.Video);
        if (video is null || !video.Clips.Any(c => c.Id == ClipId))
            return CommandHelpers.Refuse(project, "V1 의 클립만 순서를 바꿀 수 있습니다");
        var clips = video.Clips.ToList();
        var from = clips.FindIndex(c => c.Id == ClipId);
        var slot = Math.Clamp(Slot, 0, clips.Count);
        // Slot counts positions between clips, so slot from or from + 1 leaves the order
        // unchanged; e.g. with A, B, C, moving A to slot 3 inserts it at 2 after removal, giving
        // B, C, A.
        if (slot == from || slot == from + 1) return new EditResult(project);
        var moved = clips[from];
        clips.RemoveAt(from);
        clips.Insert(slot > from ? slot - 1 : slot, moved);

        var starts = new Dictionary<string, long>(StringComparer.Ordinal);
        var cursor = video.Clips[0].Start;
        foreach (var clip in clips)
        {
            starts[clip.Id] = cursor;
            cursor += clip.Length;
        }
        // 자리는 V1 클립마다 정해지지만 묶인 짝은 이끄는 클립의 자리를 함께 받는다
        foreach (var (clip, _) in starts.ToList())
        {
            foreach (var sibling in ProjectQueries.LinkGroup(project, clip).Where(s => s.Id != clip))
            {
                starts[sibling.Id] = starts[clip];
            }
        }
        var shifts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (id, start) in starts)
        {
            // Only clips whose start actually changes are shifted.
            var delta = start - ProjectQueries.FindClip(project, id).Start;
            if (delta != 0) shifts[id] = delta;
        }
        if (shifts.Count == 0) return new EditResult(project);
        var next = CommandHelpers.ShiftClips(project, shifts);
        foreach (var track in next.Tracks)
        {
            for (int index = 1; index < track.Clips.Length; index++)
                if (track.Clips[index].Start < track.Clips[index - 1].End)
                    return CommandHelpers.Refuse(project, ProjectQueries.Label(next, track.Id) + " 의 다른 클립과 겹쳐 순서를 바꿀 수 없습니다");
        }
        return new EditResult(next);
    }
}
