using System.Globalization;
using System.Text;

namespace EVRARO.Editing;

/// <summary>
/// Saving by copying the sources' own streams. Only what a copy cannot reach is encoded: from a cut to the next keyframe,
/// and, for a partial burn, the spans under captions. The sound follows the picture, read from the same sources.
/// </summary>
public static class FastExport
{
    internal const string BurnReason = "자막을 영상에 굽기";
    const string EdgeReason = "이 코덱은 자른 곳 앞뒤를 구울 수 없음";
    internal const string Av1MovReason = "MOV 에는 AV1 이 들어가지 않음";

    /// <summary>One kept part of a source on the picture track: its frames on the timeline and in the source.</summary>
    private sealed record Piece(MediaSource Source, long Start, long End, long In)
    {
        public long Length => End - Start;
    }

    /// <summary>Each reason a stream copy cannot make the requested file, in the user's words; empty means it can.</summary>
    public static IReadOnlyList<string> Reasons(ProjectExportRequest request)
    {
        var project = request.Project;
        var sequence = project.Sequence;
        var (from, to) = (request.From, request.To);
        var reasons = new List<string>();
        void Add(string reason) { if (!reasons.Contains(reason)) reasons.Add(reason); }

        var clips = ProjectQueries.ClipsIn(project, from, to, enabledOnly: true);
        if (request.Captions && clips.Any(c => c.Clip is CaptionClip)) Add(BurnReason);
        if (request.Crop is not null || (request.Format?.Scale ?? 100) < 100) Add("영역 자르기 · 크기 바꾸기");
        if (request.Timecode is { Enabled: true, ShowsAny: true }) Add("타임코드 넣기");
        if (clips.Any(c => c.Clip is MediaClip media && (media is VideoClip || !request.Mute) && EffectTable.For(media).Any(e => e.ChangesOutput(media)))) Add("효과가 걸린 클립");

        var pictures = clips.Where(c => c.Clip is VideoClip).ToList();
        if (pictures.Select(c => c.Track.Id).Distinct().Count() > 1) Add("영상 트랙이 둘 이상 보임");
        var pieces = Pieces(request);
        if (pieces.Count == 0 || pieces.Sum(p => p.Length) != to - from) Add("빈 곳이 있음");
        foreach (var piece in pieces)
        {
            var source = piece.Source;
            if (source.Still || source.Loops) Add("사진 · 반복 원본");
            else if (source.Width != sequence.Width || source.Height != sequence.Height || source.FrameRate != sequence.FrameRate
                || Conform.SourceMatrix(source) != Conform.SequenceMatrix(sequence) || source.FullRange != Conform.FullRangeSequence(sequence))
                Add("원본이 시퀀스와 다름");
            if (string.Equals(source.Codec, "av1", StringComparison.OrdinalIgnoreCase) && (request.Format ?? new ExportFormat()).Kind.Id == "mov") Add(Av1MovReason);
            if (!request.SnapCuts && EdgeEncoder(source.Codec, source.Width, source.Height).Length == 0 && Sides(piece) > 0) Add(EdgeReason);
        }
        if (!request.Mute && !SoundFollowsPicture(project, clips)) Add("소리가 그림의 원본에서 오지 않음");
        return reasons;
    }

    /// <summary>The sound is the picture's own: each audible clip is the linked partner of a picture clip, over the same part of the same source.</summary>
    private static bool SoundFollowsPicture(Project project, IReadOnlyList<(Track Track, Clip Clip)> clips)
    {
        var pictures = clips.Select(c => c.Clip).OfType<VideoClip>().ToList();
        var sounds = clips.Select(c => c.Clip).OfType<AudioClip>().ToList();
        bool Partner(VideoClip video, AudioClip audio)
            => audio.LinkId is not null && audio.LinkId == video.LinkId && audio.SourceId == video.SourceId
               && audio.In == video.In && audio.Start == video.Start && audio.Length == video.Length;
        return sounds.All(a => pictures.Any(v => Partner(v, a)))
            && pictures.All(v => ProjectQueries.FindSource(project, v.SourceId) is not { HasAudio: true } || sounds.Count(a => Partner(v, a)) == 1);
    }

