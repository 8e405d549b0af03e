using System.Globalization;
using System.Text;

namespace EVRARO.Editing;

/// <summary>
/// One realised render — a set of inputs and the filter graph that composites and encodes
/// them. A pipe serves a single consumer, which fills in the container; every other route
/// names its own.
/// </summary>
public sealed record FfmpegJob(
    IReadOnlyList<FfmpegInput> Inputs,
    string FilterGraph,
    string? VideoLabel,
    string? AudioLabel,
    IReadOnlyList<string> TempFiles)
{
    /// <summary>Which device decodes. d3d11va rather than dxva2 — a capture's HDR frames come through
    /// that as nv12 and the library's own writer refuses them, while d3d11va hands back P010.</summary>
    public static string HardwareAccel { get; set; } = "d3d11va";

    /// <summary>The most picture inputs this job hands to the GPU.</summary>
    public const int MaxHardwareInputs = 6;

    /// <summary>Decode on the GPU. Applies to picture inputs only — audio stays on the CPU.</summary>
    public bool HardwareDecode { get; init; }

    /// <summary>
    /// Whether THIS job decodes on the GPU: only when the caller asked for it AND there are few
    /// enough picture inputs that the hardware will take them all.
    /// </summary>
    public bool UsesHardware => HardwareDecode
        && Inputs.Count(i => i.Picture) is > 0 and <= MaxHardwareInputs;

    /// <summary>The same job on the CPU — for the host too old to decode HEVC or AV1 in
    /// hardware, which refuses the open rather than falling back to FFmpeg's own.
    /// <c>UsesHardware</c> then reads false and the plain library runs.</summary>
    public FfmpegJob WithoutHardware() => this with { HardwareDecode = false };

    // The schedule, lifted from the sources, so the progress line prints the right fraction
    // without walking them again.
    public long Frames { get; init; }
    /// <summary>
    /// Sample count, rate and channels let audio progress be reported the same way as frames.
    /// </summary>
    public long Samples { get; init; }
    public int SampleRate { get; init; }
    public int Channels { get; init; }

    // The project at that moment — the detector reads a frame of the picture, so it must
    // be rendered at the video's own size and not at a presentation upscale.
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>Any graph longer than this goes to a script rather than the command line — the
    /// Windows limit is 32 767 and sits in the middle of it.</summary>
    public const int InlineGraphLimit = 8000;

    /// <summary>
    /// The graph written to a script, with whatever it mapped — shared between the
    /// approximating encode and the exact one, which carry the same graph at different precision.
    /// </summary>
    public List<string> GraphArguments(string script)
    {
        // Written without a byte-order mark, which the script reader would otherwise take as part
        // of the graph.
        File.WriteAllText(script, FilterGraph, new UTF8Encoding(false));
        var arguments = InputArguments();
        // The -/ prefix makes the option read its value from the named file instead of taking the
        // path as the graph itself.
        arguments.AddRange(["-/filter_complex", script]);

        // Each label is wrapped in brackets to name a graph output pad; a null label maps nothing
        // for that stream.
        if (VideoLabel is not null) arguments.AddRange(["-map", $"[{VideoLabel}]"]);
        if (AudioLabel is not null) arguments.AddRange(["-map", $"[{AudioLabel}]"]);

        return arguments;
    }

    /// <summary>
    /// The inputs alone, with no graph — for a renderer that composites the project's own way
    /// rather than lavfi's. Hardware decode, seek and accuracy all still apply, which is the
    /// point: it is the same sources rendered a different way, not a different pipeline.
    /// </summary>
    public List<string> InputArguments()
    {
        // Inputs come first, in order, so their positions match the input indices the graph refers
        // to.
        var arguments = new List<string>();

        // Keep the sources' own timestamps, shifted so the earliest starts at zero.
        if (Inputs.Count > 0) arguments.AddRange(["-copyts", "-start_at_zero"]);

        // Read once so every input sees the same answer; more than six picture inputs means none
        // of them gets the GPU.
        bool hardware = UsesHardware;

        foreach (var input in Inputs)
        {
            // Pictures only. One -hwaccel would apply to every input that follows it — and audio
            // does not want the GPU. Set per input.
            // An input whose decoder is given `Options` keeps them, with no -hwaccel of its own.
            if (hardware && input.Picture && input.Options is null)
            {
                // Placed before the input it belongs to, since -hwaccel binds to the next -i
                // rather than the whole command.
                arguments.AddRange(["-hwaccel", HardwareAccel]);
            }

            // Its own options precede it — a synthetic input's lavfi format and size, which
            // only mean anything in front of the input they belong to.
            if (input.Options is { } options) arguments.AddRange(options);

            // Without this flag the seek decodes up to the exact start; with it the input starts
            // at a nearby keyframe instead.
            if (!input.AccurateSeek) arguments.Add("-noaccurate_seek");

            // Seconds clamps negatives to zero and rounds to nine places, so a seek of -0.25
            // prints as 0 and 1.5 prints as 1.5, never 1.500000000 or a comma decimal.
            arguments.AddRange(["-ss", Seconds(input.Seek), "-t", Seconds(input.Duration), "-i", input.Path]);
        }

        return arguments;
    }

    public List<string> InputAndGraphArguments(string? script)
    {
        var arguments = InputArguments();

        // A null script puts the graph inline, which is only fit for graphs under
        // InlineGraphLimit.
        if (script is null)
        {
            arguments.AddRange(["-filter_complex", FilterGraph]);
        }
        else
        {
            // Overwrites any existing file at that path.
            File.WriteAllText(script, FilterGraph, new UTF8Encoding(false));
            arguments.AddRange(["-/filter_complex", script]);
        }

        return arguments;
    }

    /// <summary>The invocation without an output — the graph, and whatever it mapped. A pipe
    /// adds its container and writes to stdout; every other route names its own.</summary>
    public List<string> GraphArguments()
    {
        var arguments = InputArguments();
        arguments.AddRange(["-filter_complex", FilterGraph]);

        if (VideoLabel is not null) arguments.AddRange(["-map", $"[{VideoLabel}]"]);
        if (AudioLabel is not null) arguments.AddRange(["-map", $"[{AudioLabel}]"]);

        return arguments;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale.
    /// </summary>
    static string Seconds(decimal value)
        => decimal.Round(Math.Max(0m, value), 9).ToString("0.#########", CultureInfo.InvariantCulture);
}
