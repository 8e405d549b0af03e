/*
 * Moves the given clips, with linked partners by default, by Delta in time and by TrackShift track
 * positions, creating destination tracks as needed. Each clip, or each fully moving link group,
 * gets one length clamped to the room between the destination's non-moving clips, so partners stay
 * equal. Clips are then removed and re-added on their targets, broken groups are dissolved, and
 * the id pool stamps the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace EVRARO.Editing;

/// <summary>클립을 시간과 트랙으로 옮긴다 · 묶인 짝도 같이 간다</summary>
public sealed record MoveClips(IReadOnlyList<string> ClipIds, long Delta, int TrackShift = 0, bool WithLinked = true) : EditCommand("클립 옮김")
{
    public override EditResult Apply(Project project)
    {
        var ids = WithLinked ? ProjectQueries.WithLinked(project, ClipIds ?? Array.Empty<string>())
                              : ProjectQueries.Existing(project, ClipIds ?? Array.Empty<string>());
        if (ids.IsEmpty) return CommandHelpers.Refuse(project, "옮길 클립이 없습니다");
        if (Delta == 0 && TrackShift == 0) return new EditResult(project);

        var moving = ids.Select(id => ProjectQueries.Locate(project, id)!.Value).ToList();
        var movingIds = ids.ToHashSet(StringComparer.Ordinal);
        var pool = new IdPool(project);

        // 클립마다 받을 트랙을 정하고 없으면 만든다
        var withTrack = project;
        var targetOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (track, clip) in moving)
        {
            // The slot is this track's position from ProjectQueries.IndexOf plus TrackShift; slots
            // outside 0 to MaxPerKind - 1 are refused.
            var slot = ProjectQueries.IndexOf(project, track.Id) + TrackShift;
            if (slot < 0) return CommandHelpers.Refuse(project, TrackKinds.Label(track.Kind, 0) + " 보다 앞 트랙은 없습니다");
            if (slot >= TrackKinds.MaxPerKind) return CommandHelpers.Refuse(project, $"트랙은 종류마다 {TrackKinds.MaxPerKind}개까지입니다");
            // EnsureTrack threads through withTrack, so tracks created for earlier clips are
            // reused; any refusal returns the untouched project and drops the tracks made so far.
            withTrack = CommandHelpers.EnsureTrack(withTrack, track.Kind, slot, pool, out var destination);
            if (destination is null) return CommandHelpers.Refuse(project, "옮길 트랙을 만들 수 없습니다");
            targetOf[clip.Id] = destination.Id;
        }

        // 받는 트랙마다 옮기지 않는 클립만 남긴 모양을 자리의 한계로 삼는다
        var lanes = new Dictionary<string, IReadOnlyList<Clip>>(StringComparer.Ordinal);
        foreach (var destinationId in targetOf.Values.Distinct())
        {
            lanes[destinationId] = ProjectQueries.FindTrack(withTrack, destinationId).Clips.Where(clip => !movingIds.Contains(clip.Id)).ToList();
        }

        // FitGroup turns Delta into the one offset applied to every moving clip, so their relative
        // spacing is kept.
        var delta = Placement.FitGroup(moving.Select(move => (Lane: (IReadOnlyList<Clip>)lanes[targetOf[move.Clip.Id]], Start: move.Clip.Start)).ToList(), Delta);
        var lengths = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var unit in moving.GroupBy(move => UnitKey(project, move.Clip, movingIds)))
        {
            // The unit takes the smallest clamped length of its members, so a fully moving link
            // group keeps matching lengths; a result under 1 means there is no room.
            var length = unit.Min(move => Placement.Clamp(lanes[targetOf[move.Clip.Id]], move.Clip.Start + delta, move.Clip.Length));
            if (length < 1)
            {
                return CommandHelpers.Refuse(project, "그 자리에는 놓을 수 없습니다 · 다른 클립 사이가 모자랍니다");
            }
            foreach (var move in unit) lengths[move.Clip.Id] = length;
        }

        // 자리, 트랙, 길이가 모두 그대로면 바꿀 것이 없다
        if (delta == 0 && moving.All(move => targetOf[move.Clip.Id] == move.Track.Id && lengths[move.Clip.Id] == move.Clip.Length))
            return new EditResult(project);

        var edits = new TrackEdits(withTrack);
        edits.RemoveMany(moving);
        foreach (var (_, clip) in moving)
        {
            var length = lengths[clip.Id];
            var next = clip with { Start = clip.Start + delta, Length = length };
            if (length != clip.Length) next = ClipEffects.FitToLength(next);
            edits[targetOf[clip.Id]].Add(next);
        }
        var moved = edits.Apply(withTrack);
        // Without WithLinked, moved clips leave their groups before broken links are dissolved.
        if (!WithLinked) moved = CommandHelpers.DetachFromGroups(moved, movingIds);
        moved = ProjectRules.DissolveBrokenLinks(moved, out _);
        return new EditResult(pool.Stamp(moved));
    }

    /// <summary>한 짝이 모두 옮겨지면 한 덩이로 친다</summary>
    private static string UnitKey(Project project, Clip clip, HashSet<string> moving)
    {
        // The L: and C: prefixes keep link ids and clip ids from colliding as group keys; a link
        // group that is only partly moving splits into single clips.
        if (clip is MediaClip { LinkId: { } link } && ProjectQueries.LinkGroup(project, clip.Id).All(member => moving.Contains(member.Id))) return "L:" + link;
        return "C:" + clip.Id;
    }
}
