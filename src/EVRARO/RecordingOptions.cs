using System.Collections.Immutable;
using System.Globalization;

namespace EVRARO;

/// <summary>One recording and encoding profile, as the settings window keeps it.</summary>
public sealed record RecordingOptions(
    int Fps,
    string Codec,
    bool CaptureAudio,
    bool CaptureCursor,
    int Monitor,
    int Scale,
    string Preset,
    int Quality,
    int Bitrate,
    bool Hdr,
    string AudioDevice,
    string MicDevice,
    int SampleRate,
    int Channels,
    int AudioKbps);

/// <summary>An encoder the profile may name, and what it is called on screen.</summary>
public sealed record EncoderChoice(string Id, string Label);

/// <summary>The values a <see cref="RecordingOptions"/> may hold, and what follows from them.</summary>
public static class EncodingProfile
{
    public static ImmutableArray<EncoderChoice> Codecs { get; } =
    [
        new("h264_nvenc", "H.264"),
        new("hevc_nvenc", "HEVC"),
        new("av1_nvenc", "AV1"),
    ];

    /// <summary>Lowest first: the planner falls back to the first.</summary>
    public static ImmutableArray<int> AudioKbpsChoices { get; } = [128, 160, 192, 256, 320];

    public static ImmutableArray<int> SampleRates { get; } = [44100, 48000];

    /// <summary>The largest side NVENC takes.</summary>
    public const int MaxNvencSide = 4096;

    public static bool IsCodec(string? codec) => Codecs.Any(c => c.Id == codec);

    public static bool IsFps(int fps) => fps is >= 1 and <= 240;

    public static bool IsValidAudio(int sampleRate, int channels, int kbps)
        => SampleRates.Contains(sampleRate) && channels is 1 or 2 && AudioKbpsChoices.Contains(kbps);

    public static bool FitsNvenc(int width, int height) => width <= MaxNvencSide && height <= MaxNvencSide;

    /// <summary>A tenth of a bit per pixel per frame, held between 1 and 250 Mbit/s: 1920×1080 at 60 gives about 12.4 Mbit/s.</summary>
    public static int Bitrate(double fps, int width, int height)
        => (int)Math.Clamp(Math.Max(1, fps) * Math.Max(1, width) * Math.Max(1, height) * 0.1, 1_000_000, 250_000_000);

    /// <summary>A software encoder, libx264 for sizes NVENC cannot take: the same bitrate, GOP of two seconds and 4:2:0.</summary>
    public static string[] SoftwareVideoArguments(int fps, int bitrate, string encoder = "libx264")
    {
        if (bitrate <= 0) bitrate = Bitrate(fps, 3840, 2160);
        string rate = bitrate.ToString(CultureInfo.InvariantCulture);
        // libsvtav1 numbers its presets and takes a max rate only at constant quality.
        string[] cap = encoder == "libsvtav1" ? [] : ["-preset", "medium", "-maxrate", (bitrate * 2L).ToString(CultureInfo.InvariantCulture),
            "-bufsize", (bitrate * 4L).ToString(CultureInfo.InvariantCulture)];
        return ["-c:v", encoder, .. cap, "-b:v", rate, "-r", fps.ToString(CultureInfo.InvariantCulture),
            "-fps_mode", "cfr", "-g", (fps * 2).ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p"];
    }
}
