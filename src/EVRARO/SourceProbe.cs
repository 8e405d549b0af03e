using EVRARO.Editing;

namespace EVRARO;

/// <summary>What probing a media file found: its streams, and the recording profile it was made with, when known.</summary>
public sealed record SourceProbe
{
    public double Duration { get; init; }
    public bool HasVideo { get; init; }
    public bool HasAudio { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public FrameRate FrameRate { get; init; } = FrameRate.Default;
    public string? Codec { get; init; }
    public string? ColorMatrix { get; init; }
    public bool FullRange { get; init; }
    public int VideoBitrate { get; init; }
    public int AudioBitrate { get; init; }
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public RecordingOptions? Profile { get; init; }
}
