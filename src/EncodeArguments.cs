using System.Globalization;
using EVRARO;

namespace EVRARO.Editing;

// The ffmpeg arguments for turning a timeline into a video, and the pieces they are built from.
public static class EncodeArguments
{
    // NVENC when the size fits it, a software encoder otherwise; an unknown codec in the profile falls back to h264_nvenc.
    public static List<string> Video(int width, int height, FrameRate rate, EVRARO.RecordingOptions profile, string container)
    {
        bool nvenc = EncodingProfile.FitsNvenc(width, height);
        // Round, then keep in 1 to 240: 29.97 gives 30 for GOP and metadata, while the exact rate
        // still goes out through -r.
        int fps = Math.Clamp((int)Math.Round(rate.Value), 1, 240);
        string codec = EncodingProfile.IsCodec(profile.Codec) ? profile.Codec : "h264_nvenc";
        List<string> args = [];
        if (nvenc) args.AddRange(BakeArguments(fps, codec, profile.Bitrate));
        else args.AddRange(EncodingProfile.SoftwareVideoArguments(fps, profile.Bitrate));
        // This -r comes after the encoder's own and carries the exact rate, such as a fractional
        // one.
        args.AddRange(["-r", rate.ToString()]);
        if (nvenc)
        {
            // The tag only applies to NVENC output, since the software path's codec is not this
            // one.
            string? tag = ExportContainers.Get(container).TagFor(codec);
            if (tag != null) args.AddRange(["-tag:v", tag]); // MP4 only: plain h264/hevc for the players (ExportContainers.TagFor)
        }
        return args;
    }

    // NVENC at variable bitrate with multi-pass ("qres"): the bitrate is clamped to 0.2–250 Mbit/s (about 62 Mbit/s when unset), the max rate is twice and the buffer four times it, at a constant frame rate, a GOP of two seconds and 4:2:0.
    public static string[] BakeArguments(int fps, string codec, int bitrate)
    {
        // Zero or negative means unset.
        if (bitrate <= 0) bitrate = 62_111_238;
        bitrate = Math.Clamp(bitrate, SavePlanner.MinBitrate, 250_000_000);
        string cap = bitrate.ToString(CultureInfo.InvariantCulture);
        // Max rate and buffer use long math, so 250 Mbit/s times four does not overflow int. The
        // GOP is two seconds, 60 frames at 30 fps.
        List<string> args = ["-c:v", codec, "-preset", "p4", "-tune", "hq", "-rc", "vbr", "-multipass", "qres", "-b:v", cap, "-maxrate", (bitrate * 2L).ToString(CultureInfo.InvariantCulture), "-bufsize", (bitrate * 4L).ToString(CultureInfo.InvariantCulture), "-r", fps.ToString(CultureInfo.InvariantCulture), "-fps_mode", "cfr", "-g", (fps * 2).ToString(CultureInfo.InvariantCulture), "-metadata", $"comment=AX-settings/{fps}/{codec}/{cap}", "-pix_fmt", "yuv420p"];
        if (codec == "h264_nvenc") args.AddRange(["-profile:v", "high"]);
        return [.. args];
    }

    // The sequence's matrix, range, primaries and transfer as stream tags.
    public static string[] ColorTags(SequenceSettings sequence) => [
        "-colorspace", Conform.FfmpegMatrix(Conform.SequenceMatrix(sequence)),
        "-color_range", Conform.FullRangeSequence(sequence) ? "pc" : "tv",
        "-color_primaries", "bt709",
        "-color_trc", "bt709",
    ];

    // AAC at the sequence's sample rate and channel count: the profile kbps when it is one of the choices, otherwise 192.
    public static string[] Audio(EVRARO.RecordingOptions profile, SequenceSettings sequence)
    {
        var (sampleRate, chCount, _) = Conform.Audio(sequence);
        int kbps = EncodingProfile.AudioKbpsChoices.Contains(profile.AudioKbps) ? profile.AudioKbps : 192;
        return ["-c:a", "aac", "-profile:a", "aac_low", "-b:a", kbps + "k", "-ar", sampleRate.ToString(CultureInfo.InvariantCulture), "-ac", chCount.ToString(CultureInfo.InvariantCulture)];
    }

    // How the muxer is told what to write and where. Containers whose header the muxer handles itself get only the format; the others get `faststart`, which moves the moov to the front after writing.
    public static string[] Tail(string container, string output) => ExportContainers.Get(container).Header == ExportHeader.MuxerOption
        ? ["-f", ExportContainers.Get(container).Muxer, output]
        : ["-movflags", "+faststart", "-f", ExportContainers.Get(container).Muxer, output];

    // Same tail with space reserved for the moov at the front instead of a faststart pass; without a reserve, or for a container that handles its own header, the plain tail.
    public static string[] Tail(string container, string output, long? moovReserve)
    {
        // A null reserve means faststart was asked for.
        if (moovReserve == null || ExportContainers.Get(container).Header == ExportHeader.MuxerOption) return Tail(container, output);
        long reserve = moovReserve.Value;
        // The moov is written into space reserved at the front, so no second pass is needed to
        // move it; if too small, ffmpeg fails (see MoovTooSmall).
        return ["-moov_size", reserve.ToString(CultureInfo.InvariantCulture), "-f", ExportContainers.Get(container).Muxer, output];
    }

    // Whether a failure is ffmpeg reporting that the reserved moov space was too small.
    public static bool MoovTooSmall(Exception error) => error.Message.Contains("reserved_moov_size", StringComparison.Ordinal);

    // The full encode from a filter graph: video and audio where the job has them, and the moov reserved up front unless a faststart is asked for.
    public static List<string> Encode(FfmpegJob job, Project project, int width, int height, ExportEncoding encoding, string output, string? script)
        => Encode(job, project, width, height, encoding, output, script, false);