    /// <summary>Each kept piece's source and how many of its two ends are cuts a copy cannot start or stop at.</summary>
    public static IReadOnlyList<PieceCut> PieceCuts(ProjectExportRequest request) => [.. Pieces(request).Select(p => new PieceCut(p.Source, Sides(p)))];

    /// <summary>Whether the cuts are moved onto keyframes, so nothing is encoded at them.</summary>
    public static bool SnapsCuts(ProjectExportRequest request) => request.SnapCuts;

    /// <summary>Whether the spans under captions can be burned alone: every piece's codec has an encoder for them.</summary>
    public static bool CanBurnPart(ProjectExportRequest request)
    {
        var pieces = Pieces(request);
        return pieces.Count > 0 && pieces.All(p => EdgeEncoder(p.Source.Codec, p.Source.Width, p.Source.Height).Length > 0);
    }

    /// <summary>About how long the spans under captions last in <paramref name="source"/>'s pieces, each widened to keyframes by a GOP.</summary>
    public static double BurnSeconds(ProjectExportRequest request, MediaSource source)
    {
        var rate = request.Project.Sequence.FrameRate;
        var gop = SourceKeys.AverageGop(source);
        var pieces = Pieces(request).Where(p => p.Source.Id == source.Id).ToList();
        return BurnSpans(request).Sum(span => pieces
            .Select(p => Math.Min(p.End, span.End) - Math.Max(p.Start, span.Start)).Where(n => n > 0).Sum(n => rate.ToSeconds(n) + gop));
    }

    /// <summary>The encoder for the parts a copy cannot reach, in the source's own codec; "" when there is none for it.</summary>
    public static string EdgeEncoder(string codec, int width, int height) => codec.ToLowerInvariant() switch
    {
        "h264" => EncodingProfile.FitsNvenc(width, height) ? "h264_nvenc" : "libx264",
        "hevc" => EncodingProfile.FitsNvenc(width, height) ? "hevc_nvenc" : "libx265",
        "av1" => SavePlanner.Av1Hardware && EncodingProfile.FitsNvenc(width, height) ? "av1_nvenc" : "libsvtav1",
        _ => "",
    };

    /// <summary>The picture track's clips in the range, each cut to it; a piece that carries straight on from the one before joins it.</summary>
    private static List<Piece> Pieces(ProjectExportRequest request)
    {
        var project = request.Project;
        var pieces = new List<Piece>();
        foreach (var (_, clip) in ProjectQueries.ClipsIn(project, request.From, request.To, enabledOnly: true).OrderBy(c => c.Clip.Start))
        {
            if (clip is not VideoClip video || ProjectQueries.FindSource(project, video.SourceId) is not { } source) continue;
            var start = Math.Max(video.Start, request.From);
            var piece = new Piece(source, start, Math.Min(video.End, request.To), video.In + start - video.Start);
            if (pieces.Count > 0 && pieces[^1] is var last && last.Source.Id == source.Id && last.End == piece.Start && last.In + last.Length == piece.In)
                pieces[^1] = last with { End = piece.End };
            else pieces.Add(piece);
        }
        return pieces;
    }

    /// <summary>A piece's ends that fall between keyframes: its start unless the source starts there, its end unless the source ends there.</summary>
    private static int Sides(Piece piece)
    {
        var rate = piece.Source.FrameRate;
        var keys = SourceKeys.Known(piece.Source);
        bool OnKey(long frame) => keys is not null && keys.Any(k => Math.Abs((double)k - rate.ToSeconds(frame)) < 0.5 / rate.Value);
        var sides = piece.In > 0 && !OnKey(piece.In) ? 1 : 0;
        var end = piece.In + piece.Length;
        return sides + (end < ProjectQueries.SourceFrames(piece.Source, rate) && !OnKey(end) ? 1 : 0);
    }

    /// <summary>The timeline spans the request's captions cover, merged.</summary>
    private static List<(long Start, long End)> BurnSpans(ProjectExportRequest request)
    {
        var spans = new List<(long Start, long End)>();
        if (!request.Captions) return spans;
        foreach (var (_, clip) in ProjectQueries.ClipsIn(request.Project, request.From, request.To, enabledOnly: true).Where(c => c.Clip is CaptionClip).OrderBy(c => c.Clip.Start))
        {
            var span = (Start: Math.Max(clip.Start, request.From), End: Math.Min(clip.End, request.To));
            if (spans.Count > 0 && spans[^1].End >= span.Start) spans[^1] = (spans[^1].Start, Math.Max(spans[^1].End, span.End));
            else spans.Add(span);
        }
        return spans;
    }

