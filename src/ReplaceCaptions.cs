/*
 * Replaces a subtitle track's clips with a cleaned copy of the given list. Clips shorter than 1
 * are dropped, starts are clamped to zero, and the list is sorted with overlapping starts pushed
 * to the previous end. IDs are then reconciled with the track's existing clips, so reused clips
 * keep their identity and extension data. When nothing differs, the original project is returned
 * untouched.
 */
namespace EVRARO.Editing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>자막 트랙에서 클립 목록을 통째로 바꿉니다.
/// 바꾸면 결과는 시작 순서의 목록이며, 고유 ID는 이 트랙에 있던 클립의 ID와만 비교합니다.</summary>
public sealed record ReplaceCaptions(string TrackId, IReadOnlyList<CaptionClip> Clips)
    : EditCommand("자막 불러옴") {
    public override EditResult Apply(Project project) {
        var track = ProjectQueries.FindTrack(project, TrackId);
        if (track is null || track.Kind != TrackKind.Subtitle) return CommandHelpers.Refuse(project, "자막 트랙을 찾을 수 없습니다");

        var sequence = project.Sequence;
        var clips = (Clips ?? [])
            .Where(c => c is not null && c.Length >= 1)
            .Select(c => c with {
                Start = Math.Max(0, c.Start),
                Text = ProjectRules.CleanCaptionText(c.Text),
                Look = ProjectRules.CleanLook(c.Look, sequence.Width, sequence.Height),
                Name = string.IsNullOrEmpty(c.Name) ? ProjectRules.CaptionClipName : c.Name,
            })
            .OrderBy(c => c.Start)
            .ToList();
        // 정렬 뒤에 이전 끝보다 앞선 클립의 시작을 밀어냅니다.
        for (var i = 1; i < clips.Count; i++)
            if (clips[i].Start < clips[i - 1].End) clips[i] = clips[i] with { Start = clips[i - 1].End };

        // 고유 ID를 채웁니다.
        var pool = new IdPool(project);
        // Only IDs already on this track may be kept, so input IDs from elsewhere are cleared.
        var otherIds = track.Clips.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < clips.Count; i++) {
            var id = clips[i].Id;
            // 비었거나 이 트랙에 없던 ID, 또는 같은 묶음 안에서 겹치는 ID는 비웁니다
            if (string.IsNullOrEmpty(id) || !otherIds.Contains(id) || !taken.Add(id)) clips[i] = clips[i] with { Id = "" };
        }
        // A blank slot first tries the ID of the old clip at the same index. If that ID is already
        // claimed in this batch, a fresh one is drawn instead.
        for (var i = 0; i < clips.Count; i++) {
            if (clips[i].Id.Length <= 0) {
                var previousId = i < track.Clips.Length ? track.Clips[i].Id : null;
                clips[i] = clips[i] with { Id = previousId is not null && taken.Add(previousId) ? previousId : TakeFresh(pool, taken) };
            }
        }

        // 새 클립에 없는 확장 속성(Extra)은 같은 ID의 이전 클립에서 이어받습니다
        var previous = track.Clips.OfType<CaptionClip>().ToDictionary(c => c.Id, StringComparer.Ordinal);
        for (var i = 0; i < clips.Count; i++) {
            if (!previous.TryGetValue(clips[i].Id, out var old)) continue;
            // Only a missing Extra is inherited, so an explicit Extra on the new clip wins.
            if (clips[i].Extra is null && old.Extra is not null) clips[i] = clips[i] with { Extra = old.Extra };
            if (clips[i].Look.Extra is null && old.Look?.Extra is { } rest) clips[i] = clips[i] with { Look = clips[i].Look with { Extra = rest } };
        }

        // 바뀌는 게 없으면 원래 프로젝트를 그대로 돌려줍니다
        if (clips.Count == track.Clips.Length && clips.Zip(track.Clips).All(x => x.First.Equals(x.Second))) return new EditResult(project, null);

        // Builds the new track from the list's array, and the pool is stamped onto the result only
        // on this changed path.
        var next = project with { Tracks = project.Tracks.Replace(track, track with { Clips = ImmutableCollectionsMarshal.AsImmutableArray(clips.Cast<Clip>().ToArray()) }) };
        return new EditResult(pool.Stamp(next), null);
    }

    static string TakeFresh(IdPool pool, HashSet<string> taken) {
        string id;
        // Loops until the pool yields an ID not already claimed in this batch.
        do id = pool.Take("c"); while (!taken.Add(id));
        return id;
    }
}
