/*
 * Builds an editing project from one probed media file: the probe becomes a source record and
 * sequence settings, then named tracks are created and filled with a video clip, an audio clip and
 * caption clips. FromVideo draws every id from one counter in a fixed order and stores the next
 * free number as the project's NextId. Caption clips move between a caption set and the subtitle
 * track in both directions: CaptionClipsFrom scales, clamps and de-overlaps them, and ToCaptions
 * turns them back into timed captions ordered by start.
 */
namespace EVRARO.Editing;

using Ax = EVRARO;
using System.Runtime.InteropServices;

/// <summary>프로젝트 팩토리 · 원천 메타에서 트랙 · 클립 · 시트열을 세운다.</summary>
public static class ProjectFactory
{
    public static string AppName { get; } = "AX "
        + (typeof(Project).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>검사 결과에서 원천 조각으로 변환한다.</summary>
    public static MediaSource SourceFrom(string path, Ax.SourceProbe probe)
    {
        // Id and Path are left empty for the caller to fill, and a missing file yields size 0 and
        // a default timestamp instead of an error.
        System.ArgumentNullException.ThrowIfNull(probe);
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        return new MediaSource {
            Id = "", Path = null, AbsolutePath = full,
            Name = Path.GetFileName(full),
            Size = info.Exists ? info.Length : 0,
            Modified = info.Exists ? WholeSeconds(info.LastWriteTimeUtc) : default,
            Duration = double.IsFinite(probe.Duration) && probe.Duration > 0 ? probe.Duration : 0,
            Width = probe.HasVideo ? System.Math.Max(0, probe.Width) : 0,
            Height = probe.HasVideo ? System.Math.Max(0, probe.Height) : 0,
            FrameRate = probe.FrameRate,
            HasVideo = probe.HasVideo, HasAudio = probe.HasAudio,
            Codec = probe.Codec ?? "",
            ColorMatrix = ProjectRules.CleanMatrix(probe.ColorMatrix),
            FullRange = probe.FullRange,
            VideoBitrate = System.Math.Max(0, probe.VideoBitrate),
            AudioBitrate = System.Math.Max(0, probe.AudioBitrate),
            ResolvedPath = full,
        };
    }

    /// <summary>
    /// Drops sub-second ticks, so 12:00:05.7 becomes 12:00:05. A Local time is converted first; an
    /// Unspecified time keeps its ticks and is simply labelled UTC.
    /// </summary>
    public static System.DateTime WholeSeconds(System.DateTime utc)
    {
        if (utc.Kind == System.DateTimeKind.Local) utc = utc.ToUniversalTime();
        var ticks = utc.Ticks - (utc.Ticks % System.TimeSpan.TicksPerSecond);
        return new System.DateTime(ticks, System.DateTimeKind.Utc);
    }

    /// <summary>검사에서 시트열 틀을 세운다 · 무영상(소리만)은 녹음 프로필 기본값.</summary>
    public static SequenceSettings SequenceFrom(Ax.SourceProbe probe, Ax.RecordingOptions? profile = null)
    {
        System.ArgumentNullException.ThrowIfNull(probe);
        // An explicit profile wins; otherwise the one carried by the probe is used, and it may
        // also be null.
        if (profile == null) profile = probe.Profile;
        // Without video, or with a size under 2 pixels, the canvas falls back to 1920x1080.
        var width = ProjectRules.EvenSize(probe.HasVideo && probe.Width >= 2 ? probe.Width : 1920);
        var height = ProjectRules.EvenSize(probe.HasVideo && probe.Height >= 2 ? probe.Height : 1080);
        var rate = probe.HasVideo ? probe.FrameRate
            : (profile != null && Ax.EncodingProfile.IsFps(profile.Fps) ? new FrameRate(profile.Fps, 1)
            : FrameRate.Default);
        int sampleRate; int channels;
        // Probed audio is kept only when its rate is in the allowed list and it is mono or stereo;
        // otherwise a valid profile is used, and failing that 48000 Hz stereo.
        if (probe.HasAudio && System.Linq.Enumerable.Contains(Ax.EncodingProfile.SampleRates, probe.SampleRate)
            && probe.Channels is 1 or 2)
        { sampleRate = probe.SampleRate; channels = probe.Channels; }
        else if (profile != null && Ax.EncodingProfile.IsValidAudio(profile.SampleRate, profile.Channels, profile.AudioKbps))
        { sampleRate = profile.SampleRate; channels = profile.Channels; }
        else { sampleRate = 48000; channels = 2; }
        var matrix = ProjectRules.CleanMatrix(probe.ColorMatrix);
        // With no usable matrix, height picks it: a 1080-line sequence gets bt709 and a 576-line
        // one gets bt601.
        if (matrix.Length == 0) matrix = height >= 720 ? "bt709" : "bt601";
        // A positive bitrate is clamped, so 500000 becomes 1000000; zero or negative stays 0.
        var encoding = profile == null ? new EncodingDefaults() : new EncodingDefaults {
            Codec = Ax.EncodingProfile.IsCodec(profile.Codec) ? profile.Codec : "h264_nvenc",
            Bitrate = profile.Bitrate > 0 ? System.Math.Clamp(profile.Bitrate, 1_000_000, 250_000_000) : 0,
            AudioKbps = System.Linq.Enumerable.Contains(Ax.EncodingProfile.AudioKbpsChoices, profile.AudioKbps) ? profile.AudioKbps : 192,
        };
        return new SequenceSettings {
            Width = width, Height = height, FrameRate = rate,
            SampleRate = sampleRate, Channels = channels, ColorMatrix = matrix,
            ColorRange = probe.FullRange ? "pc" : "tv",
            Encoding = encoding,
        };
    }

    /// <summary>영상 원천에서 완전한 프로젝트.</summary>
    /// <param name="captions">동영상 곁에서 읽은 곁가사 · 시트열 자막 트랙 클립으로 승격된다.</param>
    /// <param name="tracks">트랙 종류별 이름 목록 · 없으면 기본값.</param>
    public static Project FromVideo(string path, Ax.SourceProbe probe,
        Ax.CaptionSet? captions, Ax.EditorTrackSet? tracks,
        Ax.RecordingOptions? profile = null, string? captionFont = null)
    {
        System.ArgumentNullException.ThrowIfNull(probe);
        var sequence = SequenceFrom(probe, profile);
        // All ids share this counter in call order. With three track names the ids run t1 t2 t3,
        // then s4, L5 when both streams exist, then c6, c7 and one more per caption, and next ends
        // one past the last.
        var next = 1;
        string Ban(string prefix) => prefix + next++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nameSet = (tracks ?? Ax.EditorTrackSet.Default).Clean();
        var built = new System.Collections.Generic.List<Track>();
        foreach (var kind in TrackKinds.All)
            foreach (var name in nameSet.Names(kind))
                built.Add(new Track { Id = Ban("t"), Kind = kind, Name = name });
        var source = SourceFrom(path, probe) with { Id = Ban("s") };
        var frames = ProjectQueries.SourceFrames(source, sequence.FrameRate);
        // A source shorter than one frame at the sequence rate, or with neither picture nor sound,
        // cannot become a project.
        if (frames < 1 || (!source.HasVideo && !source.HasAudio))
            throw new InvalidDataException("영상이 한 프레임보다 짧거나 그림 · 소리가 없습니다 · " + path);
        // The video and audio clips share one link id only when the source has both streams.
        var link = source.HasVideo && source.HasAudio ? Ban("L") : null;
        if (source.HasVideo)
        {
            var ti = built.FindIndex(t => t.Kind == Ax.TrackKind.Video);
            // Each array is created here and never shared, so wrapping it without a copy keeps the
            // immutable array from changing.
            built[ti] = built[ti] with { Clips = ImmutableCollectionsMarshal.AsImmutableArray(new Clip[] {
                new VideoClip { Id = Ban("c"), Name = source.Name,
                    Start = 0, Length = frames, SourceId = source.Id, In = 0, LinkId = link } }) };
        }
        if (source.HasAudio)
        {
            var ti = built.FindIndex(t => t.Kind == Ax.TrackKind.Audio);
            built[ti] = built[ti] with { Clips = ImmutableCollectionsMarshal.AsImmutableArray(new Clip[] {
                new AudioClip { Id = Ban("c"), Name = source.Name,
                    Start = 0, Length = frames, SourceId = source.Id, In = 0, LinkId = link } }) };
        }
        if (captions != null)
        {
            var lines = CaptionClipsFrom(captions, sequence.FrameRate, source.Duration,
                sequence.Width, sequence.Height);
            var si = built.FindIndex(t => t.Kind == Ax.TrackKind.Subtitle);
            // Ids are assigned after settling, so they follow start order.
            built[si] = built[si] with { Clips = ImmutableCollectionsMarshal.AsImmutableArray(
                System.Linq.Enumerable.ToArray(System.Linq.ImmutableArrayExtensions.Select(lines,
                    c => (Clip)(c with { Id = Ban("c") })))) };
        }
        // Font order: the caller's argument, then the caption set's font, then the default, each
        // trimmed.
        var captionFontName = !string.IsNullOrWhiteSpace(captionFont) ? captionFont!.Trim()
            : !string.IsNullOrWhiteSpace(captions?.Font) ? captions!.Font!.Trim()
            : ProjectRules.DefaultFont;
        return new Project {
            Schema = Project.CurrentSchema, App = AppName, NextId = next,
            Sequence = sequence, CaptionFont = captionFontName,
            Sources = [source], Tracks = [.. built], Marks = new Marks(), Output = new OutputSettings(),
        };
    }

    /// <summary>동영상 곁의 곁가사를 찾는다 · 없거나 못 읽으면 무시 – 비치명.</summary>
    public static Ax.CaptionSet? CaptionsBeside(string videoPath)
    {
        // Only file, permission, JSON, unsupported-path and argument errors are swallowed; any
        // other exception still propagates.
        try
        {
            var side = Ax.CaptionFile.PathFor(videoPath);
            return File.Exists(side) ? Ax.CaptionFile.Read(side) : null;
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException
            or System.Text.Json.JsonException or System.NotSupportedException or System.ArgumentException)
        { return null; }
    }

    /// <summary>곁가사 → 자막 트랙 클립들 · 네이티브 픽셀로 옮기고 시간을 정리한다.</summary>
    public static System.Collections.Immutable.ImmutableArray<CaptionClip> CaptionClipsFrom(
        Ax.CaptionSet set, FrameRate rate, double duration, int width, int height)
    {
        System.ArgumentNullException.ThrowIfNull(set);
        // 곁가사 캔버스를 시트열 해상도로 등비 확대한다.
        var sx = set.Width > 0 && width > 0 ? (double)width / set.Width : 1;
        var sy = set.Height > 0 && height > 0 ? (double)height / set.Height : 1;
        var lines = new System.Collections.Generic.List<CaptionClip>();
        foreach (var ax in set.Captions ?? new System.Collections.Generic.List<Ax.Caption>())
        {
            // Captions with null entries or non-finite times or positions are skipped.
            if (ax == null || !double.IsFinite(ax.Start) || !double.IsFinite(ax.End)
                || !double.IsFinite(ax.X) || !double.IsFinite(ax.Y) || !double.IsFinite(ax.Size)) continue;
            // With duration 0, every caption whose start is zero or later is skipped.
            if (ax.Start >= duration) continue;                // 원천 밖의 줄은 버린다
            var ts = System.Math.Clamp(ax.Start, 0, System.Math.Max(0, duration));
            // The end is kept at least MinLength after the start and at most at the duration,
            // unless that minimum already passes the duration.
            var te = System.Math.Clamp(ax.End, ts + Ax.Caption.MinLength, System.Math.Max(ts + Ax.Caption.MinLength, duration));
            // Font size uses the smaller factor, so a non-uniform stretch never enlarges text
            // beyond either axis.
            var look = new CaptionLook { X = ax.X * sx, Y = ax.Y * sy, Size = ax.Size * System.Math.Min(sx, sy),
                Bold = ax.Bold, Italic = ax.Italic, Shadow = ax.Shadow,
                Color = ax.Color, Outline = ax.Outline, OutlineWidth = ax.OutlineWidth,
                Opacity = ax.Opacity, Align = ax.Align };
            // The scaled look replaces the unscaled one that ClipOf copies, and CleanLook checks
            // it against the sequence size.
            var caption = ClipOf(ax, rate, ts, te) with { Look = ProjectRules.CleanLook(look, width, height) };
            lines.Add(caption);
        }
        return Settle(lines);
    }

    /// <summary>자막 트랙 클립들 → 곁가사 · 시작 순서.</summary>
    public static System.Collections.Generic.List<Ax.Caption> ToCaptions(
        System.Collections.Generic.IEnumerable<Clip> clips, FrameRate rate)
        => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.OfType<CaptionClip>(clips ?? System.Array.Empty<Clip>()), c => c.Start),
            c => new Ax.Caption {
                Text = c.Text, Start = rate.ToSeconds(c.Start), End = rate.ToSeconds(c.End),
                X = c.Look.X, Y = c.Look.Y, Size = c.Look.Size,
                Bold = c.Look.Bold, Italic = c.Look.Italic, Shadow = c.Look.Shadow,
                Color = c.Look.Color, Outline = c.Look.Outline,
                OutlineWidth = c.Look.OutlineWidth, Opacity = c.Look.Opacity, Align = c.Look.Align }));

    /// <summary>
    /// Both ends are rounded to frames separately; the start is kept at 0 or later, and a caption
    /// that rounds to no length still gets one frame.
    /// </summary>
    private static CaptionClip ClipOf(Ax.Caption caption, FrameRate rate, double start, double end)
    {
        var startFrame = rate.RoundFrames(start);
        var endFrame = rate.RoundFrames(end);
        return new CaptionClip {
            Id = "", Name = ProjectRules.CaptionClipName, Start = System.Math.Max(0, startFrame),
            Length = System.Math.Max(1, endFrame - startFrame),
            Text = ProjectRules.CleanCaptionText(caption.Text),
            Look = LookOf(caption) };
    }

    private static CaptionLook LookOf(Ax.Caption caption) => new() {
        X = caption.X, Y = caption.Y, Size = caption.Size,
        Bold = caption.Bold, Italic = caption.Italic, Shadow = caption.Shadow,
        Color = caption.Color, Outline = caption.Outline, OutlineWidth = caption.OutlineWidth,
        Opacity = caption.Opacity, Align = caption.Align };

    // 가사 줄은 서로 겹치지 못한다 · 겹치는 줄은 앞 줄이 끝난 뒤로 민다.
    private static System.Collections.Immutable.ImmutableArray<CaptionClip> Settle(
        System.Collections.Generic.List<CaptionClip> lines)
    {
        // Sorting first means each clip only needs to be compared with the one before it.
        lines = [.. System.Linq.Enumerable.OrderBy(lines, c => c.Start)];
        // Each comparison uses the already shifted previous clip, so a push can cascade: clips
        // starting at 0 and 30 where the first ends at 50 leave the second starting at 50.
        for (var i = 1; i < lines.Count; i++)
            if (lines[i].Start < lines[i - 1].End)
                lines[i] = lines[i] with { Start = lines[i - 1].End };
        return ImmutableCollectionsMarshal.AsImmutableArray(lines.ToArray());
    }
}