    /// <summary>
    /// Writes <c>request.Output</c> from copies of the kept pieces, encoding only from a cut to the next keyframe (or moving
    /// the cuts onto keyframes with <c>SnapCuts</c>) and, with <c>PartialBurn</c>, the spans under captions with them burned.
    /// </summary>
    public static async Task<FastExportResult> RunAsync(ProjectExportRequest request, IProgress<double>? progress, CancellationToken token)
    {
        var project = request.Project;
        var offline = ProjectQueries.OfflineSources(project, request.From, request.To, renderedOnly: true);
        if (!offline.IsEmpty) throw new OfflineSourcesException(offline);
        var reasons = Reasons(request);
        if (reasons.Any(r => r != BurnReason) || reasons.Count > 0 && !(request.PartialBurn && CanBurnPart(request)))
            throw new FastExportRefusedException(string.Join(" · ", reasons));

        var pieces = Pieces(request);
        var rate = project.Sequence.FrameRate;
        var folder = Path.GetDirectoryName(Path.GetFullPath(request.Output)) ?? Path.GetTempPath();
        var stem = Path.Combine(folder, "." + Path.GetFileNameWithoutExtension(request.Output) + ".fast-" + Guid.NewGuid().ToString("N")[..6]);
        var partial = ClipExporter.PartialPath(request.Output);
        var temps = new List<string>();
        var total = rate.ToSeconds(request.To - request.From);
        double encoded = 0, copied = 0;
        var encoder = "";
        try
        {
            var segments = new List<string>();
            var audio = new List<(MediaSource Source, decimal Seek, decimal Seconds)>();
            foreach (var piece in pieces)
            {
                var keys = await SourceKeys.GetAsync(piece.Source, token).ConfigureAwait(false);
                if (keys.Length == 0) throw new FastExportRefusedException("원본의 키프레임을 읽지 못함 · " + piece.Source.Name);
                foreach (var (copy, start, end) in Plan(piece, keys, request, rate))
                {
                    var file = $"{stem}-{segments.Count}{SegmentExtension(piece.Source.Codec)}";
                    temps.Add(file);
                    segments.Add(file);
                    var seconds = (double)(end - start);
                    if (copy)
                    {
                        // A copy ends at a keyframe, so its frames are the first ones in decode order; a time limit would go by
                        // decode time and let frames from past the end slip in.
                        var frames = Math.Round((end - start) * rate.Num / rate.Den).ToString(CultureInfo.InvariantCulture);
                        await RunFfmpegAsync(["-v", "error", "-y", "-nostdin", "-ss", Seconds(start), "-i", piece.Source.ResolvedPath, "-frames:v", frames,
                            "-map", "0:v:0", "-c:v", "copy", "-f", SegmentMuxer(piece.Source.Codec), file], 0, null, token).ConfigureAwait(false);
                        copied += seconds;
                    }
                    else
                    {
                        encoder = EdgeEncoder(piece.Source.Codec, piece.Source.Width, piece.Source.Height);
                        await EncodeAsync(request, piece, start, end, encoder, file, temps, token).ConfigureAwait(false);
                        encoded += seconds;
                    }
                    audio.Add((piece.Source, start, end - start));
                    progress?.Report(Math.Min(0.9, (copied + encoded) / Math.Max(total, 1e-9) * 0.9));
                }
            }

            var list = stem + ".txt";
            temps.Add(list);
            File.WriteAllText(list, string.Concat(segments.Select(s => "file '" + s.Replace("'", @"'\''") + "'\n")), new UTF8Encoding(false));
            await RunFfmpegAsync(Join(request, list, request.Mute ? [] : audio, pieces[0].Source.Codec, partial), total, null, token).ConfigureAwait(false);
            var format = request.Format ?? new ExportFormat();
            if (request.CaptionTrack)
                await CaptionTrack.AttachAsync(partial, CaptionTrack.Build(project, request.From, request.To), format.Container, token).ConfigureAwait(false);
            File.Move(partial, request.Output, true);
            progress?.Report(1);
            return new FastExportResult(segments.Count, encoded, copied, encoder);
        }
        finally
        {
            foreach (var temp in temps.Append(partial))
                if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// A piece as segments of its source, in seconds: copied from keyframe to keyframe, encoded from a cut to the next
    /// keyframe and from the last one to a cut, and encoded over the spans under captions when burning part.
    /// </summary>
    private static List<(bool Copy, decimal Start, decimal End)> Plan(Piece piece, decimal[] keys, ProjectExportRequest request, FrameRate rate)
    {
        decimal At(long frame) => (decimal)frame * rate.Den / rate.Num;
        var half = At(1) / 2;
        var (start, end) = (At(piece.In), At(piece.In + piece.Length));
        var sourceEnd = At(ProjectQueries.SourceFrames(piece.Source, rate));
        decimal? KeyAtOrBefore(decimal t) => keys.Where(k => k <= t + half).Select(k => (decimal?)k).LastOrDefault();
        decimal? KeyAtOrAfter(decimal t) => keys.Where(k => k >= t - half).Select(k => (decimal?)k).FirstOrDefault();
        if (request.SnapCuts)
            return [(true, KeyAtOrBefore(start) ?? 0, end >= sourceEnd - half ? end : KeyAtOrAfter(end) ?? end)];

        // Spans to encode inside the piece, in source seconds: the head to the first keyframe, the tail from the last, and the
        // captions' spans widened to keyframes.
        var encode = new List<(decimal Start, decimal End)>();
        var head = KeyAtOrAfter(start) is { } k1 && k1 < end ? k1 : end;
        if (head > start + half) encode.Add((start, head));
        var tail = end >= sourceEnd - half ? end : KeyAtOrBefore(end) is { } k2 && k2 >= head ? k2 : end;
        if (end > tail + half) encode.Add((tail, end));
        if (request.PartialBurn)
            foreach (var span in BurnSpans(request))
            {
                var (from, to) = (Math.Max(span.Start, piece.Start), Math.Min(span.End, piece.End));
                if (to <= from) continue;
                var (a, b) = (At(piece.In + from - piece.Start), At(piece.In + to - piece.Start));
                encode.Add((Math.Max(start, KeyAtOrBefore(a) ?? start), Math.Min(end, b >= sourceEnd - half ? end : KeyAtOrAfter(b) ?? end)));
            }
        var merged = new List<(decimal Start, decimal End)>();
        foreach (var span in encode.OrderBy(s => s.Start))
            if (merged.Count > 0 && merged[^1].End >= span.Start - half) merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, span.End));
            else merged.Add(span);

        var segments = new List<(bool Copy, decimal Start, decimal End)>();
        var cursor = start;
        foreach (var (a, b) in merged)
        {
            if (a > cursor + half) segments.Add((true, cursor, a));
            segments.Add((false, Math.Max(a, cursor), b));
            cursor = b;
        }
        if (end > cursor + half) segments.Add((true, cursor, end));
        return segments;
    }

