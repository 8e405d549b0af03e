using System;
using System.Text.Json.Serialization;
using AX.Media;

namespace EVRARO.Editing;

/// <summary>
/// Tuning for the preview pipeline: memory budget, sound output, how far ahead it composites and how
/// it decodes.
/// </summary>
public sealed record PreviewOptions {
	/// <summary>
	/// The most memory the pipeline may hold, bytes. Null leaves the share of RAM the pipeline
	/// picks for itself.
	/// </summary>
	public long? MemoryLimit { get; init; }

	/// <summary>
	/// Sound out with the video. A host that wants the picture silent clears this.
	/// </summary>
	public bool Audio { get; init; } = true;

	/// <summary>
	/// Endpoint the sound goes out on, by its id. Null for the system default.
	/// </summary>
	public string? AudioDeviceId { get; init; }

	/// <summary>
	/// How far the sound may run ahead of the buffer end shared with it, ms.
	/// </summary>
	public int AudioLatencyMs { get; init; } = 100;

	/// <summary>
	/// Offset added to the master clock the video is held to. Positive runs the audio out later,
	/// negative earlier.
	/// </summary>
	public TimeSpan AudioDelay { get; init; } = TimeSpan.Zero;

	/// <summary>
	/// The sound card the sound goes out on, built from the first audio clip composited, so the card
	/// can be sized to it.
	/// </summary>
	[JsonIgnore]
	public Func<PreviewSampleProvider, IAudioDevice>? AudioDevice { get; init; }

	/// <summary>
	/// The largest the composite's width or height is drawn at.
	/// </summary>
	public int MaxCanvasSide { get; init; } = ChunkPlanner.MaxCanvasSide;

	/// <summary>
	/// Frames in one cached chunk.
	/// </summary>
	public int ChunkFrames { get; init; } = ChunkPlanner.MaxVideoFrames;

	/// <summary>
	/// How far ahead of the playhead the preview composites, so play has frames ready, seconds.
	/// </summary>
	public double AheadSeconds { get; init; } = 2;

	/// <summary>
	/// How far the sound runs ahead of the master clock the video is held to, seconds.
	/// </summary>
	public double AudioAheadSeconds { get; init; } = 120;

	/// <summary>
	/// How long the video may sit ahead of the sound's frontier before the sound's work pauses,
	/// seconds.
	/// </summary>
	public double AudioPausedSeconds { get; init; } = 30;

	/// <summary>
	/// Most frames one run - the composites that fill consecutive chunks between reads - covers.
	/// </summary>
	public int MaxRunFrames { get; init; } = 1200;

	/// <summary>
	/// Most chunks one video run holds together.
	/// </summary>
	public int MaxRunSegments { get; init; } = 6;

	/// <summary>
	/// Chunks one audio run holds together - separate from <see cref="MaxRunSegments"/>.
	/// </summary>
	public int MaxAudioRunChunks { get; init; } = 60;

	/// <summary>
	/// Seconds play waits for audio before resuming.
	/// </summary>
	public double ResumeSeconds { get; init; } = 0.4;

	/// <summary>
	/// How long play is paused mid-file waiting for audio to catch up, seconds. A file that cannot deliver
	/// those samples by then would hold the preview forever, so play resumes anyway rather than freezing on it.
	/// </summary>
	public double ResumeGiveUpSeconds { get; init; } = 1.5;

	/// <summary>
	/// How long a chunk that failed waits before one new try.
	/// </summary>
	public TimeSpan FailRetryDelay { get; init; } = TimeSpan.FromSeconds (3);

	/// <summary>
	/// How long the timeline must rest after a scrub before the ahead window opens.
	/// </summary>
	public TimeSpan ScrubDelay { get; init; } = TimeSpan.FromMilliseconds (120);

	/// <summary>
	/// Path to the FFmpeg build the preview decodes with. Null uses an FFmpeg found on PATH.
	/// </summary>
	public string? FfmpegPath { get; init; }

	/// <summary>
	/// Decode the video on the GPU.
	/// </summary>
	public bool HardwareDecode { get; init; } = true;

	/// <summary>
	/// Clips up to this many pixels decode on the CPU even with <see cref="HardwareDecode"/> on.
	/// The default is 2560⨯1440.
	/// </summary>
	public long HardwareMinPixels { get; init; } = 2560 * 1440;

	/// <summary>
	/// Keep decoding on the GPU while play is held.
	/// </summary>
	public bool HardwareWhilePaused { get; init; }

	/// <summary>
	/// Pixel format of the cached frames.
	/// </summary>
	public PreviewFrameFormat FrameFormat { get; init; }

	/// <summary>
	/// CPU slots holding converted frames ahead of the upload, per run.
	/// </summary>
	public int ConvertAhead { get; init; } = 4;

	/// <summary>
	/// The moment frames count from. Null takes the system clock.
	/// </summary>
	[JsonIgnore]
	public Func<long>? Clock { get; init; }

	/// <summary>Ticks per second of <see cref="Clock"/>.</summary>
	public long ClockFrequency { get; init; }
}
