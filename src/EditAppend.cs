namespace EVRARO.Editing;

using EVRARO;

/// <summary>끌어온 파일을 타임라인 끝에 붙인다.</summary>
/// <param name="Source">붙일 원본.</param>
/// <param name="TrackId">붙일 트랙 — null 이면 첫 영상 트랙.</param>
/// <param name="WithLinkedAudio">영상 트랙에 놓을 때 원본에 소리가 있으면, 오디오 트랙까지 마련해 함께 놓는다.</param>
public sealed record AppendClip(MediaSource Source, string? TrackId = null, bool WithLinkedAudio = true)
    : EditCommand("클립 붙임")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        // A null start appends after the latest clip end on the chosen lanes. In point 0 and a
        // null length let the first length rule decide how much is used.
        return MediaPlacing.Put(project, Source, TrackId, null, 0, null, WithLinkedAudio);
    }
}

/// <summary>끌어온 파일을 트랙의 정한 자리에 놓는다.</summary>
/// <param name="Source">놓을 원본.</param>
/// <param name="TrackId">놓을 트랙.</param>
/// <param name="Start">놓을 자리(신 프레임).</param>
/// <param name="In">원본에서 쓰기 시작할 자리(원본 프레임, 원본 안으로 자른다).</param>
/// <param name="Length">놓을 길이(프레임). null 이면 첫 길이 규칙을 따른다. 원본이 한 프레임보다 짧으면 실패한다.</param>
/// <param name="WithLinkedAudio">영상 트랙에 놓을 때 원본에 소리가 있으면, 오디오 트랙까지 마련해 함께 놓는다.</param>
public sealed record PlaceClip(MediaSource Source, string TrackId, long Start,
    long In = 0, long? Length = null, bool WithLinkedAudio = true)
    : EditCommand("클립 올림")
{
    /// <inheritdoc/>
    public override EditResult Apply(Project project)
    {
        // The start is passed on as given. Placement then picks the final spot or refuses when no
        // gap fits.
        return MediaPlacing.Put(project, Source, TrackId, Start, In, Length, WithLinkedAudio);
    }
}