    public static List<string> Encode(FfmpegJob job, Project project, int width, int height, ExportEncoding encoding, string output, string? script, bool fastStart)
    {
        SequenceSettings sequence = project.Sequence;
        List<string> args = ["-v", "error", "-y", "-nostdin"];
        args.AddRange(script == null ? job.GraphArguments() : job.GraphArguments(script));
        if (job.VideoLabel != null)
        {
            args.AddRange(Video(width, height, sequence.FrameRate, encoding.Profile, encoding.Container));
            args.AddRange(ColorTags(sequence));
        }
        if (job.AudioLabel != null) args.AddRange(Audio(encoding.Profile, sequence));
        // Without audio the sample count is left out, so the reserve depends only on frames.
        args.AddRange(Tail(encoding.Container, output, fastStart ? null : MoovReserve(job.Frames, job.AudioLabel == null ? 0 : job.Samples)));
        return args;
    }

    // 64 KiB plus 64 bytes per frame and 48 bytes per 1024 audio samples, with two spare.
    public static long MoovReserve(long frames, long samples) => 64 * 1024 + 64L * Math.Max(0, frames) + 48L * (Math.Max(0, samples) / 1024 + 2);

    // One segment pass: the encoded video to an MP4, and the mixed audio as raw 32-bit float when asked for.
    public static List<string> Segment(FfmpegJob job, Project project, ExportEncoding encoding, string video, string? audio, string script)
    {
        SequenceSettings sequence = project.Sequence;
        List<string> args = ["-v", "error", "-y", "-nostdin"];
        args.AddRange(job.InputAndGraphArguments(script));
        args.AddRange(["-map", "[" + job.VideoLabel + "]"]);
        args.AddRange(Video(job.Width, job.Height, sequence.FrameRate, encoding.Profile, encoding.Container));
        args.AddRange(ColorTags(sequence));
        // Video goes to its own MP4 with no audio; audio, when asked for, goes to a separate raw
        // output.
        args.AddRange(["-an", "-f", "mp4", video]);
        if (audio != null && job.AudioLabel != null)
        {
            var (sampleRate, chCount, _) = Conform.Audio(sequence);
            // Raw f32le has no header, so Join must read it back with the same rate and layout
            // from Conform.Audio.
            args.AddRange(["-map", "[" + job.AudioLabel + "]", "-vn", "-c:a", "pcm_f32le", "-ar", sampleRate.ToString(CultureInfo.InvariantCulture), "-ac", chCount.ToString(CultureInfo.InvariantCulture), "-f", "f32le", audio]);
        }
        return args;
    }

    // Frames already encoded, copied end to end, plus the mixed track, so nothing is converted twice.
    public static List<string> Join(string list, string? audio, Project project, ExportEncoding encoding, int width, int height, string output, long frames, long samples, bool fastStart = false)
    {
        SequenceSettings sequence = project.Sequence;
        // -safe 0 lets the list name absolute paths.
        List<string> args = ["-v", "error", "-y", "-nostdin", "-f", "concat", "-safe", "0", "-i", list];
        var (sampleRate, _, chLayout) = Conform.Audio(sequence);
        if (audio != null) args.AddRange(["-f", "f32le", "-ar", sampleRate.ToString(CultureInfo.InvariantCulture), "-ch_layout", chLayout, "-i", audio]);
        args.AddRange(["-map", "0:v:0"]);
        if (audio != null) args.AddRange(["-map", "1:a:0"]);
        args.AddRange(["-c:v", "copy"]);
        string codec = EncodingProfile.IsCodec(encoding.Profile.Codec) ? encoding.Profile.Codec : "h264_nvenc";
        // Same NVENC test as Video, so the tag matches how the segments were encoded.
        if (EncodingProfile.FitsNvenc(width, height))
        {
            string? tag = ExportContainers.Get(encoding.Container).TagFor(codec);
            if (tag != null) args.AddRange(["-tag:v", tag]); // h264/hevc for the players (MP4 only; ExportContainers.TagFor)
        }
        if (audio != null) args.AddRange(Audio(encoding.Profile, sequence));
        args.AddRange(Tail(encoding.Container, output, fastStart ? null : MoovReserve(frames, audio == null ? 0 : samples)));
        return args;
    }

    // A recording profile from the sequence's saved encoding settings: frame rate, codec, bitrate and audio, with defaults where they are unset or unknown.
    public static EVRARO.RecordingOptions ProfileOf(Project project)
    {
        SequenceSettings sequence = project.Sequence;
        EncodingDefaults encoding = sequence.Encoding ?? new EncodingDefaults();
        var (sampleRate, chCount, _) = Conform.Audio(sequence);
        int fps = Math.Clamp((int)Math.Round(sequence.FrameRate.Value), 1, 240);
        // With no saved bitrate, it comes from EncodingProfile.Bitrate for 60 fps at the sequence
        // size.
        int bitrate = encoding.Bitrate > 0 ? encoding.Bitrate : EncodingProfile.Bitrate(60, sequence.Width, sequence.Height);
        int kbps = EncodingProfile.AudioKbpsChoices.Contains(encoding.AudioKbps) ? encoding.AudioKbps : 192;
        return new EVRARO.RecordingOptions(fps,
            EncodingProfile.IsCodec(encoding.Codec) ? encoding.Codec : "h264_nvenc", true, false,
            1, 1, "60h", 60,
            bitrate, false, string.Empty, string.Empty,
            EncodingProfile.SampleRates.Contains(sampleRate) ? sampleRate : 48000, chCount, kbps);
    }
}