    /// <summary>Encodes source seconds [start, end) of a piece from the timeline through the render compiler, captions burned when burning part.</summary>
    private static async Task EncodeAsync(ProjectExportRequest request, Piece piece, decimal start, decimal end, string encoder, string file, List<string> temps, CancellationToken token)
    {
        var project = request.Project;
        var rate = project.Sequence.FrameRate;
        long Frame(decimal seconds) => (long)Math.Round(seconds * rate.Num / rate.Den);
        var (from, to) = (piece.Start + Frame(start) - piece.In, piece.Start + Frame(end) - piece.In);
        var burn = new BurnOptions { Captions = request.Captions && request.PartialBurn, MeasureCaption = (clip, font) => CaptionStyle.Block(clip, font).Width,
            TempFolder = Path.GetDirectoryName(file) ?? Path.GetTempPath() };
        var job = RenderCompiler.Instance.Compile(new RenderRequest(project, from, to, RenderPurpose.Export,
            project.Sequence.Width, project.Sequence.Height, Audio: false, Burn: burn, HardwareDecode: true));
        temps.AddRange(job.TempFiles);
        var fps = Math.Clamp((int)Math.Round(rate.Value), 1, 240);
        var bitrate = SourceBitrate(piece.Source);
        var video = encoder.EndsWith("_nvenc", StringComparison.Ordinal) ? EncodeArguments.BakeArguments(fps, encoder, bitrate) : EncodingProfile.SoftwareVideoArguments(fps, bitrate, encoder);
        List<string> arguments = ["-v", "error", "-y", "-nostdin", .. job.GraphArguments(), .. video];
        arguments.AddRange(["-r", rate.ToString(), .. EncodeArguments.ColorTags(project.Sequence), "-f", SegmentMuxer(piece.Source.Codec), file]);
        await RunFfmpegAsync(arguments, 0, null, token).ConfigureAwait(false);
    }

