/*
 * Cuts a project's timeline into video and audio chunks whose keys come from a description of
 * their content, so chunks with the same content share a key. Plan measures the sequence length,
 * gathers clip boundaries for each track role, and passes each boundary interval to Split. Split
 * cuts the interval into pieces no longer than a fixed frame count, aligned to a media clip's
 * start. Audio chunks also carry sample ranges derived from the frame rate. ExtendRun walks a
 * finished plan's video chunks to find how far a wanted run of frames continues.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace EVRARO.Editing;

/// <summary>작업표를 영상·소리 조각으로 나눈다.</summary>
/// <remarks>
/// 같은 내용의 조각은 같은 키를 받으므로, 한 번 채운 조각은 다시 쓸 수 있다.
/// </remarks>
public static class ChunkPlanner
{
    public const int MaxVideoFrames = 120;
    public const int MaxCanvasSide = 1280;

    /// <summary>작업표 길이 — 모든 클립 끝 가운데 가장 늦은 것.</summary>
    public static long SequenceLength(Project project)
    {
        // Disabled tracks count here too, unlike in Boundaries; with no clips the length is 0.
        long length = 0;
        foreach (var track in project.Tracks)
        {
            if (track.Clips.IsDefaultOrEmpty) continue;
            foreach (var clip in track.Clips)
                length = System.Math.Max(length, clip.End);
        }
        return length;
    }

    /// <summary>요청한 너비에 맞춰 가로세로 짝수의 캔버스 크기를 낸다.</summary>
    public static (int Width, int Height) CanvasFor(SequenceSettings sequence, int requestedWidth,
        int maxSide = MaxCanvasSide)
    {
        var sourceWidth = System.Math.Max(2, sequence.Width);
        var sourceHeight = System.Math.Max(2, sequence.Height);
        // A request of zero or less means the largest allowed side; the target is also capped by
        // maxSide and kept at 2 or more.
        var target = System.Math.Max(2, System.Math.Min(
            requestedWidth <= 0 ? maxSide : requestedWidth, maxSide));
        // The scale never enlarges: a 1920x1080 sequence with no request gets scale 1280/1920,
        // giving 1280x720.
        var scale = System.Math.Min(1.0, System.Math.Min(
            target / (double)sourceWidth, maxSide / (double)sourceHeight));
        // Clearing the low bit makes each side even by rounding an odd result down by one.
        var width = System.Math.Max(2, ((int)System.Math.Round(sourceWidth * scale)) & ~1);
        var height = System.Math.Max(2, ((int)System.Math.Round(sourceHeight * scale)) & ~1);
        return (width, height);
    }

    /// <summary>같은 역할의 켜진 트랙에서 클립 경계가 바뀌는 시각들.</summary>
    public static List<long> Boundaries(Project project, TrackKind kind, long length)
    {
        // The sorted set removes duplicates and always holds 0 and length, so neighbouring entries
        // form the intervals Split walks; a length of 0 leaves only 0 and yields no chunks.
        var set = new SortedSet<long> { 0, length };
        foreach (var track in project.Tracks)
        {
            if (TrackKinds.RoleOf(track.Kind) != TrackKinds.RoleOf(kind) || !track.Enabled ||
                track.Clips.IsDefaultOrEmpty) continue;
            foreach (var clip in track.Clips)
            {
                if (clip.Start > 0 && clip.Start < length) set.Add(clip.Start);
                if (clip.End > 0 && clip.End < length) set.Add(clip.End);
            }
        }
        return set.ToList();
    }

    /// <summary>작업표를 조각으로 나눈 계획을 만든다.</summary>
    /// <remarks>
    /// <paramref name="cache"/>가 있으면 조각 키 계산을 그쪽에 맡긴다.
    /// </remarks>
    public static ChunkPlan Plan(Project project, int canvasWidth, int canvasHeight,
        int maxVideoFrames = MaxVideoFrames, ChunkKeyCache? cache = null)
    {
        var context = new SliceContext(project, canvasWidth, canvasHeight);
        if (cache != null)
            return cache.Run(context,
                key => Plan(project, canvasWidth, canvasHeight, maxVideoFrames, key));
        // A null description becomes the empty key, which marks a chunk with nothing to render.
        return Plan(project, canvasWidth, canvasHeight, maxVideoFrames, (kind, start, count) =>
            KeyOf(context.Describe(kind, start, count)));
    }

    private static ChunkPlan Plan(Project project, int canvasWidth, int canvasHeight,
        int maxVideoFrames, System.Func<TrackKind, long, int, ChunkKey> key)
    {
        var length = SequenceLength(project);
        var rate = project.Sequence.FrameRate;
        var sampleRate = System.Math.Max(1, project.Sequence.SampleRate);
        // 소리 조각은 약 1초 길이의 프레임 수로 자른다.
        var maxAudioSamples = System.Math.Max(1, rate.Num / rate.Den);

        // The boundary pair index becomes each chunk's Segment, so chunks cut from the same
        // interval share it.
        var video = Split(project, TrackKind.Video, Boundaries(project, TrackKind.Video, length),
            System.Math.Max(1, maxVideoFrames),
            (s, c, seg) => new PlanChunk(s, c, key(TrackKind.Video, s, c), seg));
        var audio = Split(project, TrackKind.Audio, Boundaries(project, TrackKind.Audio, length),
            maxAudioSamples,
            (s, c, seg) =>
            {
                // The next chunk starts from the same rounded position, so audio chunks tile the
                // samples without gaps or overlaps.
                var sampleStart = rate.SampleAt(s, sampleRate);
                var sampleCount = (int)(rate.SampleAt(s + c, sampleRate) - sampleStart);
                return new PlanChunk(s, c, key(TrackKind.Audio, s, c), seg, sampleStart, sampleCount);
            });
        return new ChunkPlan(project, length, canvasWidth, canvasHeight, video, audio);
    }

    private static ChunkKey KeyOf(string? description) =>
        description is null ? ChunkKey.Empty : ChunkKey.Of(description);

    private static ImmutableArray<PlanChunk> Split(Project project, TrackKind kind, List<long> bounds, int max,
        System.Func<long, int, int, PlanChunk> make)
    {
        var tracks = project.Tracks
            .Where(t => TrackKinds.RoleOf(t.Kind) == TrackKinds.RoleOf(kind) && t.Enabled)
            .ToArray();
        var builder = ImmutableArray.CreateBuilder<PlanChunk>();
        for (var pair = 0; pair + 1 < bounds.Count; pair++)
        {
            long from = bounds[pair], to = bounds[pair + 1];
            // 조각 경계를 구간 시작에 놓인 첫 미디어 클립의 시작에 맞춘다.
            long anchor = from;
            // The first track in project order that has a media clip at from sets the anchor.
            foreach (var track in tracks)
                if (ProjectQueries.ClipAt(track, from) is MediaClip clip) { anchor = clip.Start; break; }
            // Cuts fall on anchor plus multiples of max: with anchor 10, from 50 and max 120, the
            // chunks are [50,130), [130,250) and so on, with the last one ended by to.
            for (var pos = from; pos < to; pos = anchor + (pos - anchor) / max * max + max)
            {
                var boundary = anchor + ((pos - anchor) / max + 1) * max;
                var end = System.Math.Min(to, boundary);
                builder.Add(make(pos, (int)(end - pos), pair));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary><paramref name="start"/>부터 원하는 프레임이 이어지는 끝.</summary>
    /// <remarks>
    /// 빈 조각, 원하지 않는 프레임, <paramref name="limit"/>, <paramref name="maxFrames"/>,
    /// 구간 수 <paramref name="maxSegments"/> 가운데 먼저 닿는 곳에서 멈춘다.
    /// </remarks>
    public static long ExtendRun(ChunkPlan plan, long start, long limit, System.Func<long, bool> wanted,
        int maxFrames, int maxSegments)
    {
        var frame = System.Math.Clamp(start, 0, plan.Length);
        limit = System.Math.Min(limit, plan.Length);
        var video = plan.VideoIndexAt(frame);
        // When no video chunk holds the start, the run is empty and the clamped start is returned.
        if (video < 0) return frame;
        var segment = plan.Video[video].Segment;
        while (frame < limit && frame - start < maxFrames)
        {
            if (video >= plan.Video.Length) break;
            var chunk = plan.Video[video];
            // Passing a chunk's end moves to the next chunk without advancing the frame, so each
            // frame is checked against the chunk that holds it.
            if (frame >= chunk.End) { video++; continue; }
            // A maxSegments value below 1 is treated as 1, which keeps the run inside its starting
            // interval.
            if (chunk.IsEmpty || chunk.Segment - segment >= System.Math.Max(1, maxSegments) ||
                !wanted(frame)) break;
            frame++;
        }
        return frame;
    }
}
