namespace EVRARO.Editing;

using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO;

/// <summary>끌어온 파일을 타임라인에 올리는 일. 붙임과 올림이 함께 쓴다.</summary>
internal static class MediaPlacing
{
    /// <summary>
    /// 원본을 트랙에 올린다. 영상 트랙에 놓을 때는 묶어 둔 소리를 오디오 트랙에 함께 놓고,
    /// 그림과 소리를 한 묶음으로 잇는다.
    /// </summary>
    /// <param name="project">고치기 전의 프로젝트.</param>
    /// <param name="source">쓸 원본.</param>
    /// <param name="trackId">둘 트랙. null 이면 첫 영상 트랙.</param>
    /// <param name="start">놓을 자리(신 프레임). null 이면 맨 뒤.</param>
    /// <param name="inPoint">원본에서 쓰기 시작할 자리(원본 프레임, 원본 안으로 자른다).</param>
    /// <param name="length">길이(프레임). null 이면 첫 길이 규칙을 따른다. 원본이 한 프레임보다 짧으면 실패한다.</param>
    /// <param name="withLinkedAudio">영상 트랙에 놓을 때 원본에 소리가 있으면, 오디오 트랙까지 마련해 함께 놓는다.</param>
    public static EditResult Put(
        Project project,
        MediaSource? source,
        string? trackId, long? start, long inPoint, long? length, bool withLinkedAudio)
    {
        if (source is null)
        {
            return CommandHelpers.Refuse(project, "놓을 원본이 없습니다");
        }

        // 트랙 — 정하지 않았으면 첫 영상 트랙.
        var on = trackId is null
            ? ProjectQueries.FirstTrack(project, TrackKind.Video)
            : ProjectQueries.FindTrack(project, trackId);
        if (on is null)
        {
            return CommandHelpers.Refuse(project, "트랙을 찾을 수 없습니다");
        }
        // Title tracks hold only captions, so media is refused there before the source is added to
        // the project.
        if (on.Kind == TrackKind.Subtitle)
        {
            return CommandHelpers.Refuse(project, "자막 트랙에는 영상을 놓을 수 없습니다");
        }
        var label = ProjectQueries.Label(project, on.Id);
        var slot = ProjectQueries.IndexOf(project, on.Id);
        var pool = new IdPool(project);

        // 원본을 프로젝트에 들인다.
        var grown = CommandHelpers.IncludeSource(project, source, pool, out var bound);
        var frames = ProjectQueries.SourceFrames(grown, bound);
        if (frames < 1)
        {
            // Every refusal returns the untouched project, so the source and any tracks added to
            // grown are discarded.
            return CommandHelpers.Refuse(project, $"원본이 한 프레임보다 짧습니다 · {bound.Name}");
        }

        // 놓을 트랙 종류 — 영상 트랙이면 그림과, 묶을 때는 소리도. 다른 트랙에는 소리만.
        var kinds = new List<TrackKind>();
        // On a video track, a source with no picture still goes down as audio on an audio track. A
        // source with picture gets audio only when linking is asked for.
        if (on.Kind == TrackKind.Video)
        {
            if (bound.HasVideo)
            {
                kinds.Add(TrackKind.Video);
            }
            if (bound.HasAudio && (withLinkedAudio || !bound.HasVideo))
            {
                kinds.Add(TrackKind.Audio);
            }
        }
        else if (bound.HasAudio)
        {
            kinds.Add(TrackKind.Audio);
        }
        else
        {
            return CommandHelpers.Refuse(project, $"소리가 없는 클립이라 {label} 에 올릴 수 없습니다 · {bound.Name}");
        }
        if (kinds.Count == 0)
        {
            return CommandHelpers.Refuse(project, $"그림도 소리도 없는 파일입니다 · {bound.Name}");
        }

        // 고른 트랙이 아닌 종류는 그 곁에 트랙을 마련한다.
        var lanes = new List<Track>();
        foreach (var kind in kinds)
        {
            if (kind == on.Kind)
            {
                lanes.Add(ProjectQueries.FindTrack(grown, on.Id)!);
            }
            else
            {
                // When EnsureTrack gives no track, that kind is dropped. If nothing is left, the
                // command is refused below.
                grown = CommandHelpers.EnsureTrack(grown, kind, slot, pool, out var made);
                if (made is not null)
                {
                    lanes.Add(made);
                }
            }
        }
        if (lanes.Count == 0)
        {
            return CommandHelpers.Refuse(project,
                $"소리를 놓을 {TrackKinds.Label(TrackKind.Audio, slot)} 트랙을 만들 수 없습니다");
        }

        // With 100 source frames and an in point of 250, within becomes 99 and count becomes 1.
        var within = Math.Clamp(inPoint, 0, frames - 1);
        length ??= ProjectRules.FirstLength(bound, grown.Sequence.FrameRate);
        // The rest of the source after the in point is used only if FirstLength also gives null.
        // The count always stays between 1 and frames minus within.
        var count = Math.Clamp(length ?? frames - within, 1, frames - within);
        // An appended clip goes after the latest end across every lane, so picture and sound start
        // together.
        var at = start ?? lanes.Max(ProjectQueries.TrackEnd);

        // 자리 — 어느 트랙에도 비집지 않는다(그림과 소리가 한 걸음이 되려면 같은 시각의 빈 곳으로 들어가야 한다).
        var band = new List<IReadOnlyList<Clip>>();
        band.AddRange(lanes.Select(t => (IReadOnlyList<Clip>)t.Clips));
        // All lanes are placed together, so the chosen time is free on each of them and linked
        // clips stay aligned.
        var fit = Placement.Place(band, at, count);
        if (fit is null)
        {
            return CommandHelpers.Refuse(project, $"{label} 에 놓을 자리가 없습니다 · 다른 클립 사이가 모자랍니다");
        }
        var (placedAt, placedLength) = fit.Value;

        // A link id is taken only when more than one clip is made, so a lone clip stays unlinked.
        var link = lanes.Count > 1 ? pool.Take("L") : null;
        var edits = new TrackEdits(grown);
        foreach (var lane in lanes)
        {
            MediaClip clip = lane.Kind != TrackKind.Video
                ? new AudioClip
                {
                    Id = pool.Take("c"),
                    Name = bound.Name,
                    Start = placedAt,
                    Length = placedLength,
                    SourceId = bound.Id,
                    In = within,
                    LinkId = link,
                }
                : new VideoClip
                {
                    Id = pool.Take("c"),
                    Name = bound.Name,
                    Start = placedAt,
                    Length = placedLength,
                    SourceId = bound.Id,
                    In = within,
                    LinkId = link,
                };
            edits[lane.Id].Add(clip);
        }
        return new EditResult(pool.Stamp(edits.Apply(grown)));
    }
}
