using System.Linq;


namespace EVRARO.Editing;

/// <summary>복사해 두는 클립 하나하나 — 그 클립의 트랙 종류(<see cref="TrackKind"/>), 그 종류 안의 트랙 속번호,
/// 클립 자체, 그리고 MediaClip 이면 쓰는 그 MediaSource.</summary>
/// <param name="Kind">그 클립이 있었던 트랙의 종류.</param>
/// <param name="TrackIndex">그 클립이 있었던 트랙의 속번호.</param>
/// <param name="Clip">원본 클립.</param>
/// <param name="Source">그 클립이 <see cref="MediaClip"/> 이면 그것이 쓰는 미디어, 아니면 <c>null</c>.</param>
public sealed record CopiedClip(TrackKind Kind, int TrackIndex, Clip Clip, MediaSource? Source = null);

/// <summary>선택한 클립들을 <see cref="CopiedClip"/> 묶음으로 만든다.</summary>
public static class ClipCopy
{
    /// <summary>주어진 클립들을 위치순(시작 먼저, 같으면 트랙 종류 순서, 같으면 트랙 속번호 순)으로 담는다.
    /// 편집에 없는 클립 ID 나 트랙 종류를 알 수 없는 클립은 조용히 건너뛴다.</summary>
    /// <param name="project">복사할 편집.</param>
    /// <param name="clipIds">조사할 클립 ID 묶음.</param>
    /// <returns>위치순의 <see cref="CopiedClip"/> 들.</returns>
    public static System.Collections.Immutable.ImmutableArray<CopiedClip> From(
        Project project, System.Collections.Generic.IEnumerable<string> clipIds)
    {
        ArgumentNullException.ThrowIfNull(project);

        var found = new System.Collections.Generic.List<CopiedClip>();

        // A null id list is read as empty, so nothing is copied and no exception is thrown.
        foreach (string id in ProjectQueries.Existing(project, clipIds ?? System.Array.Empty<string>()))
        {
            // Ids whose track cannot be located are skipped without an error.
            if (ProjectQueries.Locate(project, id) is not (var track, var clip)) continue;
            if (!TrackKinds.TryOf(clip, out var kind)) continue;

            // Source may still be null if the media is missing; only MediaClip carries a source.
            MediaSource? source = clip is MediaClip mc ? ProjectQueries.FindSource(project, mc.SourceId) : null;

            // TrackIndex is the track's index looked up by track id, so paste can put the clip
            // back on the matching track.
            found.Add(new(kind, ProjectQueries.IndexOf(project, track.Id), clip, source));
        }

        // Sort by start, then kind order, then track index; two clips starting at 0 on video 1 and
        // audio 0 follow TrackKinds.Order.
        return [.. found.OrderBy(c => c.Clip.Start).ThenBy(c => TrackKinds.Order(c.Kind)).ThenBy(c => c.TrackIndex)];
    }
}