    private static int SourceBitrate(MediaSource source)
        => Math.Max(SavePlanner.MinBitrate, ProjectQueries.SourceVideoBitrate(source));

    /// <summary>The segments joined with their sound: each piece's own sound over the same seconds, encoded once.</summary>
    private static List<string> Join(ProjectExportRequest request, string list, List<(MediaSource Source, decimal Seek, decimal Seconds)> audio, string codec, string output)
    {
        var project = request.Project;
        var container = (request.Format ?? new ExportFormat()).Container;
        var (sampleRate, _, layout) = Conform.Audio(project.Sequence);
        List<string> arguments = ["-v", "error", "-y", "-nostdin", "-f", "concat", "-safe", "0", "-i", list];
        var graph = new FilterGraph();
        var parts = new List<string>();
        foreach (var (source, seek, seconds) in audio)
        {
            arguments.AddRange(["-ss", Seconds(seek), "-t", Seconds(seconds + 1), "-i", source.ResolvedPath]);
            var samples = (long)Math.Round(seconds * sampleRate);
            parts.Add(source.HasAudio
                ? graph.Source($"[{parts.Count + 1}:a]" + Conform.AudioSlice(project.Sequence, samples), graph.Label("a"))
                : graph.Source($"anullsrc=r={sampleRate}:cl={layout},atrim=end_sample={samples}", graph.Label("a")));
        }
        if (parts.Count > 0)
        {
            graph.Chain(parts, $"concat=n={parts.Count}:v=0:a=1", "aout");
            arguments.AddRange(["-filter_complex", graph.ToString(), "-map", "0:v:0", "-map", "[aout]"]);
            arguments.AddRange(EncodeArguments.Audio(request.Profile ?? EncodeArguments.ProfileOf(project), project.Sequence));
        }
        else arguments.AddRange(["-map", "0:v:0"]);
        arguments.AddRange(["-c:v", "copy"]);
        if (string.Equals(codec, "hevc", StringComparison.OrdinalIgnoreCase)) arguments.AddRange(["-tag:v", "hvc1"]);
        arguments.AddRange(EncodeArguments.Tail(container, output));
        return arguments;
    }

    private static string SegmentExtension(string codec) => SegmentMuxer(codec) == "mpegts" ? ".ts" : ".mkv";

    /// <summary>MPEG-TS keeps H.264's and HEVC's parameter sets in every segment, so segments encoded apart still join; AV1 goes in Matroska.</summary>
    private static string SegmentMuxer(string codec) => string.Equals(codec, "av1", StringComparison.OrdinalIgnoreCase) ? "matroska" : "mpegts";

    private static string Seconds(decimal value) => decimal.Round(Math.Max(0, value), 6).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs ffmpeg with progress on its output, reporting the share of <paramref name="total"/> seconds written; a failure throws
    /// with what ffmpeg said, and a cancel ends ffmpeg.
    /// </summary>
    public static async Task RunFfmpegAsync(IReadOnlyList<string> arguments, double total, IProgress<double>? progress, CancellationToken token)
    {
        List<string> run = arguments.Contains("-progress") ? [.. arguments] : ["-progress", "pipe:1", "-nostats", .. arguments];
        using var process = MediaTools.Start("ffmpeg", run);
        using var stop = token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        while (await process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
        {
            if (progress is null || total <= 0) continue;
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), out var us))
                progress.Report(Math.Clamp(us / 1e6 / total, 0, 1));
        }
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        var complaint = await errors.ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"ffmpeg 실패 ({process.ExitCode}) · {complaint.Trim()}");
    }
}
