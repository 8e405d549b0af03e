using System.Globalization;

namespace EVRARO.Editing;

/// <summary>Saving by rendering the whole range anew through <see cref="RenderCompiler"/>.</summary>
public static class ClipExporter
{
    /// <summary>The output size, the region first and then the scale, both sides even; and the codec the container can hold.</summary>
    public static ExportPlan Plan(RecordingOptions profile, (int Width, int Height) size, PixelRect? crop, ExportFormat format)
    {
        var (width, height) = crop is { } region ? (region.Width, region.Height) : size;
        var scale = Math.Clamp(format.Scale, ExportFormat.MinPercent, 100) / 100.0;
        return new ExportPlan(ProjectRules.EvenSize((int)Math.Round(width * scale)), ProjectRules.EvenSize((int)Math.Round(height * scale)),
            profile with { Codec = format.Kind.CodecFor(profile.Codec) });
    }

    /// <summary>The file's size at the profile's rates: the picture's bitrate and, unless muted, the sound's.</summary>
    public static long EstimateBytes(RecordingOptions profile, double seconds, bool mute)
    {
        var video = profile.Bitrate > 0 ? profile.Bitrate : EncodingProfile.Bitrate(profile.Fps, 1920, 1080);
        var audio = mute ? 0 : profile.AudioKbps * 1000L;
        return (long)((video + audio) * Math.Max(0, seconds) / 8);
    }

    /// <summary>
    /// Renders [From, To) with the request's region, captions, timecode and size, encodes it into a partial file beside the
    /// output, adds subtitle streams when asked, and only then gives it the output's name. Nothing is left behind on failure.
    /// </summary>
    public static async Task RunAsync(ProjectExportRequest request, IProgress<double>? progress, CancellationToken token)
    {
        var project = request.Project;
        var offline = ProjectQueries.OfflineSources(project, request.From, request.To, renderedOnly: true);
        if (!offline.IsEmpty) throw new OfflineSourcesException(offline);
        var sequence = project.Sequence;
        var format = request.Format ?? new ExportFormat();
        var plan = Plan(request.Profile ?? SavePlanner.ProfileFor(project, request.From, request.To), (sequence.Width, sequence.Height), request.Crop, format);
        var folder = Path.GetDirectoryName(Path.GetFullPath(request.Output)) ?? Path.GetTempPath();
        var burn = new BurnOptions
        {
            Region = request.Crop,
            Captions = request.Captions,
            MeasureCaption = (clip, font) => CaptionStyle.Block(clip, font).Width,
            TimecodeFilterAt = request.Timecode is { Enabled: true, ShowsAny: true } timecode ? TimecodeFilter(timecode.Clean(), sequence.FrameRate) : null,
            TimecodeOrigin = request.From,
            OutputWidth = plan.Width,
            OutputHeight = plan.Height,
            TempFolder = folder,
        };
        var encoding = new ExportEncoding(plan.Profile, format.Container, request.Mute);
        var job = RenderCompiler.Instance.Compile(new RenderRequest(project, request.From, request.To, RenderPurpose.Export,
            sequence.Width, sequence.Height, Audio: !request.Mute, Burn: burn, HardwareDecode: encoding.HardwareDecode));
        var partial = PartialPath(request.Output);
        var script = job.FilterGraph.Length > FfmpegJob.InlineGraphLimit ? Path.Combine(folder, $".graph-{Guid.NewGuid():N}.txt") : null;
        var seconds = sequence.FrameRate.ToSeconds(request.To - request.From);
        try
        {
            try
            {
                await FastExport.RunFfmpegAsync(EncodeArguments.Encode(job, project, plan.Width, plan.Height, encoding, partial, script), seconds, progress, token);
            }
            catch (InvalidOperationException error) when (EncodeArguments.MoovTooSmall(error))
            {
                await FastExport.RunFfmpegAsync(EncodeArguments.Encode(job, project, plan.Width, plan.Height, encoding, partial, script, true), seconds, progress, token);
            }
            if (request.CaptionTrack)
                await CaptionTrack.AttachAsync(partial, CaptionTrack.Build(project, request.From, request.To), format.Container, token);
            File.Move(partial, request.Output, true);
            progress?.Report(1);
        }
        finally
        {
            foreach (var temp in job.TempFiles.Append(script).Append(partial))
                if (temp is not null && File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>"clip.mov" is written as "clip.partial.mp4" until it is whole, the name ExportFlow keeps free; the muxer is given apart.</summary>
    internal static string PartialPath(string output) => Path.ChangeExtension(output, ".partial.mp4");

    /// <summary>
    /// A drawtext filter for the timecode: the time counted at the rate the options choose, and the frame number,
    /// from the frame the range starts at, sized to the frame as the options' size is to a 1920-wide one.
    /// </summary>
    internal static Func<int, int, double, long, string> TimecodeFilter(TimecodeOptions options, FrameRate rate) => (width, height, fps, origin) =>
    {
        var seconds = $"((n+{origin})*{rate.Den}/{rate.Num})";
        var count = FilterGraph.Number(options.FpsFor(fps));
        var parts = new List<string>();
        if (options.ShowTime)
            parts.Add($"%{{eif:floor({seconds}/3600):d:2}}:%{{eif:mod(floor({seconds}/60),60):d:2}}:%{{eif:mod(floor({seconds}),60):d:2}}" +
                $":%{{eif:floor(({seconds}-floor({seconds}))*{count}):d:2}}");
        if (options.ShowFrame)
            parts.Add($"%{{eif:n+{origin}:d}}");
        var size = Math.Max(1, (int)Math.Round(options.Size * width / TimecodeOptions.ReferenceWidth));
        var font = options.Font switch { TimecodeFont.Analog => "monospace", TimecodeFont.Default => "sans-serif", _ => options.FontFamily };
        var y = options.Place == TimecodePlace.Top ? (size / 2).ToString(CultureInfo.InvariantCulture) : $"h-th-{size / 2}";
        return $"drawtext=font={FilterGraph.Expr(font)}:text={FilterGraph.Expr(string.Join("  ", parts))}:fontsize={size}" +
            $":fontcolor=0x{options.Color.TrimStart('#')}@{FilterGraph.Number(options.Alpha)}:x=(w-tw)/2:y={y}";
    };
}
