using System.Text.Json;

namespace EVRARO.Editing;

// One answer for every conversion, on whichever source path runs it: the source is letterboxed into the canvas with its proportion kept (never stretched), and the matrix and range come from the source tags, so the picture scrubs and renders identically on all paths.
//
// AX writes the sequence's matrix and range into the streams of every file it renders, so no tool has to guess.
public static class Conform
{
    // How a source of this size fits into the canvas with its proportion kept. NVENC needs even sizes, so the caller rounds to even.
    public static (double Width, double Height) Fit(int sourceWidth, int sourceHeight, int canvasWidth, int canvasHeight)
    {
        // A source with no size fills the whole canvas.
        if (sourceWidth <= 0 || sourceHeight <= 0) return (canvasWidth, canvasHeight);
        // The smaller ratio wins so both sides fit: 1920x1080 into 1080x1920 scales by 0.5625 to
        // 1080x607.5.
        double scale = Math.Min(canvasWidth / (double)sourceWidth, canvasHeight / (double)sourceHeight);
        return (sourceWidth * scale, sourceHeight * scale);
    }

    /// <summary>
    /// Rounds to the nearest even number, halves away from zero: 607.5 gives 608, 607 gives 608,
    /// 605 gives 606.
    /// </summary>
    public static int Even(double value) => (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2;

    // Matrices AX knows, under the names the codecs write into the stream, mapped to AX's two names. Unknown values are unknown: the caller must not invent one from the size.
    public static string? Matrix(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "bt709" => "bt709",
        "bt601" or "bt470bg" or "smpte170m" or "bt601-6-625" or "bt601-6-525" or "bt470m" => "bt601",
        _ => null,
    };

    // The matrix in a source's stream, or the one its size says: SD is 601, HD is 709 — how players read untagged files.
    public static string SourceMatrix(MediaSource source)
    {
        string? named = Matrix(source.ColorMatrix);
        if (named != null) return named;
        // Below 720 lines is treated as SD.
        return source.Height < 720 ? "bt601" : "bt709";
    }

    // The sequence's matrix: what AX writes into every file it renders; bt709 when unset or unknown.
    public static string SequenceMatrix(SequenceSettings sequence) => Matrix(sequence.ColorMatrix) ?? "bt709";

    // The matrix's ffmpeg colorspace name.
    public static string FfmpegMatrix(string matrix) => matrix == "bt601" ? "bt470bg" : "bt709";

    // Full range ("pc") only when the sequence saved it; everything else — empty, anything unknown — plain TV.
    public static bool FullRangeSequence(SequenceSettings sequence) => string.Equals(sequence.ColorRange?.Trim(), "pc", StringComparison.OrdinalIgnoreCase);

    // The sequence's states as they go into a video stream: the matrix, the range, BT.709 primaries and transfer.
    public static string ColorTags(SequenceSettings sequence) =>
        $"setparams=colorspace={FfmpegMatrix(SequenceMatrix(sequence))}:range={(FullRangeSequence(sequence) ? "pc" : "tv")}:color_primaries=bt709:color_trc=bt709";

    // What tags a source's own pixels, with the size's matrix where the file carried none.
    public static string SourceTags(MediaSource source) =>
        "setparams=colorspace=" + FfmpegMatrix(SourceMatrix(source)) + ":range=" + (source.FullRange ? "pc" : "tv");

    // The zscale options that convert the source's matrix and range to the sequence's; empty when both match — the common case, where the values pass through unchanged.
    public static string ScaleColor(MediaSource source, SequenceSettings sequence)
    {
        // Each pair is added only when the two sides differ, so a matching source adds nothing.
        string extra = "";
        string from = SourceMatrix(source), to = SequenceMatrix(sequence);
        if (from != to) extra += ":in_color_matrix=" + from + ":out_color_matrix=" + to;
        bool fullSequence = FullRangeSequence(sequence);
        if (source.FullRange != fullSequence) extra += ":in_range=" + (source.FullRange ? "pc" : "tv") + ":out_range=" + (fullSequence ? "pc" : "tv");
        return extra;
    }

    // A decoded sound input made into exactly `samples` samples of what audio goes out as: timed from zero, resampled, padded with silence where the source runs short.
    public static string AudioSlice(SequenceSettings sequence, long samples)
    {
        var (rate, _, layout) = Audio(sequence);
        return $"asetpts=PTS-STARTPTS,aresample={rate},aformat=sample_fmts=fltp:sample_rates={rate}:channel_layouts={layout},apad,atrim=end_sample={samples}";
    }

    // What audio goes out as: the sequence's saved sample rate (8 to 192 kHz) and channel count (1 or 2); anything else falls back to 48000 Hz stereo.
    public static (int SampleRate, int Channels, string Layout) Audio(SequenceSettings sequence)
    {
        // Out-of-range or unset values fall back as a whole, e.g. 96000 stays, 4000 becomes 48000.
        int rate = sequence.SampleRate is >= 8_000 and <= 192_000 ? sequence.SampleRate : 48_000;
        int channels = sequence.Channels is 1 or 2 ? sequence.Channels : 2;
        return (rate, channels, channels == 1 ? "mono" : "stereo");
    }
}
