namespace EVRARO.Editing;

// One ffmpeg input spec.
public sealed record FfmpegInput(
	string Path,
	decimal Seek,            // seconds
	decimal Duration,        // "-t" value
	bool AccurateSeek = true,
	bool Picture = false,    // single-frame capture
	IReadOnlyList<string> Options = null);
