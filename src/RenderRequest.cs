namespace EVRARO.Editing;

// The contract between the app and the render engine: the frames of a project over a range,
// at a canvas size, for a given purpose.
public sealed record RenderRequest(
	Project Project,
	long From,                  // first frame
	long To,                    // last frame
	RenderPurpose Purpose,
	// Canvas in physical pixels.
	int CanvasWidth,
	int CanvasHeight,
	bool Video = true,               // emit video frames
	bool Audio = true,               // emit audio samples
	BurnOptions Burn = null,         // optional burn-in settings
	bool HardwareDecode = false);

/// <summary>
/// Every member is optional; a null Region or a null callback leaves that feature to whatever the
/// render engine does when it is absent, since nothing here supplies a default.
/// </summary>
public sealed record BurnOptions {
	public PixelRect? Region { get; init; }
	public bool Captions { get; init; } = true;
	public Func<CaptionClip, string, double> MeasureCaption { get; init; }
	public Func<int, int, double, string> TimecodeFilter { get; init; }
	/// <summary>
	/// Takes one more long argument than TimecodeFilter, presumably a frame position counted from
	/// TimecodeOrigin.
	/// </summary>
	public Func<int, int, double, long, string> TimecodeFilterAt { get; init; }
	public long? TimecodeOrigin { get; init; }
	/// <summary>
	/// Nullable, so an unset output size stays distinct from any explicit size.
	/// </summary>
	public int? OutputWidth { get; init; }
	public int? OutputHeight { get; init; }
	// Folder for temporary files written during the burn.
	public string TempFolder { get; init; }
}

// What a render is for: preview favours speed, export quality.
public enum RenderPurpose { Preview, Export }

// The compiler behind every render.
public interface IRenderCompiler
{
	FfmpegJob Compile(RenderRequest request);
}
