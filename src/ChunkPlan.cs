using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace EVRARO.Editing;

/// <summary>작업표 조각 하나.</summary>
/// <remarks>
/// <see cref="Start"/>·<see cref="Length"/>는 프레임 단위다. 소리 조각은
/// <see cref="SampleStart"/>·<see cref="SampleCount"/>에 표본 범위를 함께 든다.
/// </remarks>
public readonly record struct PlanChunk(long Start, int Length, ChunkKey Key,
    int Segment, long SampleStart = 0, int SampleCount = 0)
{
    public long End { get => Start + Length; }

    /// <summary>그릴 자료가 없는 조각(<see cref="ChunkKey.Empty"/>)인지.</summary>
    public bool IsEmpty { get => Key.IsEmpty; }
    /// <summary>조각이 끝나는 표본 위치.</summary>
    public long SampleEnd { get => SampleStart + SampleCount; }
}

/// <summary>작업표를 영상·소리 조각으로 나눈 계획.</summary>
public sealed class ChunkPlan
{
    public Project Project { get; }
    public FrameRate Rate { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public long Length { get; }
    public int CanvasWidth { get; }
    public int CanvasHeight { get; }
    /// <summary>영상 조각, 시작 순.</summary>
    public ImmutableArray<PlanChunk> Video { get; }
    public ImmutableArray<PlanChunk> Audio { get; }

    /// <summary>조각 키 → 그 키를 가진 첫 영상 조각의 번호.</summary>
    private readonly Dictionary<ChunkKey, int> _firstVideo = new();

    internal ChunkPlan(Project project, long length, int canvasWidth, int canvasHeight,
        ImmutableArray<PlanChunk> video, ImmutableArray<PlanChunk> audio)
    {
        Project = project; Rate = project.Sequence.FrameRate;
        SampleRate = System.Math.Max(1, project.Sequence.SampleRate);
        Channels = System.Math.Max(1, project.Sequence.Channels);
        Length = length; CanvasWidth = canvasWidth; CanvasHeight = canvasHeight;
        Video = video; Audio = audio;
        // TryAdd keeps the first index when keys repeat, since identical content shares one key.
        for (var i = 0; i < video.Length; i++) _firstVideo.TryAdd(video[i].Key, i);
    }

    public long SampleAt(long frame) => Rate.SampleAt(frame, SampleRate);
    public int VideoIndexAt(long frame) => IndexAt(Video, frame);
    public int AudioIndexAt(long frame) => IndexAt(Audio, frame);

    /// <summary><paramref name="sample"/>을 담는 소리 조각의 번호, 없으면 -1.</summary>
    public int AudioIndexAtSample(long sample)
    {
        var chunks = Audio;
        int low = 0, high = chunks.Length - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) >> 1;
            // Binary search for the last chunk starting at or before sample; a gap or a sample
            // past the end gives -1.
            if (chunks[mid].SampleStart <= sample) { found = mid; low = mid + 1; }
            else high = mid - 1;
        }
        return found < 0 || sample >= chunks[found].SampleEnd ? -1 : found;
    }

    /// <summary>이 키를 가진 첫 영상 조각의 번호. 없으면 -1.</summary>
    public int FirstVideoIndexOf(ChunkKey key) => _firstVideo.TryGetValue(key, out var i) ? i : -1;

    public bool ContainsVideoKey(ChunkKey key) => _firstVideo.ContainsKey(key);

    /// <summary>시각 구간에 빈 조각이 아닌 소리 조각이 있는지.</summary>
    public bool HasAudioIn(long from, long to)
    {
        if (to <= from) return false;
        // A start outside every chunk gives -1, which is clamped to begin at chunk zero; chunks
        // that end by the start are passed over.
        for (var i = System.Math.Max(0, AudioIndexAt(System.Math.Max(0, from)));
             i < Audio.Length && Audio[i].Start < to; i++)
            if (!Audio[i].IsEmpty && Audio[i].End > from) return true;
        return false;
    }

    private static int IndexAt(ImmutableArray<PlanChunk> chunks, long frame)
    {
        int low = 0, high = chunks.Length - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) >> 1;
            if (chunks[mid].Start <= frame) { found = mid; low = mid + 1; }
            else high = mid - 1;
        }
        return found < 0 || frame >= chunks[found].End ? -1 : found;
    }
}
